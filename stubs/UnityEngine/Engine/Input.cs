// Stand-in for Unity's Input System: Keyboard.current and Mouse.current, whose state the stand-in player sets (SetKey, SetDelta) and each Engine.Step takes as that frame's state.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None,
        A, D, E, G, Q, S, W,
        Digit1, Digit2,
        Escape,
    }

    public sealed class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        private Keyboard()
        {
            foreach (Key k in Enum.GetValues(typeof(Key)))
            {
                if (k != Key.None) keys[k] = new KeyControl();
            }
        }

        /// <summary>Never null in the stand-in.</summary>
        public static Keyboard current { get; } = new Keyboard();

        /// <summary>Stand-in only: holds the key down (or lets it go) from the next frame on; a press and release between two frames still counts as a press.</summary>
        public void SetKey(Key key, bool down) => keys[key].Set(down);

        internal void NextFrame()
        {
            foreach (var k in keys.Values) k.NextFrame();
        }

        internal void Clear()
        {
            foreach (var k in keys.Values) k.Clear();
        }

        public KeyControl escapeKey => keys[Key.Escape];
        public KeyControl aKey => keys[Key.A];
        public KeyControl dKey => keys[Key.D];
        public KeyControl eKey => keys[Key.E];
        public KeyControl gKey => keys[Key.G];
        public KeyControl qKey => keys[Key.Q];
        public KeyControl sKey => keys[Key.S];
        public KeyControl wKey => keys[Key.W];
        public KeyControl digit1Key => keys[Key.Digit1];
        public KeyControl digit2Key => keys[Key.Digit2];
    }

    public sealed class Mouse
    {
        private Vector2 pendingDelta;

        private Mouse() { }

        /// <summary>Never null in the stand-in.</summary>
        public static Mouse current { get; } = new Mouse();

        public Vector2Control delta { get; } = new Vector2Control();

        /// <summary>Stand-in only: mouse movement that counts for the next frame only (added up until then).</summary>
        public void SetDelta(Vector2 value) => pendingDelta += value;

        internal void NextFrame()
        {
            delta.value = pendingDelta;
            pendingDelta = Vector2.zero;
        }

        internal void Clear()
        {
            pendingDelta = delta.value = Vector2.zero;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private bool held;
        private bool pressedSince;

        public bool isPressed { get; internal set; }
        public bool wasPressedThisFrame { get; internal set; }

        internal void Set(bool down)
        {
            if (down && !held) pressedSince = true;
            held = down;
        }

        internal void NextFrame()
        {
            bool previous = isPressed;
            isPressed = held;
            wasPressedThisFrame = (isPressed && !previous) || (pressedSince && !isPressed && !previous);
            pressedSince = false;
        }

        internal void Clear()
        {
            held = pressedSince = false;
            isPressed = wasPressedThisFrame = false;
        }
    }

    public sealed class KeyControl : ButtonControl { }

    public sealed class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : EventSystems.BaseInputModule { }
}

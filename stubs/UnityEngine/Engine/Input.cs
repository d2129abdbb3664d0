// Stand-in for Unity's Input System: Keyboard.current and Mouse.current, whose state the stand-in player sets (SetKey, SetDelta, SetButton) and each Engine.Step takes as that frame's state.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public abstract class InputDevice
    {
        public bool added => true;
        public string displayName => GetType().Name;
    }

    public sealed class Keyboard : InputDevice
    {
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        private Keyboard()
        {
            foreach (Key k in Enum.GetValues(typeof(Key)))
            {
                if (k != Key.None) keys[k] = new KeyControl(k);
            }
        }

        /// <summary>Never null in the stand-in.</summary>
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key] => keys[key];

        public ButtonControl anyKey
        {
            get
            {
                var any = new ButtonControl();
                foreach (var k in keys.Values)
                {
                    any.isPressed |= k.isPressed;
                    any.wasPressedThisFrame |= k.wasPressedThisFrame;
                    any.wasReleasedThisFrame |= k.wasReleasedThisFrame;
                }

                return any;
            }
        }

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

        public KeyControl spaceKey => keys[Key.Space];
        public KeyControl enterKey => keys[Key.Enter];
        public KeyControl tabKey => keys[Key.Tab];
        public KeyControl backquoteKey => keys[Key.Backquote];
        public KeyControl escapeKey => keys[Key.Escape];
        public KeyControl backspaceKey => keys[Key.Backspace];
        public KeyControl deleteKey => keys[Key.Delete];
        public KeyControl leftShiftKey => keys[Key.LeftShift];
        public KeyControl rightShiftKey => keys[Key.RightShift];
        public KeyControl leftCtrlKey => keys[Key.LeftCtrl];
        public KeyControl rightCtrlKey => keys[Key.RightCtrl];
        public KeyControl leftAltKey => keys[Key.LeftAlt];
        public KeyControl rightAltKey => keys[Key.RightAlt];
        public KeyControl upArrowKey => keys[Key.UpArrow];
        public KeyControl downArrowKey => keys[Key.DownArrow];
        public KeyControl leftArrowKey => keys[Key.LeftArrow];
        public KeyControl rightArrowKey => keys[Key.RightArrow];
        public KeyControl numpadEnterKey => keys[Key.NumpadEnter];
        public KeyControl aKey => keys[Key.A];
        public KeyControl bKey => keys[Key.B];
        public KeyControl cKey => keys[Key.C];
        public KeyControl dKey => keys[Key.D];
        public KeyControl eKey => keys[Key.E];
        public KeyControl fKey => keys[Key.F];
        public KeyControl gKey => keys[Key.G];
        public KeyControl hKey => keys[Key.H];
        public KeyControl iKey => keys[Key.I];
        public KeyControl jKey => keys[Key.J];
        public KeyControl kKey => keys[Key.K];
        public KeyControl lKey => keys[Key.L];
        public KeyControl mKey => keys[Key.M];
        public KeyControl nKey => keys[Key.N];
        public KeyControl oKey => keys[Key.O];
        public KeyControl pKey => keys[Key.P];
        public KeyControl qKey => keys[Key.Q];
        public KeyControl rKey => keys[Key.R];
        public KeyControl sKey => keys[Key.S];
        public KeyControl tKey => keys[Key.T];
        public KeyControl uKey => keys[Key.U];
        public KeyControl vKey => keys[Key.V];
        public KeyControl wKey => keys[Key.W];
        public KeyControl xKey => keys[Key.X];
        public KeyControl yKey => keys[Key.Y];
        public KeyControl zKey => keys[Key.Z];
        public KeyControl digit0Key => keys[Key.Digit0];
        public KeyControl digit1Key => keys[Key.Digit1];
        public KeyControl digit2Key => keys[Key.Digit2];
        public KeyControl digit3Key => keys[Key.Digit3];
        public KeyControl digit4Key => keys[Key.Digit4];
        public KeyControl digit5Key => keys[Key.Digit5];
        public KeyControl digit6Key => keys[Key.Digit6];
        public KeyControl digit7Key => keys[Key.Digit7];
        public KeyControl digit8Key => keys[Key.Digit8];
        public KeyControl digit9Key => keys[Key.Digit9];
        public KeyControl f1Key => keys[Key.F1];
        public KeyControl f2Key => keys[Key.F2];
        public KeyControl f3Key => keys[Key.F3];
        public KeyControl f4Key => keys[Key.F4];
        public KeyControl f5Key => keys[Key.F5];
        public KeyControl f6Key => keys[Key.F6];
        public KeyControl f7Key => keys[Key.F7];
        public KeyControl f8Key => keys[Key.F8];
        public KeyControl f9Key => keys[Key.F9];
        public KeyControl f10Key => keys[Key.F10];
        public KeyControl f11Key => keys[Key.F11];
        public KeyControl f12Key => keys[Key.F12];
    }

    public sealed class Mouse : InputDevice
    {
        private Vector2 pendingDelta;
        private Vector2 pendingScroll;

        private Mouse() { }

        /// <summary>Never null in the stand-in.</summary>
        public static Mouse current { get; } = new Mouse();

        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();

        /// <summary>Stand-in only: mouse movement that counts for the next frame only (added up until then).</summary>
        public void SetDelta(Vector2 value) => pendingDelta += value;

        /// <summary>Stand-in only: scroll for the next frame only.</summary>
        public void SetScroll(Vector2 value) => pendingScroll += value;

        /// <summary>Stand-in only: the pointer position in screen pixels.</summary>
        public void SetPosition(Vector2 value) => position.value = value;

        /// <summary>Stand-in only: button 0 left, 1 right, 2 middle; held from the next frame on.</summary>
        public void SetButton(int button, bool down) => (button == 0 ? leftButton : button == 1 ? rightButton : middleButton).Set(down);

        public void WarpCursorPosition(Vector2 value) => position.value = value;

        internal void NextFrame()
        {
            delta.value = pendingDelta;
            scroll.value = pendingScroll;
            pendingDelta = pendingScroll = Vector2.zero;
            leftButton.NextFrame();
            rightButton.NextFrame();
            middleButton.NextFrame();
        }

        internal void Clear()
        {
            pendingDelta = pendingScroll = delta.value = scroll.value = Vector2.zero;
            leftButton.Clear();
            rightButton.Clear();
            middleButton.Clear();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private bool held;
        private bool pressedSince;
        private bool releasedSince;

        public bool isPressed { get; internal set; }
        public bool wasPressedThisFrame { get; internal set; }
        public bool wasReleasedThisFrame { get; internal set; }
        public float ReadValue() => isPressed ? 1f : 0f;

        internal void Set(bool down)
        {
            if (down && !held) pressedSince = true;
            if (!down && held) releasedSince = true;
            held = down;
        }

        internal void NextFrame()
        {
            bool previous = isPressed;
            isPressed = held;
            wasPressedThisFrame = (isPressed && !previous) || (pressedSince && !isPressed && !previous);
            wasReleasedThisFrame = (!isPressed && previous) || (releasedSince && pressedSince && !isPressed);
            pressedSince = releasedSince = false;
        }

        internal void Clear()
        {
            held = pressedSince = releasedSince = false;
            isPressed = wasPressedThisFrame = wasReleasedThisFrame = false;
        }
    }

    public sealed class KeyControl : ButtonControl
    {
        internal KeyControl(Key key) => keyCode = key;
        public Key keyCode { get; }
    }

    public sealed class AxisControl
    {
        private readonly Func<float> read;
        internal AxisControl(Func<float> read) => this.read = read;
        public float ReadValue() => read();
        public float value => read();
    }

    public sealed class Vector2Control
    {
        internal Vector2 value;

        public Vector2Control()
        {
            x = new AxisControl(() => value.x);
            y = new AxisControl(() => value.y);
        }

        public AxisControl x { get; }
        public AxisControl y { get; }
        public Vector2 ReadValue() => value;
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : EventSystems.BaseInputModule { }
}

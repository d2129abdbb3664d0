using UnityEngine;

namespace HotelTogether.Core
{
    /// <summary>
    /// Central "is gameplay input allowed?" switch. UI screens that ask the player for
    /// text, holding the pause menu, or reading a save toggle this rather than each
    /// player controller tracking its own booleans - one source of truth means the
    /// cursor, movement, interaction and number hotkeys can never disagree about whether
    /// a menu is open.
    /// </summary>
    public static class InputGate
    {
        /// <summary>
        /// Starts blocked, so gameplay input stays off and the cursor free until some screen
        /// explicitly unblocks it. The cursor itself is not touched until the first change or
        /// ApplyCursor call.
        /// </summary>
        private static bool _blocked = true;

        /// <summary>
        /// When true, controllers ignore look/move/interact and the cursor stays free.
        /// Set by any full-screen UI that needs the mouse (login form, pause, end of shift).
        /// </summary>
        public static bool Blocked
        {
            get { return _blocked; }
            set
            {
                // Setting the same value is a no-op and does not re-apply the cursor; use
                // ApplyCursor to force it.
                if (_blocked == value)
                {
                    return;
                }

                _blocked = value;
                ApplyCursor();
            }
        }

        /// <summary>Convenience inverse for readability at call sites.</summary>
        public static bool GameplayActive
        {
            get { return !_blocked; }
        }

        /// <summary>
        /// Re-asserts the cursor mode. Cursor state is global and reverts on scene loads,
        /// so this is also called periodically rather than once.
        /// </summary>
        public static void ApplyCursor()
        {
            // Blocked means a visible, free cursor; unblocked means a locked, hidden cursor. The
            // two always change together.
            Cursor.lockState = _blocked ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = _blocked;
        }
    }
}

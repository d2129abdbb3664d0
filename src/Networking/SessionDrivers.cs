using HotelTogether.Core;
using UnityEngine;

namespace HotelTogether.Networking
{
    /// <summary>
    /// Holds the session driver chosen for this game. By default this is
    /// <see cref="DirectIpSessionDriver"/>, created lazily on first use.
    /// </summary>
    public static class SessionDrivers
    {
        private static ISessionDriver _active;

        /// <summary>The driver used when a caller does not name one explicitly.</summary>
        public static ISessionDriver Active
        {
            get
            {
                // Until a driver is registered, the first read creates the direct-IP default, so
                // this never returns null.
                if (_active == null)
                {
                    _active = new DirectIpSessionDriver();
                }
                return _active;
            }
        }

        /// <summary>Makes <paramref name="driver"/> the active driver, replacing the built-in default.</summary>
        public static void Register(ISessionDriver driver)
        {
            // A null driver is ignored silently and the current driver stays active.
            if (driver == null)
            {
                return;
            }
            if (!driver.IsAvailable)
            {
                // An unavailable driver is refused, and the current driver, or the lazily created
                // default, stays active.
                GameLog.Warn("[Session] Session driver '" + driver.Id + "' is not available; keeping '" + Active.Id + "'.");
                return;
            }
            _active = driver;
            Debug.Log("[Session] Session driver set to '" + driver.Id + "'.");
        }
    }
}

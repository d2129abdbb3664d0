using System;
using UnityEngine;

namespace HotelTogether.Core
{
    /// <summary>
    /// Single source of truth for shipped player version. Edit Application.version in
    /// ProjectSettings.asset to bump (semver, e.g. 0.1.0). Steam beta or public release
    /// builds should carry real version metadata; keep the constant aligned for stores.
    /// </summary>
    public static class BuildInfo
    {
        public const string GameName = "Hotel Together";

        /// <summary>Player-facing version, e.g. "0.1.0".</summary>
        public static string Version
        {
            get { return Application.version; }
        }

        /// <summary>True for the Editor and development builds.</summary>
        public static bool IsDevelopmentBuild
        {
            // Debug.isDebugBuild is true in the Editor as well as in development players.
            get { return Debug.isDebugBuild; }
        }

        /// <summary>Short label for menus and loading screens.</summary>
        public static string DisplayVersion
        {
            get
            {
                if (IsDevelopmentBuild)
                {
                    // For example, version 0.1.0 gives "v0.1.0 (dev)" in a development build and
                    // "v0.1.0" otherwise.
                    return "v" + Version + " (dev)";
                }

                return "v" + Version;
            }
        }

        /// <summary>Footer text for the main menu (includes closed-beta expiry when applicable).</summary>
        public static string MenuFooterVersion
        {
            // Delegates to BetaAccess, so the footer switches to "beta ended" once the expiry
            // passes, even while the menu is open.
            get { return BetaAccess.StatusLabel; }
        }

        /// <summary>Rich description for logs and future crash reporters.</summary>
        public static string FullDescription
        {
            get
            {
                return GameName + " " + DisplayVersion +
                       " | channel=" + BetaAccess.BuildChannel +
                       " | Unity " + Application.unityVersion +
                       " | " + Application.platform;
            }
        }

        /// <summary>
        /// BeforeSceneLoad runs this before the first scene's Awake calls, so the stack trace
        /// settings and boot lines come before any scene logging.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Initialise()
        {
            // In release builds, routine logs and warnings are written without stack
            // traces so the player log stays short; errors keep their traces.
            if (!IsDevelopmentBuild)
            {
                // Only Log and Warning are changed; Error, Assert and Exception keep Unity's
                // default stack trace setting.
                Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.None);
                Application.SetStackTraceLogType(LogType.Warning, StackTraceLogType.None);
            }

            // First line ever written to the player log: make support triage trivial.
            Debug.Log("[Boot] " + FullDescription);
            // Reads SaveSystem.SavePath during boot, so that member must be usable before any
            // scene has loaded.
            Debug.Log("[Boot] Save location: " + SaveSystem.SavePath);
        }
    }

    /// <summary>
    /// Logging that disappears from release builds. The plain Debug.Log calls sprinkled
    /// through the codebase keep working, but they drown the player's log in noise;
    /// use these for anything that is purely a development diagnostic.
    /// DEVELOPMENT_BUILD (editor development players included) still enables them.
    /// </summary>
    public static class GameLog
    {
        /// <summary>
        /// With Conditional attributes the compiler removes call sites, including argument
        /// evaluation, unless one of these symbols is defined where the call is compiled; string
        /// concatenation in arguments costs nothing in release.
        /// </summary>
        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        [System.Diagnostics.Conditional("DEVELOPMENT_BUILD")]
        public static void Info(string message)
        {
            Debug.Log(message);
        }

        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        [System.Diagnostics.Conditional("DEVELOPMENT_BUILD")]
        public static void Info(string message, UnityEngine.Object context)
        {
            Debug.Log(message, context);
        }

        /// <summary>
        /// Warnings and errors are not conditional and always reach the player log.
        /// </summary>
        public static void Warn(string message) { Debug.LogWarning(message); }
        public static void Warn(string message, UnityEngine.Object context) { Debug.LogWarning(message, context); }

        public static void Error(string message) { Debug.LogError(message); }
        public static void Error(string message, UnityEngine.Object context) { Debug.LogError(message, context); }
    }
}

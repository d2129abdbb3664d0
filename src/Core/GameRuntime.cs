using System;
using UnityEngine;

namespace HotelTogether.Core
{
    /// <summary>
    /// Process-role detection for the boot scene. A dedicated server is a normal Unity
    /// build launched with <c>-server</c> (or with both <c>-batchmode</c> and <c>-nographics</c>).
    /// Detection is based on the command line (usable before any scene loads or NetworkManager
    /// exists), and <see cref="ApplyDedicatedServerProcessSettings"/> removes unnecessary
    /// display/frame-rate cost when no server window is required.
    /// </summary>
    public static class GameRuntime
    {
        /// <summary>Command-line switch handled by the boot scene.</summary>
        public const string ServerArgument = "-server";

        // Role detection is a bootstrap concern. Returning a stable answer earlier also
        // makes it trivial to reuse this class in menu, diagnostics, and build-related tools.
        private static bool _resolved;

        /// <summary>
        /// Client is the default until Resolve runs and stays the result when the command line
        /// cannot be read.
        /// </summary>
        private static GameRole _role = GameRole.Client;

        /// <summary>Arguments captured when the role was resolved.</summary>
        public static string[] CommandLineArguments { get; private set; } = Array.Empty<string>();

        /// <summary>Role of this process (client by default; dedicated when -server is present).</summary>
        public static GameRole Role
        {
            get
            {
                // Role is resolved lazily on first access and then cached for the process
                // lifetime. Later changes to the command line are never seen.
                Resolve();
                return _role;
            }
        }

        /// <summary>True when this process was started as a headless dedicated server.</summary>
        public static bool IsDedicatedServer
        {
            get { return Role == GameRole.DedicatedServer; }
        }

        /// <summary>Convenience inverse for clarity at call sites that only care "is this a player?"</summary>
        public static bool IsClient
        {
            get { return Role == GameRole.Client; }
        }

        private static void Resolve()
        {
            if (_resolved)
            {
                return;
            }

            // Set before reading so that a failure below still counts as resolved and is not
            // retried. This is not synchronised, so concurrent first access can resolve twice.
            _resolved = true;

            try
            {
                CommandLineArguments = Environment.GetCommandLineArgs() ?? Array.Empty<string>();
            }
            catch (Exception exception)
            {
                // Sandboxed standalone players may be denied command-line access.
                // Treat that as a normal client rather than blocking the game.
                CommandLineArguments = Array.Empty<string>();
                Debug.LogWarning("[Runtime] Could not read the command line: " + exception.Message);
            }

            // Runs after the try/catch, so an unreadable command line yields an empty array and
            // therefore the Client role.
            _role = HasServerArgument() ? GameRole.DedicatedServer : GameRole.Client;
        }

        /// <summary>
        /// True when Unity's documented dedicated-server command line is present.
        /// <para>
        /// A dedicated server is both a batch-mode process and a graphics-free process. Requiring
        /// both flags avoids accidentally classifying an arbitrary editor bot or QA automation run
        /// as a game server. Projects with a custom launcher may still pass unambiguous
        /// <c>-server</c>, which wins regardless of graphics flags.
        /// </para>
        /// </summary>
        private static bool HasServerArgument()
        {
            bool batchMode = false;
            bool graphicsDisabled = false;
            string[] arguments = CommandLineArguments;

            for (int index = 0; index < arguments.Length; index++)
            {
                string argument = arguments[index];
                // Null or empty entries are skipped, not treated as an error.
                if (string.IsNullOrEmpty(argument))
                {
                    continue;
                }

                // An exact, case-insensitive match returns at once. Arguments such as "-server=1"
                // do not match.
                if (string.Equals(argument, ServerArgument, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // The two flags may appear in any order and any position, because they are
                // accumulated across the whole array.
                batchMode |= string.Equals(argument, "-batchmode", StringComparison.OrdinalIgnoreCase);
                graphicsDisabled |= string.Equals(argument, "-nographics", StringComparison.OrdinalIgnoreCase);
            }

            return batchMode && graphicsDisabled;
        }

        /// <summary>
        /// Processes and sockets still cost CPU while waiting for input. Limit only the dedicated
        /// process loop; client targeted frame rate is owned by the options menu and refresh logic.
        /// Vertical sync is switched off because a headless server has no display to sync to.
        /// </summary>
        /// <param name="targetFrameRate">Positive loop target, clamped to 10–240.</param>
        public static void ApplyDedicatedServerProcessSettings(int targetFrameRate)
        {
            // Calling this on a client does nothing, so callers can invoke it unconditionally from
            // the boot scene.
            if (!IsDedicatedServer)
            {
                return;
            }

            // vSyncCount must be 0, otherwise Unity ignores targetFrameRate.
            QualitySettings.vSyncCount = 0;
            // For example, 0 becomes 10 and 1000 becomes 240.
            Application.targetFrameRate = Mathf.Clamp(targetFrameRate, 10, 240);
            // Keeps the loop ticking when the server process loses focus.
            Application.runInBackground = true;
            QualitySettings.shadows = ShadowQuality.Disable;
            QualitySettings.pixelLightCount = 0;
        }

        /// <summary>
        /// Play-mode and unit tests can assert role branches without relaunching Unity.
        /// Passing <c>null</c> for the command line clears captured arguments.
        /// </summary>
        public static void OverrideForTests(GameRole role, string[] commandLine)
        {
            // Marks the role as resolved, so the real command line is never read afterwards in
            // this process.
            _resolved = true;
            _role = role;
            CommandLineArguments = commandLine ?? Array.Empty<string>();
        }
    }
}

using System;
using System.Globalization;
using UnityEngine;

namespace HotelTogether.Core
{
    /// <summary>
    /// Time-boxed closed-beta gating. Installer-distributed builds embed an expiry UTC timestamp;
    /// after that moment the game refuses to start or stay in a run. Public releases keep IsClosedBetaBuild false.
    /// </summary>
    public static class BetaAccess
    {
        public const bool IsClosedBetaBuild = true;

        /// <summary>ISO-8601 UTC. Bump for each beta cycle; no server round-trip avoids offline grief.</summary>
        public const string BetaExpiresUtcIso = "2026-12-31T23:59:59Z";

        public const string BuildChannel = "closed-beta";

        public static DateTime BetaExpiresUtc
        {
            get
            {
                DateTime parsed;
                // AssumeUniversal with AdjustToUniversal keeps the parsed value in UTC with Kind
                // Utc, so the comparison against DateTime.UtcNow is not shifted by the machine's
                // time zone.
                if (DateTime.TryParse(BetaExpiresUtcIso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed))
                {
                    return parsed;
                }

                // If the constant fails to parse, expiry slides to one year from the current
                // moment on every read, so the build never expires in that case.
                return DateTime.UtcNow.AddYears(1);
            }
        }

        public static bool IsExpired
        {
            // Re-evaluated on every read, so a session that crosses the expiry instant becomes
            // expired mid-run; the comparison is inclusive of the exact expiry second.
            get { return DateTime.UtcNow >= BetaExpiresUtc; }
        }

        public static string ExpiredPlayerMessage
        {
            get { return "This closed beta has ended. Thanks for playing — grab the full release on Steam when it launches."; }
        }

        public static string StatusLabel
        {
            get
            {
                if (IsExpired)
                {
                    return BuildInfo.DisplayVersion + " · beta ended";
                }

                // The date alone is shown; the time of day in the constant is dropped from the
                // label.
                return BuildInfo.DisplayVersion + " · closed beta until " + BetaExpiresUtc.ToString("yyyy-MM-dd") + " UTC";
            }
        }

        /// <summary>Returns false when the beta window has closed.</summary>
        public static bool EnsurePlayable(out string message)
        {
            // IsExpired is not checked against IsClosedBetaBuild here, so the expiry applies
            // whatever that flag holds.
            if (!IsExpired)
            {
                message = null;
                return true;
            }

            // The message is set only on failure; callers get null on success.
            message = ExpiredPlayerMessage;
            Debug.LogWarning("[Beta] Refusing launch: expired at " + BetaExpiresUtc.ToString("o"));
            return false;
        }
    }
}

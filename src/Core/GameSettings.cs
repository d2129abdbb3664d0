using UnityEngine;

namespace HotelTogether.Core
{
    /// <summary>
    /// Local player accessibility and control preferences. Network prefabs read these at spawn time.
    /// </summary>
    public static class GameSettings
    {
        private const string KeyMaster = "ht_volume_master";
        private const string KeyMusic = "ht_volume_music";
        private const string KeySfx = "ht_volume_sfx";
        private const string KeySensitivity = "ht_look_sensitivity";
        private const string KeyInvertY = "ht_look_invert_y";
        private const string KeyHeadBob = "ht_head_bob";
        private const string KeyFullscreen = "ht_fullscreen";
        private const string KeyQuality = "ht_quality";
        private const string KeyTutorial = "ht_tutorial_enabled";

        /// <summary>Per-player display name (max 16 characters; empty = network fallback).</summary>
        private const string KeyPlayerName = "ht_player_name";

        /// <summary>
        /// Resolution (stored as width x height). FullScreenMode lives separately in the Fullscreen
        /// toggle so the window can resize without re-deriving the mode.
        /// </summary>
        private const string KeyResolutionWidth = "ht_res_width";
        /// <summary>
        /// Width and height are stored as separate int keys. A pref with only one of them set pairs
        /// it with the live screen size for the other.
        /// </summary>
        private const string KeyResolutionHeight = "ht_res_height";

        private const string KeyFirstLaunchDone = "ht_first_launch_done";

        /// <summary>Smallest look sensitivity, in degrees per unit of mouse movement.</summary>
        public const float MinSensitivity = 0.01f;
        /// <summary>
        /// Stored and set values are always clamped into 0.01–0.4. The default 0.08 lies inside
        /// that range.
        /// </summary>
        public const float MaxSensitivity = 0.4f;

        /// <summary>Smallest resolution we accept from a player (also keeps the picker readable).</summary>
        private const int MinSupportedWidth = 1024;
        /// <summary>
        /// Screen sizes below 1024×576 are dropped from the picker list and rejected as stored
        /// prefs.
        /// </summary>
        private const int MinSupportedHeight = 576;

        /// <summary>Display name length limit.</summary>
        public const int MaxNameLength = 16;

        /// <summary>Master output scale. 0–1, applied directly to AudioListener.volume.</summary>
        public static float MasterVolume { get; private set; } = 0.9f;

        /// <summary>Background music scale. 0–1 multiplied by the global settings value.</summary>
        public static float MusicVolume { get; private set; } = 0.5f;

        /// <summary>Interaction and ambient SFX scale. 0–1 multiplied by the global settings value.</summary>
        public static float SfxVolume { get; private set; } = 0.9f;

        /// <summary>
        /// Degrees the view turns per unit of mouse movement.
        /// A lower value means slower turning for the local player.
        /// </summary>
        public static float LookSensitivity { get; private set; } = 0.08f;

        /// <summary>Vertical look polarity for the local player's pitch.</summary>
        public static bool InvertY { get; private set; }

        /// <summary>Whether the camera bobs while walking.</summary>
        public static bool HeadBobEnabled { get; private set; } = true;

        /// <summary>True for a borderless fullscreen window; false for windowed.</summary>
        public static bool Fullscreen { get; private set; } = true;

        /// <summary>
        /// Index into QualitySettings.names, validated against the tiers the project defines.
        /// </summary>
        public static int QualityLevel { get; private set; } = 1;

        /// <summary>True on the very first launch ever; false once the first options persist.</summary>
        public static bool IsFirstLaunch { get; private set; }

        /// <summary>When true, the interactive walkthrough plays on a fresh save before shifting.</summary>
        public static bool TutorialEnabled { get; private set; } = true;

        /// <summary>Streamer-safe display name for this install (empty uses "Player N" from network id).</summary>
        public static string PlayerName { get; private set; } = string.Empty;

        private static bool _loaded;
        private static System.Collections.Generic.List<Vector2Int> _resolutions;
        private static Vector2Int _resolution;

        /// <summary>Reads persisted options and applies audio/quality immediately (idempotent).</summary>
        public static void Load()
        {
            // Only the first call reads prefs. Later calls do not reload, even if PlayerPrefs
            // changed in between.
            if (_loaded)
            {
                return;
            }

            _loaded = true;

            // A missing key reads as 0 and so means first launch; the key is written at the end of
            // Load.
            IsFirstLaunch = PlayerPrefs.GetInt(KeyFirstLaunchDone, 0) == 0;

            MasterVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyMaster, 0.9f));
            MusicVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyMusic, 0.5f));
            SfxVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(KeySfx, 0.9f));
            LookSensitivity = Mathf.Clamp(PlayerPrefs.GetFloat(KeySensitivity, 0.08f), MinSensitivity, MaxSensitivity);
            InvertY = PlayerPrefs.GetInt(KeyInvertY, 0) == 1;
            HeadBobEnabled = PlayerPrefs.GetInt(KeyHeadBob, 1) == 1;
            Fullscreen = PlayerPrefs.GetInt(KeyFullscreen, 1) == 1;
            TutorialEnabled = PlayerPrefs.GetInt(KeyTutorial, 1) == 1;
            // Names are sanitised again on load, so a hand-edited pref cannot exceed 16 characters
            // or hold control characters.
            PlayerName = SanitiseName(PlayerPrefs.GetString(KeyPlayerName, string.Empty));

            // Clamp to whatever the player's GPU/driver will actually accept. A stale pref
            // from an older install (different GPU, fewer resolutions) must not index past
            // the picker list or enable a tier the QualitySettings asset no longer has.
            QualityLevel = ValidateQualityLevel(PlayerPrefs.GetInt(KeyQuality, DefaultQualityLevel()));
            // Resolution is validated here but not applied; Screen.SetResolution only runs from
            // ApplyDisplay on a later user change.
            _resolution = ValidateResolution(
                PlayerPrefs.GetInt(KeyResolutionWidth, Screen.width),
                PlayerPrefs.GetInt(KeyResolutionHeight, Screen.height));

            // Audio and quality are applied on load, but the fullscreen pref is not pushed to the
            // screen here.
            ApplyAudio();
            ApplyQuality();

            if (IsFirstLaunch)
            {
                PlayerPrefs.SetInt(KeyFirstLaunchDone, 1);
                // Save flushes every pref set so far, not only the first-launch flag.
                Save();
            }
        }

        /// <summary>Currently active quality tier (fallback when prefs are empty on a fresh install).</summary>
        private static int DefaultQualityLevel()
        {
            // Guards against an empty names array so the clamp upper bound never goes below 0.
            int count = Mathf.Max(1, QualitySettings.names.Length);
            return Mathf.Clamp(QualitySettings.GetQualityLevel(), 0, count - 1);
        }

        /// <summary>Returns the pref unchanged when it names a real tier, otherwise the tier we reset to.</summary>
        private static int ValidateQualityLevel(int level)
        {
            int count = QualitySettings.names.Length;
            if (count == 0)
            {
                return 0;
            }

            if (level < 0 || level >= count)
            {
                GameLog.Warn("[Settings] Stored quality level " + level + " no longer exists; falling back.");
                // Clamping sends an out-of-range level to the nearest end: a negative level
                // becomes 0 and a large one becomes the highest tier, not the default tier.
                return Mathf.Clamp(level, 0, count - 1);
            }

            return level;
        }

        /// <summary>
        /// Returns the stored resolution when the current display still offers it, otherwise the
        /// display's current native resolution. Screen.resolutions reports supported modes only.
        /// </summary>
        private static Vector2Int ValidateResolution(int width, int height)
        {
            // The live screen size raised to the minimum. This may itself be absent from the
            // supported list.
            Vector2Int fallback = new Vector2Int(
                Mathf.Max(MinSupportedWidth, Screen.width),
                Mathf.Max(MinSupportedHeight, Screen.height));

            if (width < MinSupportedWidth || height < MinSupportedHeight)
            {
                return fallback;
            }

            System.Collections.Generic.List<Vector2Int> available = GetAvailableResolutions();
            for (int i = 0; i < available.Count; i++)
            {
                if (available[i].x == width && available[i].y == height)
                {
                    // Returns the list entry, so a stored value matches ResolutionIndex exactly.
                    return available[i];
                }
            }

            GameLog.Warn("[Settings] Stored resolution " + width + "x" + height +
                         " is not supported by this display; using " + fallback.x + "x" + fallback.y + ".");
            return fallback;
        }

        /// <summary>
        /// All supported display resolutions, deduplicated and sorted from largest to smallest.
        /// Falls back to the current screen size if the platform reports nothing.
        /// </summary>
        public static System.Collections.Generic.List<Vector2Int> GetAvailableResolutions()
        {
            // Built once and cached for the process. Monitor changes after first use are not
            // picked up, and callers receive the shared list, so they must not modify it.
            if (_resolutions != null)
            {
                return _resolutions;
            }

            _resolutions = new System.Collections.Generic.List<Vector2Int>();
            Resolution[] candidates = Screen.resolutions;
            for (int i = 0; i < candidates.Length; i++)
            {
                Vector2Int size = new Vector2Int(candidates[i].width, candidates[i].height);
                if (size.x < MinSupportedWidth || size.y < MinSupportedHeight)
                {
                    continue;
                }

                // Screen.resolutions lists a size once per refresh rate, so duplicates are dropped
                // here. Contains makes this quadratic, but the lists are small.
                if (!_resolutions.Contains(size))
                {
                    _resolutions.Add(size);
                }
            }

            if (_resolutions.Count == 0)
            {
                _resolutions.Add(new Vector2Int(
                    Mathf.Max(MinSupportedWidth, Screen.width),
                    Mathf.Max(MinSupportedHeight, Screen.height)));
            }

            // Sorted by pixel area, largest first. List.Sort is unstable, so equal-area sizes such
            // as 1280×1024 and 1310×1000 may come out in any order.
            _resolutions.Sort(delegate (Vector2Int a, Vector2Int b)
            {
                return (b.x * b.y).CompareTo(a.x * a.y);
            });

            return _resolutions;
        }

        /// <summary>Currently applied/stored resolution.</summary>
        public static Vector2Int Resolution
        {
            get { return _resolution; }
        }

        /// <summary>"1920 x 1080" for the options picker.</summary>
        public static string ResolutionLabel
        {
            get { return _resolution.x + " x " + _resolution.y; }
        }

        /// <summary>Position of the current resolution inside GetAvailableResolutions().</summary>
        public static int ResolutionIndex
        {
            get
            {
                System.Collections.Generic.List<Vector2Int> all = GetAvailableResolutions();
                for (int i = 0; i < all.Count; i++)
                {
                    if (all[i] == _resolution)
                    {
                        return i;
                    }
                }

                // A resolution not in the list, such as the fallback, reports index 0. Cycling
                // then moves relative to the largest entry.
                return 0;
            }
        }

        public static void SetMasterVolume(float value)
        {
            MasterVolume = Mathf.Clamp01(value);
            PlayerPrefs.SetFloat(KeyMaster, MasterVolume);
            ApplyAudio();
        }

        public static void SetMusicVolume(float value)
        {
            MusicVolume = Mathf.Clamp01(value);
            PlayerPrefs.SetFloat(KeyMusic, MusicVolume);
            ApplyAudio();
        }

        public static void SetSfxVolume(float value)
        {
            SfxVolume = Mathf.Clamp01(value);
            PlayerPrefs.SetFloat(KeySfx, SfxVolume);
            ApplyAudio();
        }

        public static void SetLookSensitivity(float value)
        {
            LookSensitivity = Mathf.Clamp(value, MinSensitivity, MaxSensitivity);
            // Unlike audio, nothing is applied immediately; readers pick up the new value when
            // they next read it.
            PlayerPrefs.SetFloat(KeySensitivity, LookSensitivity);
        }

        public static void SetInvertY(bool value)
        {
            InvertY = value;
            PlayerPrefs.SetInt(KeyInvertY, value ? 1 : 0);
        }

        public static void SetHeadBobEnabled(bool value)
        {
            HeadBobEnabled = value;
            PlayerPrefs.SetInt(KeyHeadBob, value ? 1 : 0);
        }

        public static void SetFullscreen(bool value)
        {
            Fullscreen = value;
            PlayerPrefs.SetInt(KeyFullscreen, value ? 1 : 0);
            ApplyDisplay();
        }

        /// <summary>Steps through the supported resolution list (wraps around).</summary>
        public static void CycleResolution(int direction)
        {
            System.Collections.Generic.List<Vector2Int> all = GetAvailableResolutions();
            if (all.Count == 0)
            {
                return;
            }

            // C# % keeps the sign of the dividend. For example, index 0 with direction −1 over 5
            // entries gives −1, which is corrected to 4.
            int next = (ResolutionIndex + direction) % all.Count;
            if (next < 0)
            {
                next += all.Count;
            }

            _resolution = all[next];
            PlayerPrefs.SetInt(KeyResolutionWidth, _resolution.x);
            PlayerPrefs.SetInt(KeyResolutionHeight, _resolution.y);
            ApplyDisplay();
        }

        /// <summary>Convenience wrapper for the options UI.</summary>
        public static void SetQualityLevel(int level)
        {
            QualityLevel = ValidateQualityLevel(level);
            PlayerPrefs.SetInt(KeyQuality, QualityLevel);
            ApplyQuality();
        }

        /// <summary>Cycles through every tier defined in QualitySettings.asset.</summary>
        public static void CycleQuality()
        {
            // At least 1, so the modulo never divides by zero; with no tiers it always requests 0.
            int count = Mathf.Max(1, QualitySettings.names.Length);
            SetQualityLevel((QualityLevel + 1) % count);
        }

        public static string QualityLabel
        {
            get
            {
                string[] names = QualitySettings.names;
                if (names.Length == 0)
                {
                    return "default";
                }

                // The level is clamped again, since QualityLevel may predate a change to the tier
                // list.
                return names[Mathf.Clamp(QualityLevel, 0, names.Length - 1)];
            }
        }

        /// <summary>Enables or disables the first-run training tasks for this install.</summary>
        public static void SetTutorialEnabled(bool value)
        {
            TutorialEnabled = value;
            PlayerPrefs.SetInt(KeyTutorial, value ? 1 : 0);
        }

        /// <summary>
        /// Stores an optional display name for this install; empty string means "use network fallback".
        /// </summary>
        public static void SetPlayerName(string value)
        {
            PlayerName = SanitiseName(value);
            PlayerPrefs.SetString(KeyPlayerName, PlayerName);
        }

        private static string SanitiseName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            // Strip control characters without importing UI-only string helpers into shared prefs code.
            System.Text.StringBuilder builder = new System.Text.StringBuilder(MaxNameLength);
            // Trims before filtering, so control characters inside the name are dropped while
            // interior spaces remain. The length cap counts UTF-16 units, so a surrogate pair can
            // be cut in half.
            string trimmed = value.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                if (char.IsControl(c))
                {
                    continue;
                }

                builder.Append(c);
                // Stops once 16 kept characters are collected; later characters are ignored.
                if (builder.Length >= MaxNameLength)
                {
                    break;
                }
            }

            return builder.ToString();
        }

        /// <summary>Resolved label for this player's name, falling back to "Player N".</summary>
        public static string ResolvePlayerName(ulong clientId)
        {
            if (!string.IsNullOrEmpty(PlayerName))
            {
                return PlayerName;
            }

            // Client ids start at 0, so 0 becomes "Player 1". ulong addition wraps at
            // ulong.MaxValue.
            return "Player " + (clientId + 1UL);
        }

        public static void Save()
        {
            // The setters only write to the in-memory PlayerPrefs; they persist only when Save is
            // called or Unity flushes on quit.
            PlayerPrefs.Save();
        }

        private static void ApplyAudio()
        {
            AudioListener.volume = MasterVolume;
        }

        private static void ApplyQuality()
        {
            if (QualitySettings.names.Length > 0)
            {
                // The second argument also applies the tier's expensive changes, such as
                // anti-aliasing, immediately.
                QualitySettings.SetQualityLevel(Mathf.Clamp(QualityLevel, 0, QualitySettings.names.Length - 1), true);
            }
        }

        private static void ApplyDisplay()
        {
            FullScreenMode mode = Fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
            // SetResolution is skipped when nothing differs, which avoids a mode switch and window
            // flicker on redundant calls.
            if (Screen.width != _resolution.x || Screen.height != _resolution.y || Screen.fullScreenMode != mode)
            {
                Screen.SetResolution(_resolution.x, _resolution.y, mode);
            }
        }
    }
}

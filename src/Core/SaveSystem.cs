using System;
using System.IO;
using UnityEngine;

namespace HotelTogether.Core
{
    /// <summary>
    /// Saved progress as JSON (JsonUtility) in Application.persistentDataPath. Writes go through a
    /// temp file, and the previous save is kept as a backup. A damaged save is set aside and
    /// replaced by the backup (or a fresh game); a save from a newer version is never written over.
    /// </summary>
    public static class SaveSystem
    {
        private const string FileName = "progress.json";

        private static readonly int CurrentVersion = new SaveData().Version;
        private static SaveLoadStatus _lastStatus = SaveLoadStatus.NewGame;
        private static int _newerVersion;

        public static string SavePath => Path.Combine(Application.persistentDataPath, FileName);
        private static string BackupPath => SavePath + ".bak";
        private static string TempPath => SavePath + ".tmp";
        private static string CorruptPath => SavePath + ".corrupt";

        public static SaveData CreateDefault() => new SaveData();

        /// <summary>Never returns null.</summary>
        public static SaveData Load()
        {
            _newerVersion = 0;
            if (!File.Exists(SavePath) && !File.Exists(BackupPath))
            {
                _lastStatus = SaveLoadStatus.NewGame;
                return CreateDefault();
            }

            SaveData data = File.Exists(SavePath) ? TryRead(SavePath) : null;
            if (data != null && data.Version > CurrentVersion)
            {
                // Played on defaults this run; Save leaves the newer file alone.
                _newerVersion = data.Version;
                _lastStatus = SaveLoadStatus.NewerVersionPreserved;
                GameLog.Warn($"[Save] {SavePath} is save version {data.Version} (this build reads {CurrentVersion}); left untouched.");
                return CreateDefault();
            }
            if (data != null)
            {
                _lastStatus = SaveLoadStatus.Loaded;
                return data;
            }

            // The main file is damaged or missing: keep it aside so the next Save cannot rotate it
            // over the good backup.
            if (File.Exists(SavePath))
            {
                File.Copy(SavePath, CorruptPath, true);
                File.Delete(SavePath);
            }
            data = File.Exists(BackupPath) ? TryRead(BackupPath) : null;
            if (data != null && data.Version <= CurrentVersion)
            {
                _lastStatus = SaveLoadStatus.RecoveredFromBackup;
                GameLog.Warn("[Save] Save file unreadable; restored from " + BackupPath);
                return data;
            }

            _lastStatus = SaveLoadStatus.ResetAfterCorruption;
            GameLog.Warn("[Save] Save file and backup unreadable; starting a new game.");
            return CreateDefault();
        }

        public static void Save(SaveData data)
        {
            if (data == null) return;
            if (_newerVersion > 0)
            {
                GameLog.Warn("[Save] Not saving over a save from a newer version.");
                return;
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
                File.WriteAllText(TempPath, JsonUtility.ToJson(data, true));
                if (File.Exists(SavePath)) File.Replace(TempPath, SavePath, BackupPath);
                else File.Move(TempPath, SavePath);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                GameLog.Error("[Save] Could not write " + SavePath + ": " + e.Message);
            }
        }

        /// <summary>Removes the save, its backup and any set-aside copy.</summary>
        public static void Delete()
        {
            foreach (string path in new[] { SavePath, BackupPath, TempPath, CorruptPath })
            {
                if (File.Exists(path)) File.Delete(path);
            }
            _newerVersion = 0;
            _lastStatus = SaveLoadStatus.NewGame;
        }

        /// <summary>
        /// A message for the player about the last Load, or null when it loaded normally or found
        /// no save.
        /// </summary>
        public static string DescribeLastLoad()
        {
            switch (_lastStatus)
            {
                case SaveLoadStatus.RecoveredFromBackup:
                    return "Your save file was damaged, so your progress was restored from the backup of the previous save.";
                case SaveLoadStatus.ResetAfterCorruption:
                    return "Your save file was damaged and no usable backup was found, so a new hotel was started. The damaged file was kept as " + Path.GetFileName(CorruptPath) + ".";
                case SaveLoadStatus.NewerVersionPreserved:
                    return $"Your save comes from a newer version of Hotel Together (save version {_newerVersion}). It was left untouched; progress made in this version will not be saved.";
                default:
                    return null;
            }
        }

        private static SaveData TryRead(string path)
        {
            try
            {
                string json = File.ReadAllText(path);
                return string.IsNullOrWhiteSpace(json) ? null : JsonUtility.FromJson<SaveData>(json);
            }
            catch (Exception e)
            {
                GameLog.Warn("[Save] Could not read " + path + ": " + e.Message);
                return null;
            }
        }
    }
}

/*
 * Holds optional music clips and a list of per-sound clip overrides, editable as a Unity asset.
 * TryGetClip scans the overrides in array order and returns the first entry that matches the id
 * and has a clip assigned.
 */
using System;
using UnityEngine;

namespace HotelTogether.Audio
{
    /// <summary>
    /// Editable sound catalog. Music fields are optional - no music ships with the project, so leave
    /// them empty to stay silent.
    /// </summary>
    [CreateAssetMenu(menuName = "Hotel Together/Sound Bank", fileName = "SoundBank")]
    public class SoundBank : ScriptableObject
    {
        [Header("Music (optional - none ships with the project)")]
        public AudioClip MenuMusic;
        public AudioClip ShiftMusic;
        [Tooltip("Played during the peak phase when assigned.")]
        public AudioClip PressureMusic;

        [Header("SFX overrides (optional)")]
        public Entry[] Entries = new Entry[0];

        [Serializable]
        public struct Entry
        {
            public Core.SoundId Id;
            public AudioClip Clip;
            [Range(0f, 2f)] public float Volume;
        }

        /// <summary>
        /// If nothing matches, the outputs are a null clip and volume 1 and the result is false, so
        /// callers can fall back to another sound.
        /// </summary>
        public bool TryGetClip(Core.SoundId id, out AudioClip clip, out float volume)
        {
            for (var i = 0; i < Entries.Length; i++)
            {
                if (Entries[i].Id == id && Entries[i].Clip != null)
                {
                    clip = Entries[i].Clip;
                    // A volume of zero or below, including the default of an unset entry, counts
                    // as full volume 1; 0.5 stays 0.5.
                    volume = Entries[i].Volume <= 0f ? 1f : Entries[i].Volume;
                    return true;
                }
            }

            clip = null;
            volume = 1f;
            return false;
        }
    }
}

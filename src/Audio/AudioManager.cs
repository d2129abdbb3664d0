/*
 * Plays sound effects and music through child AudioSources that a single scene-wide instance
 * creates in Awake: one flat UI source, one looping flat music source and a ring of 3D world
 * sources. Each sound id is looked up in the SoundBank first and otherwise falls back to a
 * generated clip cached per id. Effect loudness multiplies the caller's volume, the bank's volume
 * and the SFX setting. Music volume tracks the music setting every frame while it plays.
 */
using HotelTogether.Core;
using System.Collections.Generic;
using UnityEngine;

namespace HotelTogether.Audio
{
    public class AudioManager : MonoBehaviour
    {
        public static AudioManager Instance { get; private set; }

        [Header("Config")]
        public SoundBank Bank;
        [Range(1, 12)] public int WorldSourceCount = 6;
        public float WorldMinDistance = 3f;
        public float WorldMaxDistance = 28f;

        private AudioSource[] _worldSources;
        private AudioSource _uiSource;
        private AudioSource _musicSource;
        private int _nextWorldSource;
        private AudioClip _currentMusic;
        private readonly Dictionary<SoundId, AudioClip> _generated = new();

        void Awake()
        {
            // A duplicate destroys only its own component, not its GameObject, and leaves the
            // existing Instance in place.
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }
            Instance = this;
            GameSettings.Load();

            if (Bank == null)
                Bank = Resources.Load<SoundBank>("HotelTogetherSounds");

            _uiSource = CreateSource("UiAudio", false);
            _musicSource = CreateSource("MusicAudio", false);
            _musicSource.loop = true;

            // Clamped to at least one so the modulo in PlayWorld can never divide by zero, even if
            // the count is set below the Range in code.
            _worldSources = new AudioSource[Mathf.Max(1, WorldSourceCount)];
            for (int i = 0; i < _worldSources.Length; i++)
                _worldSources[i] = CreateSource("WorldAudio" + i, true);
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private AudioSource CreateSource(string name, bool spatial)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            // Distances are set on every source but only affect the fully spatial world sources.
            src.spatialBlend = spatial ? 1f : 0f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = WorldMinDistance;
            src.maxDistance = WorldMaxDistance;
            src.dopplerLevel = 0f;
            return src;
        }

        /// <summary>
        /// A bank hit returns the bank's volume; a miss uses volume 1 and a generated clip, and a
        /// cached entry that compares equal to null is regenerated.
        /// </summary>
        private AudioClip Resolve(SoundId id, out float bankVolume)
        {
            if (Bank != null && Bank.TryGetClip(id, out var clip, out bankVolume))
                return clip;

            bankVolume = 1f;
            if (!_generated.TryGetValue(id, out var generated) || generated == null)
            {
                generated = ProceduralSounds.Create(id);
                _generated[id] = generated;
            }
            return generated;
        }

        public void PlayUi(SoundId id, float volume = 1f)
        {
            var clip = Resolve(id, out var bankVolume);
            if (clip != null && _uiSource != null)
                _uiSource.PlayOneShot(clip, Mathf.Clamp01(volume * bankVolume * GameSettings.SfxVolume));
        }

        public void PlayWorld(SoundId id, Vector3 position, float volume = 1f)
        {
            var clip = Resolve(id, out var bankVolume);
            if (clip == null || _worldSources == null || _worldSources.Length == 0) return;

            // Round-robin: with six sources the seventh call reuses source 0 and moves it, along
            // with any shot still playing on it.
            var source = _worldSources[_nextWorldSource];
            _nextWorldSource = (_nextWorldSource + 1) % _worldSources.Length;
            source.transform.position = position;
            source.PlayOneShot(clip, Mathf.Clamp01(volume * bankVolume * GameSettings.SfxVolume));
        }

        public void SetMusic(AudioClip clip)
        {
            if (_musicSource == null) return;
            _musicSource.volume = GameSettings.MusicVolume;

            if (clip == null)
            {
                _currentMusic = null;
                _musicSource.Stop();
                return;
            }
            // The same clip is not restarted while it plays, but if it has stopped it starts again
            // from the beginning.
            if (_currentMusic == clip && _musicSource.isPlaying) return;

            _currentMusic = clip;
            _musicSource.clip = clip;
            _musicSource.Play();
        }

        public void SetMenuMusic()
        {
            SetMusic(Bank != null ? Bank.MenuMusic : null);
        }

        public void SetShiftMusic(bool pressure)
        {
            if (Bank == null) return;
            // Pressure music falls back to shift music when unset. With no bank the current music
            // is left alone, whereas SetMenuMusic stops it.
            var target = pressure && Bank.PressureMusic != null ? Bank.PressureMusic : Bank.ShiftMusic;
            SetMusic(target);
        }

        void Update()
        {
            // SetMusic sets the volume before starting playback, so this loop only keeps it in
            // sync afterwards.
            if (_musicSource != null && _musicSource.isPlaying)
                _musicSource.volume = GameSettings.MusicVolume;
        }

        // Convenience statics, null-safe.
        public static void Play(SoundId id, float volume = 1f) => Instance?.PlayUi(id, volume);
        /// <summary>
        /// With no live instance these calls do nothing.
        /// </summary>
        public static void PlayAt(SoundId id, Vector3 position, float volume = 1f) => Instance?.PlayWorld(id, position, volume);
    }
}

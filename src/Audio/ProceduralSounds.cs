/*
 * Synthesizes each game sound effect in memory from a SoundId. Create picks a formula for the id
 * and hands it to Tone, which samples it at 44.1 kHz into a mono AudioClip. Each formula
 * multiplies oscillators (Sine, Square, Saw, WhiteNoise) by shaping functions (Decay, Pulse) and a
 * gain. Steps or Mathf.Lerp change the pitch over time. All noise comes from one shared seeded
 * Random, so the noise in a clip depends on how many noise samples earlier calls have already
 * drawn.
 */
using System;
using HotelTogether.Core;
using UnityEngine;

namespace HotelTogether.Audio
{
    /// <summary>
    /// Generates small one-shot clips at runtime so the game has sensible
    /// sounds without importing any audio assets.
    /// </summary>
    public static class ProceduralSounds
    {
        const int SampleRate = 44100;
        /// <summary>
        /// A fixed seed makes the noise sequence repeat from run to run, as long as Create is
        /// called in the same order.
        /// </summary>
        static readonly System.Random Noise = new System.Random(20260808);

        /// <summary>
        /// Each call builds a fresh clip, and nothing is cached here. The clip name is "sfx_" plus
        /// the enum member name, for example sfx_Bell.
        /// </summary>
        public static AudioClip Create(SoundId id)
        {
            switch (id)
            {
                case SoundId.UiClick: return Tone($"sfx_{id}", 0.05f,
                    t => Square(t, 1250f) * Decay(t, 0.05f, 22f) * 0.25f);
                case SoundId.UiBack: return Tone($"sfx_{id}", 0.06f,
                    t => Square(t, 640f) * Decay(t, 0.06f, 20f) * 0.25f);
                case SoundId.Bell: return Tone($"sfx_{id}", 0.9f,
                    t => (Sine(t, 880f) * 0.6f + Sine(t, 1320f) * 0.4f) * Decay(t, 0.9f, 4.5f) * 0.5f);
                // Three equal-length notes fill 0.34 s. At t = 0.2, Steps picks index floor(0.2 /
                // 0.34 × 3) = 1, which is 880 Hz.
                case SoundId.Success: return Tone($"sfx_{id}", 0.34f,
                    t => Sine(t, Steps(t, 0.34f, 660f, 880f, 1174f)) * Decay(t, 0.34f, 5f) * 0.42f);
                case SoundId.Fail: return Tone($"sfx_{id}", 0.3f,
                    t => Square(t, Mathf.Lerp(420f, 180f, t / 0.3f)) * Decay(t, 0.3f, 6f) * 0.3f);
                case SoundId.Money: return Tone($"sfx_{id}", 0.3f,
                    t => (Sine(t, 1250f) + Sine(t, 1875f) * 0.6f) * Decay(t, 0.3f, 9f) * 0.34f);
                case SoundId.Footstep: return Tone($"sfx_{id}", 0.09f,
                    t => (WhiteNoise() * Decay(t, 0.09f, 30f) * 0.22f) +
                         (Sine(t, 90f) * Decay(t, 0.09f, 26f) * 0.2f));
                case SoundId.DoorOpen: return Tone($"sfx_{id}", 0.32f,
                    t => (WhiteNoise() * 0.25f + Sine(t, Mathf.Lerp(180f, 320f, t / 0.32f)) * 0.5f) * Decay(t, 0.32f, 7f) * 0.3f);
                case SoundId.DoorClose: return Tone($"sfx_{id}", 0.22f,
                    t => (Sine(t, 130f) + WhiteNoise() * 0.35f) * Decay(t, 0.22f, 16f) * 0.4f);
                case SoundId.Cleaning: return Tone($"sfx_{id}", 0.45f,
                    t => WhiteNoise() * (0.5f + 0.5f * Mathf.Sin(t * 34f)) * Decay(t, 0.45f, 5f) * 0.22f);
                case SoundId.Repair: return Tone($"sfx_{id}", 0.4f,
                    t => Square(t, 220f) * Pulse(t, 16f) * Decay(t, 0.4f, 3.5f) * 0.26f);
                case SoundId.PickUp: return Tone($"sfx_{id}", 0.12f,
                    t => Sine(t, 940f) * Decay(t, 0.12f, 16f) * 0.3f);
                case SoundId.Drop: return Tone($"sfx_{id}", 0.18f,
                    t => (Sine(t, 170f) + WhiteNoise() * 0.3f) * Decay(t, 0.18f, 15f) * 0.34f);
                // Unlike the other cases there is no Decay envelope. Only the 6 Hz on/off gate
                // shapes the tone over its 0.8 s.
                case SoundId.Alarm: return Tone($"sfx_{id}", 0.8f,
                    t => Square(t, 760f) * Pulse(t, 6f) * 0.28f);
                case SoundId.Water: return Tone($"sfx_{id}", 0.6f,
                    t => WhiteNoise() * (0.35f + 0.3f * Mathf.Sin(t * 11f)) * Decay(t, 0.6f, 3f) * 0.2f);
                case SoundId.ShiftStart: return Tone($"sfx_{id}", 0.7f,
                    t => Sine(t, Steps(t, 0.7f, 523f, 659f, 784f, 1046f)) * Decay(t, 0.7f, 2.4f) * 0.4f);
                case SoundId.ShiftEnd: return Tone($"sfx_{id}", 0.7f,
                    t => Sine(t, Steps(t, 0.7f, 784f, 659f, 523f, 392f)) * Decay(t, 0.7f, 2.4f) * 0.4f);
                case SoundId.GuestAngry: return Tone($"sfx_{id}", 0.35f,
                    t => Saw(t, Mathf.Lerp(260f, 150f, t / 0.35f)) * Decay(t, 0.35f, 6f) * 0.26f);
                case SoundId.GuestHappy: return Tone($"sfx_{id}", 0.3f,
                    t => Sine(t, Mathf.Lerp(520f, 900f, t / 0.3f)) * Decay(t, 0.3f, 6f) * 0.3f);
                case SoundId.RequestNew: return Tone($"sfx_{id}", 0.35f,
                    t => Sine(t, Steps(t, 0.35f, 990f, 1320f)) * Decay(t, 0.35f, 7f) * 0.34f);
                // Any SoundId without its own case falls back to a short 600 Hz blip.
                default: return Tone($"sfx_{id}", 0.08f, t => Sine(t, 600f) * Decay(t, 0.08f, 18f) * 0.25f);
            }
        }

        static AudioClip Tone(string name, float duration, Func<float, float> sampler)
        {
            // The sample count is duration × 44100 rounded up, about 13230 for 0.3 s. A floor of
            // 16 samples covers very short or zero durations.
            int count = Mathf.Max(16, Mathf.CeilToInt(duration * SampleRate));
            var samples = new float[count];
            for (int index = 0; index < count; index++)
            {
                float t = index / (float)SampleRate;
                // Clamping keeps summed layers inside the [-1, 1] range. The Money mix, for
                // instance, can reach (1 + 0.6) × 0.34 = 0.544 before the clamp.
                samples[index] = Mathf.Clamp(sampler(t), -1f, 1f);
            }
            // The clip is mono, 44.1 kHz and not streamed, so SetData fills the whole buffer in
            // one call.
            var clip = AudioClip.Create(name, count, 1, SampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        static float Sine(float t, float frequency) =>
            Mathf.Sin(t * frequency * Mathf.PI * 2f);

        /// <summary>
        /// Mathf.Sign returns 1 for zero, so the wave starts at +1 at t = 0 and never outputs 0.
        /// </summary>
        static float Square(float t, float frequency) =>
            Mathf.Sign(Sine(t, frequency));

        static float Saw(float t, float frequency)
        {
            float phase = t * frequency;
            // Produces a ramp in [-1, 1). Phase 0.25 gives 0.5, and phase 0.75 gives 2 × (0.75 −
            // 1) = −0.5.
            return 2f * (phase - Mathf.Floor(phase + 0.5f));
        }

        static float WhiteNoise() =>
            (float)(Noise.NextDouble() * 2.0 - 1.0);

        static float Decay(float t, float duration, float rate)
        {
            // The envelope is the product of three factors: a linear 5 ms fade-in that avoids a
            // click, an exponential fall set by rate, and a linear release that reaches zero at
            // duration. For the Bell at t = 0.45 s: 1 × e^(−2.025) ≈ 0.132, times a release of
            // 0.5, gives about 0.066.
            float attack = Mathf.Clamp01(t / 0.005f);
            float fall = Mathf.Exp(-t * rate);
            float release = Mathf.Clamp01(1f - (t / duration));
            return attack * fall * release;
        }

        static float Pulse(float t, float rate) =>
            Mathf.Sin(t * rate * Mathf.PI * 2f) > 0 ? 1f : 0f;

        static float Steps(float t, float duration, params float[] frequencies)
        {
            // A null or empty list falls back to 440 Hz.
            if (frequencies == null || frequencies.Length == 0)
            {
                return 440f;
            }
            // Splits the duration into equal slots, one per frequency. The clamp covers t at or
            // past the duration, which rounding up the sample count can produce.
            int index = Mathf.Clamp(
                Mathf.FloorToInt(t / duration * frequencies.Length),
                0, frequencies.Length - 1);
            return frequencies[index];
        }
    }
}

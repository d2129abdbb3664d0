/*
 * Switches the scene between a powered look and a blackout look on request. The current state is
 * kept in _powered and read back through IsPowered.
 */
using UnityEngine;

namespace HotelTogether.Hotel
{
    /// <summary>
    /// Applies the electricity state to the scene: flips the normal lights off
    /// and the emergency lights on when the power is out, and darkens the ambient.
    /// </summary>
    public class HotelLighting : MonoBehaviour
    {
        public static HotelLighting Instance { get; private set; }

        [Header("Lights")]
        public Light[] NormalLights;
        public Light[] EmergencyLights;

        [Header("Ambient")]
        public Color NormalAmbient = new Color(0.48f, 0.46f, 0.44f);
        public Color BlackoutAmbient = new Color(0.10f, 0.08f, 0.10f);

        bool _powered = true;

        void Awake()
        {
            Instance = this;
        }

        void Start()
        {
            // Forces the powered look at startup, whatever enabled state the lights had in the
            // scene.
            SetPowered(true);
        }

        void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        public void SetPowered(bool powered)
        {
            // Emergency lights always take the opposite state of the normal lights. Null arrays
            // and null entries are skipped, so partly filled inspector lists still work.
            _powered = powered;

            if (NormalLights != null)
            {
                for (int i = 0; i < NormalLights.Length; i++)
                {
                    if (NormalLights[i] != null)
                    {
                        NormalLights[i].enabled = powered;
                    }
                }
            }

            if (EmergencyLights != null)
            {
                for (int i = 0; i < EmergencyLights.Length; i++)
                {
                    if (EmergencyLights[i] != null)
                    {
                        EmergencyLights[i].enabled = !powered;
                    }
                }
            }

            // The ambient colour is set globally through RenderSettings, so it affects the whole
            // scene and not just these lights.
            RenderSettings.ambientLight = powered ? NormalAmbient : BlackoutAmbient;
        }

        public bool IsPowered => _powered;
    }
}

/*
 * Describes one chaos event purely as serialized data, with no behaviour of its own. GameContent
 * stores these in its ChaosEvents array, and GetEvent finds one by matching its Type.
 */
using HotelTogether.Core;
using UnityEngine;

namespace HotelTogether.Config
{
    /// <summary>
    /// One chaos event as data: how often it is rolled, how long it lasts and its HUD banner.
    /// </summary>
    [CreateAssetMenu(menuName = "Hotel Together/Chaos Event Definition", fileName = "ChaosEventDefinition")]
    public class ChaosEventDefinition : ScriptableObject
    {
        /// <summary>
        /// This is the key GameContent.GetEvent matches on. If two assets share a Type, the one
        /// earlier in the array is returned.
        /// </summary>
        public ChaosEventType Type;

        [Header("Presentation")]
        public string DisplayName = "Event";
        public string BannerText = "";
        /// <summary>
        /// The default banner colour is used for any asset that does not set its own.
        /// </summary>
        public Color BannerColor = new Color(0.9f, 0.3f, 0.25f);

        [Header("Rolling")]
        [Tooltip("Relative chance in the random roll. 0 or less means never rolled.")]
        public float Weight = 1f;
        [Tooltip("Shift number before which this event is never rolled.")]
        public int MinShift = 1;
        [Tooltip("Seconds after firing before it can be rolled again.")]
        public float CooldownSeconds = 120f;

        [Header("Timing")]
        [Tooltip("Seconds a sustained event lasts. Ignored by one-shot events.")]
        public float DurationSeconds = 45f;
    }
}

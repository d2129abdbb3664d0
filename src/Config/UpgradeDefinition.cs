/*
 * Designer-editable asset for one permanent upgrade: its price, its effect and magnitude, and when
 * it becomes buyable. Mask gives the upgrade's single bit in a purchased-upgrades mask.
 */
using HotelTogether.Core;
using UnityEngine;

namespace HotelTogether.Config
{
    /// <summary>
    /// A single permanent hotel upgrade.
    /// </summary>
    [CreateAssetMenu(menuName = "Hotel Together/Upgrade Definition", fileName = "UpgradeDefinition")]
    public class UpgradeDefinition : ScriptableObject
    {
        [Tooltip("Unique bit in the purchased upgrade mask (0-31).")]
        public int BitIndex;

        public string DisplayName = "Upgrade";
        [TextArea]
        public string Description = "";
        public int Cost = 250;

        [Header("Effect")]
        public UpgradeEffect Effect;
        [Tooltip("Meaning depends on the effect: a multiplier, a bonus or a count.")]
        public float Magnitude = 1.25f;

        [Header("Availability")]
        [Tooltip("Shift number from which this upgrade can be bought.")]
        public int MinShift = 1;
        [Tooltip("Bit index of an upgrade that must be owned first, or -1.")]
        public int RequiresBitIndex = -1;

        /// <summary>
        /// BitIndex 3 gives 8. Values outside 0–31 are clamped first, so -1 maps to bit 0 and 40 to
        /// bit 31.
        /// </summary>
        public int Mask => 1 << Mathf.Clamp(BitIndex, 0, 31);
    }
}

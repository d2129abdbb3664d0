/*
 * Designer-editable asset describing one kind of guest request: how it looks on the HUD, how long
 * it lasts, what the player must carry or do to resolve it, how it scores and when it may spawn.
 * Instances are created from the Hotel Together entry in the create-asset menu and hold data only.
 */
using HotelTogether.Core;
using UnityEngine;

namespace HotelTogether.Config
{
    /// <summary>
    /// One kind of service request, expressed as data in an asset.
    /// </summary>
    [CreateAssetMenu(menuName = "Hotel Together/Request Definition", fileName = "RequestDefinition")]
    public class RequestDefinition : ScriptableObject
    {
        public RequestType Type;

        [Header("Presentation")]
        public string DisplayName = "Towel";
        [Tooltip("Uppercase label used on the compact HUD card.")]
        public string ShortLabel = "TOWEL";
        public Color CardColor = new Color(0.25f, 0.55f, 0.9f);

        [Header("Timing")]
        [Tooltip("Seconds before the request fails on its own.")]
        public float DurationSeconds = 90f;
        [Tooltip("Requests below this remaining fraction are shown as URGENT.")]
        [Range(0.05f, 0.9f)] public float UrgentFraction = 0.34f;

        [Header("Resolution")]
        public RequestResolution Resolution;
        [Tooltip("Item the player must be carrying. Only used by DeliverItem and Repair.")]
        public ItemType RequiredItem = ItemType.Towel;
        [Tooltip("Large object the player must be carrying. Used by DeliverCarryable and Disposal.")]
        public CarryableType RequiredCarryable;
        [Tooltip("Consumes the required item when the request completes.")]
        public bool ConsumesItem = true;
        [Tooltip("Seconds of hold interaction needed. 0 means a single press.")]
        public float HoldSeconds;

        [Header("Scoring")]
        public int MoneyReward = 20;
        public float SatisfactionReward = 12f;
        /// <summary>
        /// Penalties are separate from rewards, so failing can cost more than success earns; with
        /// the defaults that is 25 satisfaction lost versus 12 gained.
        /// </summary>
        public float SatisfactionPenalty = 25f;
        public float ReputationReward = 0.6f;
        public float ReputationPenalty = 1.2f;

        [Header("Spawning")]
        [Tooltip("Relative chance of a staying guest picking this request.")]
        public float Weight = 1f;
        [Tooltip("Shift number before which this request never appears.")]
        public int MinShift = 1;

        [TextArea]
        public string Description = "";
    }
}

/*
 * Defines one kind of guest as serialized data. Guest reads its multipliers: patience while
 * queueing, payment in ServerEstimatePayment, tip at checkout, and mess through MessMultiplier.
 * GameContent.PickArchetypeIndex reads SpawnWeight, MinReputation and MinShift to decide which
 * kinds may arrive.
 */
using HotelTogether.Core;
using UnityEngine;

namespace HotelTogether.Config
{
    /// <summary>
    /// A kind of guest: how it looks, how patient, messy and generous it is, and when it shows up.
    /// </summary>
    [CreateAssetMenu(menuName = "Hotel Together/Guest Archetype", fileName = "GuestArchetype")]
    public class GuestArchetype : ScriptableObject
    {
        public string DisplayName = "Guest";
        [Tooltip("Short tag on the reception board, e.g. STD.")]
        public string ShortTag = "STD";
        /// <summary>
        /// Checkout records a VIP served for guests whose archetype sets this.
        /// </summary>
        public bool IsVip;

        [Header("Look")]
        public Color BodyColor = new Color(0.4f, 0.55f, 0.8f);
        public float BodyScale = 1f;
        public GuestAccessory Accessory;

        [Header("Behaviour")]
        [Tooltip("Scales how long the guest waits in the queue.")]
        public float PatienceMultiplier = 1f;
        [Tooltip("Scales the room payment.")]
        public float PaymentMultiplier = 1f;
        [Tooltip("Scales the tip.")]
        public float TipMultiplier = 1f;
        [Tooltip("Scales how fast the guest dirties the room and the checkout mess.")]
        public float MessMultiplier = 1f;

        [Header("Spawning")]
        [Tooltip("Relative chance among eligible archetypes. 0 means only spawned on purpose (e.g. VIP event).")]
        public float SpawnWeight = 1f;
        [Tooltip("Hotel reputation needed before this archetype arrives.")]
        public float MinReputation;
        [Tooltip("Shift number before which this archetype never arrives.")]
        public int MinShift = 1;
    }
}

/*
 * Serves as the single content database that game code reads through the lazily loaded Instance.
 * Balance is reached through BalanceOrNull, which yields null if either the asset or its Balance
 * reference is missing. Request, event and upgrade lookups are linear scans that skip null entries
 * and return the first match. PickRequest and PickArchetypeIndex both use the same two-pass
 * weighted roll. The first pass sums the weights of eligible entries, and the second walks the
 * same entries subtracting each weight from a random point until the remainder reaches 0.
 */
using HotelTogether.Core;
using UnityEngine;

namespace HotelTogether.Config
{
    /// <summary>
    /// The content database: balance, requests, chaos events, guest archetypes and upgrades.
    /// Loaded once from Resources/GameContent; every caller treats a missing asset as "no content".
    /// </summary>
    [CreateAssetMenu(menuName = "Hotel Together/Game Content", fileName = "GameContent")]
    public class GameContent : ScriptableObject
    {
        public const string ResourcePath = "GameContent";

        public BalanceConfig Balance;
        [Tooltip("One entry per RequestType.")]
        public RequestDefinition[] Requests = new RequestDefinition[0];
        public ChaosEventDefinition[] ChaosEvents = new ChaosEventDefinition[0];
        public GuestArchetype[] GuestArchetypes = new GuestArchetype[0];
        [Tooltip("Display order of the upgrade cards.")]
        public UpgradeDefinition[] Upgrades = new UpgradeDefinition[0];

        private static GameContent _instance;
        /// <summary>
        /// Set before the load attempt, so a missing asset is looked up once and warned about once,
        /// not on every access.
        /// </summary>
        private static bool _loaded;

        /// <summary>
        /// Null when the asset is missing; the load is attempted only once.
        /// </summary>
        public static GameContent Instance
        {
            get
            {
                if (!_loaded)
                {
                    _loaded = true;
                    _instance = Resources.Load<GameContent>(ResourcePath);
                    if (_instance == null) GameLog.Warn("[Content] Resources/" + ResourcePath + " not found; running without content.");
                }
                return _instance;
            }
        }

        /// <summary>
        /// Callers use the null result to switch to their hard-coded fallbacks.
        /// </summary>
        public static BalanceConfig BalanceOrNull => Instance != null ? Instance.Balance : null;

        public RequestDefinition GetRequest(RequestType type)
        {
            for (int i = 0; i < Requests.Length; i++)
                if (Requests[i] != null && Requests[i].Type == type) return Requests[i];
            return null;
        }

        public ChaosEventDefinition GetEvent(ChaosEventType type)
        {
            for (int i = 0; i < ChaosEvents.Length; i++)
                if (ChaosEvents[i] != null && ChaosEvents[i].Type == type) return ChaosEvents[i];
            return null;
        }

        public UpgradeDefinition GetUpgradeByBit(int bitIndex)
        {
            // Matches on the upgrade's BitIndex, not on its position in the display order.
            for (int i = 0; i < Upgrades.Length; i++)
                if (Upgrades[i] != null && Upgrades[i].BitIndex == bitIndex) return Upgrades[i];
            return null;
        }

        /// <summary>
        /// Weighted random request a staying guest may make on this shift (Weight and MinShift);
        /// null when none qualifies.
        /// </summary>
        public RequestDefinition PickRequest(int shiftNumber)
        {
            // Eligibility is checked again in the second pass with the same rule, so both passes
            // see the same set and the same total.
            float total = 0f;
            for (int i = 0; i < Requests.Length; i++)
                if (IsEligible(Requests[i], shiftNumber)) total += Requests[i].Weight;
            if (total <= 0f) return null;

            // Example: eligible weights 1 and 3 give a total of 4. A roll of 2.0 becomes 1.0 after
            // the first entry, still above 0, then −2.0 after the second, so the second is chosen.
            // It wins three times out of four.
            float roll = Random.value * total;
            RequestDefinition last = null;
            for (int i = 0; i < Requests.Length; i++)
            {
                if (!IsEligible(Requests[i], shiftNumber)) continue;
                last = Requests[i];
                roll -= last.Weight;
                if (roll <= 0f) return last;
            }
            // Reached only if float rounding leaves the roll just above 0 after the last
            // subtraction, for instance when Random.value is exactly 1. The last eligible entry is
            // then returned.
            return last;
        }

        /// <summary>
        /// Weighted random index into <see cref="GuestArchetypes"/> among the archetypes whose
        /// reputation and shift gates are met; 0 when none qualifies.
        /// </summary>
        public int PickArchetypeIndex(float reputation, int shiftNumber)
        {
            float total = 0f;
            for (int i = 0; i < GuestArchetypes.Length; i++)
                if (IsEligible(GuestArchetypes[i], reputation, shiftNumber)) total += GuestArchetypes[i].SpawnWeight;
            // Returns index 0 even if archetype 0 is itself ineligible or null. Guest.Archetype
            // then resolves whatever sits in that slot.
            if (total <= 0f) return 0;

            float roll = Random.value * total;
            int last = 0;
            for (int i = 0; i < GuestArchetypes.Length; i++)
            {
                if (!IsEligible(GuestArchetypes[i], reputation, shiftNumber)) continue;
                last = i;
                roll -= GuestArchetypes[i].SpawnWeight;
                if (roll <= 0f) return i;
            }
            // Same rounding guard as PickRequest, returning the last eligible index.
            return last;
        }

        private static bool IsEligible(RequestDefinition request, int shiftNumber) =>
            request != null && request.Weight > 0f && request.MinShift <= shiftNumber;

        /// <summary>
        /// All gates are inclusive: reputation equal to MinReputation qualifies, as does a shift
        /// equal to MinShift.
        /// </summary>
        private static bool IsEligible(GuestArchetype archetype, float reputation, int shiftNumber) =>
            archetype != null && archetype.SpawnWeight > 0f &&
            archetype.MinReputation <= reputation && archetype.MinShift <= shiftNumber;
    }
}

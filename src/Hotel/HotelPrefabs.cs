/*
 * Exposes the prefabs the hotel spawns through a scene-wide instance, and Validate checks that
 * each one is assigned.
 */
using HotelTogether.Core;
using UnityEngine;

namespace HotelTogether.Hotel
{
    public class HotelPrefabs : MonoBehaviour
    {
        /// <summary>
        /// The most recent Awake wins; only that same instance clears it on destroy.
        /// </summary>
        public static HotelPrefabs Instance { get; private set; }

        public GameObject GuestPrefab;
        public GameObject LuggagePrefab;
        public GameObject TrashBagPrefab;
        public GameObject WaterLeakPrefab;

        void Awake()
        {
            Instance = this;
        }

        void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        public bool Validate()
        {
            // Uses &= rather than && so every check runs and each unassigned prefab is logged, not
            // just the first. Returns false if any is missing.
            bool ok = true;
            ok &= Check(GuestPrefab, nameof(GuestPrefab));
            ok &= Check(LuggagePrefab, nameof(LuggagePrefab));
            ok &= Check(TrashBagPrefab, nameof(TrashBagPrefab));
            ok &= Check(WaterLeakPrefab, nameof(WaterLeakPrefab));
            return ok;
        }

        bool Check(GameObject prefab, string label)
        {
            if (prefab != null)
            {
                return true;
            }
            GameLog.Error($"[Hotel] HotelPrefabs.{label} is not assigned; rebuild the prototype scene.", this);
            return false;
        }
    }
}

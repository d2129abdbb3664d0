/*
 * Holds the scene transforms the hotel logic reads positions from, through one registered
 * instance. Queue positions are computed from the reception point rather than stored. GetPosition
 * lets callers supply a fallback when a point is unassigned, and Validate reports every missing
 * point.
 */
using HotelTogether.Core;
using UnityEngine;

namespace HotelTogether.Hotel
{
    /// <summary>
    /// Named points the hotel logic navigates between. Guests spawn outside,
    /// walk across the entrance into the inside queue line, wait at the
    /// reception, and can leave; players spawn in the lobby and head down the
    /// hallway to the rooms.
    /// </summary>
    public class HotelWaypoints : MonoBehaviour
    {
        public static HotelWaypoints Instance { get; private set; }

        [Header("Outside / entrance")]
        public Transform GuestSpawn;
        public Transform EntranceInside;
        public Transform Exit;

        [Header("Lobby")]
        public Transform ReceptionQueue;
        [Header("Queue layout")]
        public float QueueSlotSpacing = 1.15f;
        /// <summary>
        /// Only its direction matters, because GetQueueSlot normalizes it.
        /// </summary>
        public Vector3 QueueSlotDirection = Vector3.right;
        public Transform PlayerSpawn;

        [Tooltip("Where lost luggage turns up so players have to find it.")]
        public Transform LostLuggageSpawn;

        [Header("Hallway")]
        public Transform LobbyToHallwayDoor;

        void Awake()
        {
            // Unlike the other hotel singletons, a second instance leaves the first registration
            // in place and only logs a warning.
            if (Instance != null && Instance != this)
            {
                GameLog.Warn("[Hotel] More than one HotelWaypoints in the scene; using the first one.", this);
                return;
            }
            Instance = this;
        }

        void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        public Vector3 GetQueueSlot(int index)
        {
            Vector3 origin = ReceptionQueue != null ? ReceptionQueue.position : Vector3.zero;
            // Slots run along the normalized direction from ReceptionQueue, or from the world
            // origin if it is unset. With spacing 1.15, index 2 lands 2.3 units out, and any
            // negative index collapses to slot 0.
            return origin + QueueSlotDirection.normalized * (QueueSlotSpacing * Mathf.Max(0, index));
        }

        public Vector3 GetPosition(Transform point, Vector3 fallback)
        {
            return point != null ? point.position : fallback;
        }

        public bool Validate()
        {
            // Using &= keeps every check running, so all missing points are logged in one pass.
            bool ok = true;
            ok &= Check(GuestSpawn, nameof(GuestSpawn));
            ok &= Check(EntranceInside, nameof(EntranceInside));
            ok &= Check(Exit, nameof(Exit));
            ok &= Check(ReceptionQueue, nameof(ReceptionQueue));
            ok &= Check(PlayerSpawn, nameof(PlayerSpawn));
            ok &= Check(LostLuggageSpawn, nameof(LostLuggageSpawn));
            ok &= Check(LobbyToHallwayDoor, nameof(LobbyToHallwayDoor));
            return ok;
        }

        bool Check(Transform point, string label)
        {
            if (point != null)
            {
                return true;
            }
            GameLog.Error($"[Hotel] HotelWaypoints.{label} is not assigned.", this);
            return false;
        }
    }
}

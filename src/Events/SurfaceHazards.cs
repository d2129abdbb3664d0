using System.Collections.Generic;
using UnityEngine;

namespace HotelTogether.Events
{
    /// <summary>
    /// Circular floor hazards (puddles), kept on every peer so the local player's movement can
    /// slip in them.
    /// </summary>
    public static class SurfaceHazards
    {
        private static readonly Dictionary<Transform, float> Hazards = new Dictionary<Transform, float>();

        public static void Register(Transform center, float radius)
        {
            if (center != null) Hazards[center] = radius;
        }

        public static void Unregister(Transform center)
        {
            if (center != null) Hazards.Remove(center);
        }

        /// <summary>Only hazards that are registered change; an unknown transform is ignored.</summary>
        public static void UpdateRadius(Transform center, float radius)
        {
            if (center != null && Hazards.ContainsKey(center)) Hazards[center] = radius;
        }

        /// <summary>True when the position stands inside a hazard, measured across the floor.</summary>
        public static bool IsOnHazard(Vector3 position)
        {
            foreach (KeyValuePair<Transform, float> hazard in Hazards)
            {
                if (hazard.Key == null) continue;
                Vector3 offset = position - hazard.Key.position;
                offset.y = 0f;
                if (offset.magnitude <= hazard.Value) return true;
            }
            return false;
        }
    }
}

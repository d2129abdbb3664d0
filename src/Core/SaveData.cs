using System;

namespace HotelTogether.Core
{
    /// <summary>
    /// Persisted shift game state. Serialized with Unity's JsonUtility, so field names must
    /// stay stable across versions. Bump <see cref="Version"/> when the shape changes and
    /// migrate (never blindly overwrite) player saves.
    /// </summary>
    [Serializable]
    public class SaveData
    {
        /// <summary>
        /// Field defaults apply both to a fresh save and to fields missing from older JSON, which
        /// JsonUtility leaves at these initialiser values.
        /// </summary>
        public int Version = 1;
        public int Money = 250;
        public float Reputation = 45f;
        public int ShiftNumber = 1;

        /// <summary>Permanent staff upgrades purchased from the manager desk (bitmask order).</summary>
        public int UpgradeMask;

        /// <summary>True after the new-login orientation and training tasks have been finished.</summary>
        public bool TutorialCompleted;

        /// <summary>Lifetime counters shown on the staff performance / employee report.</summary>
        public int TotalGuestsServed;
        public int TotalShiftsCompleted;

        /// <summary>
        /// Detached deep copy of this state. Callers that hand save data to other
        /// systems (UI, serialization) must go through this rather than sharing the
        /// same instance, so the manager's authoritative copy can never be mutated
        /// from the outside. Every field is a value type, so a shallow copy is a
        /// complete deep copy.
        /// </summary>
        public SaveData Clone()
        {
            // If a reference-type field such as an array or list is ever added, this stops being a
            // deep copy and that field must be copied by hand.
            return (SaveData)MemberwiseClone();
        }
    }
}

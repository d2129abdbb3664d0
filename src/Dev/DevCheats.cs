using UnityEngine;

namespace HotelTogether.Dev
{
    /// <summary>
    /// Development cheats component. In this build it is unavailable and
    /// removes itself as soon as it wakes up.
    /// </summary>
    public class DevCheats : MonoBehaviour
    {
        [Header("Development only")]
        public bool Enabled = true;
        public int MoneyPerCheat = 500;

        /// <summary>Always false in this build.</summary>
        public static bool Available => false;

        private void Awake()
        {
            // Removes only this component, leaving its GameObject in place, so the fields have no
            // effect.
            Destroy(this);
        }
    }
}

/*
 * Holds a screenshot flag and, on each change, writes the matching label distance to every
 * GuestVisuals found at that moment, so only guests existing during the call are updated.
 */
using HotelTogether.Guests;
using UnityEngine;

namespace HotelTogether.Dev
{
    /// <summary>Toggle for store screenshots: shortens the distance at which floating guest names show.</summary>
    public static class ScreenshotMode
    {
        public static bool Active { get; private set; }

        public static void Toggle()
        {
            SetActive(!Active);
        }

        public static void SetActive(bool active)
        {
            Active = active;
            GuestVisuals[] visuals = Object.FindObjectsByType<GuestVisuals>(FindObjectsSortMode.None);
            for (int i = 0; i < visuals.Length; i++)
            {
                if (visuals[i] != null)
                {
                    // Active shortens labels to 8 units; turning it off sets 20 on each guest
                    // found.
                    visuals[i].LabelVisibleDistance = active ? 8f : 20f;
                }
            }
        }
    }
}

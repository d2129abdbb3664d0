/*
 * A fixed palette of read-only colours with components from 0 to 1; panels keep alpha under 1 so
 * what lies behind shows through. Urgency blends three of these colours by the share of time left.
 */
using UnityEngine;

namespace HotelTogether.UI
{
    // The shared palette: a dark night-time hotel with neon accents.
    public static class UIStyle
    {
        public static readonly Color Background = new Color(0.04f, 0.05f, 0.09f, 1f);
        public static readonly Color Panel = new Color(0.09f, 0.11f, 0.18f, 0.95f);
        public static readonly Color PanelSoft = new Color(0.14f, 0.16f, 0.25f, 0.92f);
        public static readonly Color PanelBorder = new Color(0.2f, 0.9f, 1f, 0.55f);

        public static readonly Color Accent = new Color(0.2f, 0.85f, 1f, 1f);
        public static readonly Color AccentWarm = new Color(1f, 0.66f, 0.22f, 1f);

        public static readonly Color TextPrimary = new Color(0.94f, 0.96f, 1f, 1f);
        public static readonly Color TextMuted = new Color(0.62f, 0.67f, 0.78f, 1f);
        public static readonly Color Positive = new Color(0.3f, 0.95f, 0.55f, 1f);
        public static readonly Color Negative = new Color(1f, 0.32f, 0.36f, 1f);

        public static readonly Color ButtonPrimary = new Color(0.05f, 0.55f, 0.7f, 1f);
        public static readonly Color ButtonIdle = new Color(0.18f, 0.21f, 0.32f, 1f);
        public static readonly Color ButtonDanger = new Color(0.62f, 0.14f, 0.22f, 1f);

        // Timer colour for the share of time left: 1 is calm, 0.5 warm, 0 red.
        public static Color Urgency(float remainingFraction)
        {
            // 0.75 gives the colour halfway from warm to calm, 0.25 halfway from red to warm.
            // Color.Lerp clamps its blend, so values above 1 stay calm and values below 0 stay
            // red.
            return remainingFraction >= 0.5f
                ? Color.Lerp(AccentWarm, Accent, (remainingFraction - 0.5f) * 2f)
                : Color.Lerp(Negative, AccentWarm, remainingFraction * 2f);
        }
    }
}

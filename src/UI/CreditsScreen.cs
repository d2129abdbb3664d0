/*
 * Builds a full-screen credits view with a fixed text body and a back button once, and fills in
 * the build version line each time the screen is shown.
 */
using UnityEngine;
using UnityEngine.UI;

namespace HotelTogether.UI
{
    /// <summary>
    /// Project / team credits screen (Menu → Credits). Dimmed backdrop so the gameplay is hidden,
    /// a panel with development and build credits, a version line and a back button.
    /// </summary>
    public class CreditsScreen : UIScreen
    {
        /// <summary>
        /// Filled in OnShow rather than OnBuild, so the version text is read again every time the
        /// screen opens; OnBuild must have created it first.
        /// </summary>
        private Text _versionText;

        protected override void OnBuild()
        {
            // Dimmed backdrop covering the whole screen (blocks the game behind).
            var dim = UIFactory.CreatePanel(Root, "Dim", new Color(0.02f, 0.03f, 0.05f, 0.9f));
            // Stretching with a zero inset makes the backdrop fill Root, and the title, panel,
            // version line and button are all parented to it, so they show and hide together.
            UIFactory.Stretch(dim, 0f);

            UIFactory.Place(UIFactory.CreateText(dim, "Title", "CREDITS", 64, TextAnchor.MiddleCenter, UIStyle.TextPrimary).rectTransform,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -90f), new Vector2(1200f, 70f));

            // Content panel.
            var panel = UIFactory.CreatePanel(dim, "Panel", UIStyle.Panel);
            // The 820 by 460 panel is centred and nudged 10 units up, which leaves room below it
            // for the version line at 130 and the button at 66 above the bottom edge.
            UIFactory.Place(panel, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 10f), new Vector2(820f, 460f));

            string body =
                "HOTEL TOGETHER\n" +
                "A cooperative hotel management game.\n" +
                "\n" +
                "DEVELOPMENT\n" +
                "EvroTor\n" +
                "\n" +
                "BUILT WITH\n" +
                "Unity Engine\n" +
                "Unity Netcode for GameObjects\n" +
                "Unity Input System\n" +
                "Unity Universal Render Pipeline\n" +
                "\n" +
                "AUDIO\n" +
                "All sound effects are generated procedurally at runtime by the game itself.\n" +
                "No third-party audio is used.\n" +
                "\n" +
                "Full package attribution is listed in THIRD_PARTY_NOTICES.md.";
            // Wrapped text stretched with a 36-unit inset keeps every line inside the panel; the
            // body contains no runtime values.
            UIFactory.Stretch(UIFactory.CreateWrappedText(panel, "Body", body, 24, TextAnchor.UpperCenter, UIStyle.TextMuted).rectTransform, 36f);

            _versionText = UIFactory.CreateText(dim, "Version", string.Empty, 20, TextAnchor.MiddleCenter, UIStyle.TextMuted);
            UIFactory.Place(_versionText.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 130f), new Vector2(1200f, 30f));

            // The null-conditional call makes the button do nothing when no UIRoot instance
            // exists, instead of throwing.
            UIFactory.Place(UIFactory.CreateButton(dim, "Back", "BACK", UIStyle.ButtonPrimary, () => UIRoot.Instance?.CloseCredits(), 26).transform,
                new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 66f), new Vector2(320f, 54f));
        }

        protected override void OnShow()
        {
            _versionText.text = Core.BuildInfo.FullDescription;
        }
    }
}

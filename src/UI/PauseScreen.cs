/*
 * Builds the pause overlay: a translucent full-screen dim, a centered panel with a title and a
 * note, and five buttons that call UIRoot or ShiftManager through null-conditional calls, so a
 * missing singleton turns a click into a no-op. On each Tick it reads session ownership from
 * PlayerRegistry again, then enables or disables the end-shift button and sets its label to match.
 * An owner's end-shift click asks ShiftManager to return to the lobby and then closes the overlay.
 */
using HotelTogether.Core;
using HotelTogether.Networking;
using HotelTogether.Shift;
using UnityEngine;
using UnityEngine.UI;

namespace HotelTogether.UI
{
    /// <summary>
    /// Esc overlay shown over a running session. The hotel keeps ticking underneath.
    /// Only the session owner may end the shift; the button is disabled for everyone else.
    /// </summary>
    public class PauseScreen : UIScreen
    {
        /// <summary>
        /// Kept so that Tick can change interactability after the build. Tick returns early while
        /// this is still null, which is the case until OnBuild has run.
        /// </summary>
        private Button _lobbyButton;
        private Text _lobbyLabel;

        protected override void OnBuild()
        {
            // An alpha of 0.72 darkens the running session underneath without hiding it.
            RectTransform dim = UIFactory.CreatePanel(Root, "Dim", new Color(0.02f, 0.03f, 0.05f, 0.72f));
            UIFactory.Stretch(dim);

            RectTransform panel = UIFactory.CreatePanel(dim, "Panel", UIStyle.Panel);
            // The buttons below sit 70 units apart, at -140, -210, -280, -350 and -420 from the
            // top of this panel.
            UIFactory.Place(panel, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(520f, 470f));

            UIFactory.Place(UIFactory.CreateText(panel, "Title", "PAUSED", 48, TextAnchor.MiddleCenter, UIStyle.TextPrimary).rectTransform,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -40f), new Vector2(460f, 60f));
            UIFactory.Place(UIFactory.CreateText(panel, "Note", "the hotel keeps running while you are here", 20, TextAnchor.MiddleCenter, UIStyle.TextMuted).rectTransform,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -84f), new Vector2(460f, 30f));

            UIFactory.Place(UIFactory.CreateButton(panel, "Resume", "RESUME", UIStyle.ButtonPrimary, () => UIRoot.Instance?.ClosePause(), 26).transform,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -140f), new Vector2(420f, 58f));
            UIFactory.Place(UIFactory.CreateButton(panel, "Settings", "SETTINGS", UIStyle.ButtonIdle, () => UIRoot.Instance?.OpenSettings(), 26).transform,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -210f), new Vector2(420f, 58f));

            // This starting label is only a placeholder, because Tick overwrites it with the owner
            // or owner-only text.
            _lobbyButton = UIFactory.CreateButton(panel, "Lobby", "END SHIFT (OWNER)", UIStyle.ButtonIdle, OnReturnToLobby, 26);
            UIFactory.Place(_lobbyButton.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -280f), new Vector2(420f, 58f));
            // The first Text in the button's hierarchy is its caption, which Tick rewrites.
            _lobbyLabel = _lobbyButton.GetComponentInChildren<Text>();

            UIFactory.Place(UIFactory.CreateButton(panel, "Leave", "LEAVE SESSION", UIStyle.ButtonDanger, () => UIRoot.Instance?.LeaveSession(), 26).transform,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -350f), new Vector2(420f, 58f));
            UIFactory.Place(UIFactory.CreateButton(panel, "Quit", "QUIT GAME", UIStyle.ButtonDanger, () => UIRoot.Instance?.QuitGame(), 26).transform,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -420f), new Vector2(420f, 58f));
        }

        public override void Tick()
        {
            if (_lobbyButton == null) return;

            PlayerRegistry registry = PlayerRegistry.Instance;
            // A missing registry counts as not the owner, so the button stays disabled.
            bool owner = registry != null && registry.IsLocalPlayerSessionOwner;
            _lobbyButton.interactable = owner;
            if (_lobbyLabel != null)
            {
                _lobbyLabel.text = owner ? "END SHIFT (OWNER)" : "END SHIFT (OWNER ONLY)";
            }
        }

        /// <summary>
        /// This only runs when the button was interactable, meaning the local player was the owner
        /// at the last Tick. It sends the request and then closes the overlay locally.
        /// </summary>
        private void OnReturnToLobby()
        {
            ShiftManager.Instance?.RequestReturnToLobby();
            UIRoot.Instance?.ClosePause();
        }
    }
}

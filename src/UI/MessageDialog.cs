/*
 * Shows a modal popup whose title, body and one or two buttons are filled in by Configure. OnBuild
 * creates a dimmed full-screen backdrop with a centred panel and both buttons, hiding the second.
 * Configure sets the texts, stores the actions and repositions the buttons for the one- or
 * two-button layout. Either button closes the popup through UIRoot and then runs its stored
 * action.
 */
using System;
using HotelTogether.Audio;
using HotelTogether.Core;
using UnityEngine;
using UnityEngine.UI;

namespace HotelTogether.UI
{
    // A generic info / confirmation popup. Configure() sets the text
    // and actions; Primary/Secondary buttons close it then run the action.
    public class MessageDialog : UIScreen
    {
        private Text _titleText;
        private Text _bodyText;
        private Button _primaryButton;
        private Text _primaryLabel;
        private Button _secondaryButton;
        private Text _secondaryLabel;

        private Action _primaryAction;
        private Action _secondaryAction;

        protected override void OnBuild()
        {
            // Dim the whole screen behind the popup.
            RectTransform dim = UIFactory.CreatePanel(Root, "Dim", new Color(0.02f, 0.03f, 0.05f, 0.8f));
            UIFactory.Stretch(dim);

            RectTransform panel = UIFactory.CreatePanel(dim, "Panel", UIStyle.Panel);
            UIFactory.Place(panel, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(720f, 340f));

            _titleText = UIFactory.CreateText(panel, "Title", string.Empty, 38, TextAnchor.MiddleCenter, UIStyle.TextPrimary);
            UIFactory.Place(_titleText.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -34f), new Vector2(660f, 50f));

            _bodyText = UIFactory.CreateWrappedText(panel, "Body", string.Empty, 24, TextAnchor.UpperCenter, UIStyle.TextMuted);
            UIFactory.Place(_bodyText.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -96f), new Vector2(620f, 130f));

            _primaryButton = UIFactory.CreateButton(panel, "Primary", "OK", UIStyle.ButtonPrimary, OnPrimary, 26);
            UIFactory.Place(_primaryButton.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 40f), new Vector2(300f, 56f));
            _primaryLabel = _primaryButton.GetComponentInChildren<Text>();

            // Built at the same spot as the primary button and hidden; Configure moves both when a
            // second button is needed.
            _secondaryButton = UIFactory.CreateButton(panel, "Secondary", string.Empty, UIStyle.ButtonIdle, OnSecondary, 26);
            UIFactory.Place(_secondaryButton.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 40f), new Vector2(300f, 56f));
            _secondaryLabel = _secondaryButton.GetComponentInChildren<Text>();
            _secondaryButton.gameObject.SetActive(false);
        }

        // Fill this dialog with the given content and actions. Pass a null
        // secondary label for a single-button dialog.
        public void Configure(string title, string body, string primaryLabel, Action primaryAction,
            string secondaryLabel = null, Action secondaryAction = null)
        {
            _titleText.text = title;
            _bodyText.text = body;
            _primaryAction = primaryAction;
            // A null or empty label falls back to OK.
            _primaryLabel.text = string.IsNullOrEmpty(primaryLabel) ? "OK" : primaryLabel;

            // The second button is shown only when its label is non-empty; a secondary action
            // passed without a label is stored but has no visible button.
            bool hasSecondary = !string.IsNullOrEmpty(secondaryLabel);
            _secondaryAction = secondaryAction;
            _secondaryButton.gameObject.SetActive(hasSecondary);
            if (hasSecondary)
            {
                _secondaryLabel.text = secondaryLabel;
                // Side by side when there are two buttons.
                UIFactory.Place(_primaryButton.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(160f, 40f), new Vector2(290f, 56f));
                UIFactory.Place(_secondaryButton.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(-160f, 40f), new Vector2(290f, 56f));
            }
            else
            {
                UIFactory.Place(_primaryButton.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 40f), new Vector2(300f, 56f));
            }

            // Plays the UiBack sound at half volume each time the dialog is configured.
            AudioManager.Play(SoundId.UiBack, 0.5f);
        }

        private void OnPrimary()
        {
            // The action is read before closing, so a Configure call made during CloseMessage
            // cannot change which action runs. It runs after the close, so it may open another
            // message.
            Action action = _primaryAction;
            UIRoot.Instance?.CloseMessage();
            action?.Invoke();
        }

        private void OnSecondary()
        {
            Action action = _secondaryAction;
            UIRoot.Instance?.CloseMessage();
            action?.Invoke();
        }
    }
}

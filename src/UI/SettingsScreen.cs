/*
 * Builds the settings overlay as a vertical list of rows, each with a label and a value read from
 * GameSettings, plus a two-press delete-progress button and a back button. Every row stores its
 * value Text and a read delegate in _rows, and Tick calls each delegate again so the shown values
 * follow GameSettings. Every stepper or toggle click first applies its change and then calls
 * GameSettings.Save. Rows are placed top-down by passing a shared y cursor by ref, and each row
 * moves it 58 units lower. OnShow disarms the delete button each time the screen appears.
 */
using System.Collections.Generic;
using HotelTogether.Core;
using HotelTogether.Shift;
using UnityEngine;
using UnityEngine.UI;

namespace HotelTogether.UI
{
    /// <summary>Audio, look, display. Reads and writes GameSettings.</summary>
    public class SettingsScreen : UIScreen
    {
        /// <summary>
        /// One entry per stepper or toggle row, in build order. Tick refreshes these texts from
        /// their delegates.
        /// </summary>
        private readonly List<Row> _rows = new List<Row>();
        private Text _resetLabel;
        /// <summary>
        /// Set by the first press of the delete button. It is cleared by OnShow and again after a
        /// deletion.
        /// </summary>
        private bool _resetArmed;

        protected override void OnBuild()
        {
            RectTransform dim = UIFactory.CreatePanel(Root, "Dim", new Color(0.02f, 0.03f, 0.05f, 0.85f));
            UIFactory.Stretch(dim);

            RectTransform panel = UIFactory.CreatePanel(dim, "Panel", UIStyle.Panel);
            UIFactory.Place(panel, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(820f, 880f));
            UIFactory.Place(UIFactory.CreateText(panel, "Title", "SETTINGS", 46, TextAnchor.MiddleCenter, UIStyle.TextPrimary).rectTransform,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -36f), new Vector2(700f, 56f));

            // Ten rows start at -104 and step down by 58 each, so the last row is placed at -626
            // and y ends at -684.
            float y = -104f;
            // Volumes change by 0.1 per click and are shown as a rounded percent, for example 0.7
            // shows as "70%".
            AddStepperRow(panel, ref y, "Master volume", () => string.Format("{0}%", Mathf.RoundToInt(GameSettings.MasterVolume * 100f)),
                () => GameSettings.SetMasterVolume(GameSettings.MasterVolume - 0.1f), () => GameSettings.SetMasterVolume(GameSettings.MasterVolume + 0.1f));
            AddStepperRow(panel, ref y, "Music volume", () => string.Format("{0}%", Mathf.RoundToInt(GameSettings.MusicVolume * 100f)),
                () => GameSettings.SetMusicVolume(GameSettings.MusicVolume - 0.1f), () => GameSettings.SetMusicVolume(GameSettings.MusicVolume + 0.1f));
            AddStepperRow(panel, ref y, "Effects volume", () => string.Format("{0}%", Mathf.RoundToInt(GameSettings.SfxVolume * 100f)),
                () => GameSettings.SetSfxVolume(GameSettings.SfxVolume - 0.1f), () => GameSettings.SetSfxVolume(GameSettings.SfxVolume + 0.1f));

            // Sensitivity changes by 0.01 per click and is shown with two decimals, for example
            // "0.15".
            AddStepperRow(panel, ref y, "Mouse sensitivity", () => GameSettings.LookSensitivity.ToString("0.00"),
                () => GameSettings.SetLookSensitivity(GameSettings.LookSensitivity - 0.01f), () => GameSettings.SetLookSensitivity(GameSettings.LookSensitivity + 0.01f));
            AddToggleRow(panel, ref y, "Invert Y", () => GameSettings.InvertY ? "ON" : "OFF", () => GameSettings.SetInvertY(!GameSettings.InvertY));

            AddToggleRow(panel, ref y, "Fullscreen", () => GameSettings.Fullscreen ? "ON" : "OFF", () => GameSettings.SetFullscreen(!GameSettings.Fullscreen));
            AddToggleRow(panel, ref y, "Head bob", () => GameSettings.HeadBobEnabled ? "ON" : "OFF", () => GameSettings.SetHeadBobEnabled(!GameSettings.HeadBobEnabled));
            // A toggle-style row that calls CycleQuality on each click instead of flipping a bool,
            // and shows QualityLabel.
            AddToggleRow(panel, ref y, "Graphics quality", () => GameSettings.QualityLabel, GameSettings.CycleQuality);
            // A stepper whose two buttons call CycleResolution with opposite directions, with
            // ResolutionLabel as its value.
            AddStepperRow(panel, ref y, "Resolution", () => GameSettings.ResolutionLabel,
                () => GameSettings.CycleResolution(1), () => GameSettings.CycleResolution(-1));
            AddToggleRow(panel, ref y, "Tutorial hints", () => GameSettings.TutorialEnabled ? "ON" : "OFF", () => GameSettings.SetTutorialEnabled(!GameSettings.TutorialEnabled));

            // Anchored to the bottom of the panel, outside the y cursor, so adding rows does not
            // move it.
            Button reset = UIFactory.CreateButton(panel, "ResetSave", "DELETE SAVED PROGRESS", UIStyle.ButtonDanger, OnResetPressed, 22);
            UIFactory.Place(reset.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 110f), new Vector2(440f, 50f));
            _resetLabel = reset.GetComponentInChildren<Text>();

            UIFactory.Place(UIFactory.CreateButton(panel, "Back", "BACK", UIStyle.ButtonPrimary, () => UIRoot.Instance?.CloseSettings(), 26).transform,
                new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 44f), new Vector2(440f, 54f));

            // Parented to the dim rather than the panel, so it sits at the bottom of the screen.
            // SavePath is read once, when the screen is built.
            UIFactory.Place(UIFactory.CreateText(dim, "Note", "Saved progress lives in " + SaveSystem.SavePath, 18, TextAnchor.MiddleCenter, UIStyle.TextMuted).rectTransform,
                new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 40f), new Vector2(1400f, 30f));
        }

        /// <summary>
        /// Right-anchored "-" button, value text and "+" button at offsets -236, -124 and -40, with
        /// the label on the left. Each click runs its delegate and then saves. The value text is
        /// empty until the first Tick.
        /// </summary>
        private void AddStepperRow(Transform parent, ref float y, string label, System.Func<string> read, System.Action minus, System.Action plus)
        {
            CreateLabel(parent, label, y);
            UIFactory.Place(UIFactory.CreateButton(parent, label + "-", "-", UIStyle.ButtonIdle, () => { minus(); GameSettings.Save(); }, 26).transform,
                new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-236f, y), new Vector2(52f, 44f));
            Text value = UIFactory.CreateText(parent, label + "Value", string.Empty, 24, TextAnchor.MiddleCenter, UIStyle.TextPrimary);
            UIFactory.Place(value.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-124f, y), new Vector2(160f, 44f));
            UIFactory.Place(UIFactory.CreateButton(parent, label + "+", "+", UIStyle.ButtonIdle, () => { plus(); GameSettings.Save(); }, 26).transform,
                new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-40f, y), new Vector2(52f, 44f));
            _rows.Add(new Row { Value = value, Read = read });
            y -= 58f;
        }

        /// <summary>
        /// The toggle button's own caption is the value display. It starts empty and Tick fills it
        /// in.
        /// </summary>
        private void AddToggleRow(Transform parent, ref float y, string label, System.Func<string> read, System.Action toggle)
        {
            CreateLabel(parent, label, y);
            Button button = UIFactory.CreateButton(parent, label + "Toggle", string.Empty, UIStyle.ButtonIdle, () => { toggle(); GameSettings.Save(); }, 24);
            UIFactory.Place(button.transform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-40f, y), new Vector2(248f, 44f));
            Text value = button.GetComponentInChildren<Text>();
            _rows.Add(new Row { Value = value, Read = read });
            y -= 58f;
        }

        private void CreateLabel(Transform parent, string label, float y)
        {
            UIFactory.Place(UIFactory.CreateText(parent, label + "Label", label, 24, TextAnchor.MiddleLeft, UIStyle.TextMuted).rectTransform,
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(40f, y), new Vector2(420f, 44f));
        }

        /// <summary>
        /// Rewrites every row from its delegate. Rows with a null text or a null delegate are
        /// skipped.
        /// </summary>
        public override void Tick()
        {
            for (int i = 0; i < _rows.Count; i++)
            {
                Row row = _rows[i];
                if (row.Value != null && row.Read != null) row.Value.text = row.Read();
            }
        }

        /// <summary>
        /// Each time the screen is shown the delete button is disarmed and relabeled, so a first
        /// press from an earlier visit never carries over.
        /// </summary>
        protected override void OnShow()
        {
            _resetArmed = false;
            if (_resetLabel != null) _resetLabel.text = "DELETE SAVED PROGRESS";
        }

        /// <summary>
        /// The first press only arms the button and asks for confirmation. The second deletes the
        /// save, asks ShiftManager, if present, to reset progression, and disarms. The label then
        /// reads "PROGRESS DELETED", and a further press arms the button again.
        /// </summary>
        private void OnResetPressed()
        {
            if (!_resetArmed)
            {
                _resetArmed = true;
                if (_resetLabel != null) _resetLabel.text = "PRESS AGAIN TO CONFIRM";
                return;
            }

            SaveSystem.Delete();
            ShiftManager.Instance?.RequestResetProgression();
            _resetArmed = false;
            if (_resetLabel != null) _resetLabel.text = "PROGRESS DELETED";
        }

        /// <summary>
        /// Pairs a row's displayed text with the delegate that produces it.
        /// </summary>
        private class Row
        {
            public Text Value;
            public System.Func<string> Read;
        }
    }
}

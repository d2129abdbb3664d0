/*
 * Builds and refreshes the staff-room screen shown between shifts. OnBuild creates every widget
 * once and caches the ones whose text or state changes. Tick re-reads PlayerRegistry,
 * ShiftManager, HotelEconomy and NetworkManager on each call and rewrites the roster, summary,
 * button labels and hint from scratch, so the screen keeps no lobby state of its own. The button
 * handlers only send requests to the registry or shift manager, and their effects appear on a
 * later Tick once the networked values change.
 */
using System;
using System.Collections.Generic;
using HotelTogether.Core;
using HotelTogether.Hotel;
using HotelTogether.Networking;
using HotelTogether.Shift;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace HotelTogether.UI
{
    /// <summary>
    /// Staff room between shifts: who is here, ready-up, and starting the next shift (session owner, or anyone when solo).
    /// </summary>
    public class LobbyScreen : UIScreen
    {
        /// <summary>
        /// Number of roster rows built; Tick fills only these rows, so a fifth or later player in
        /// the registry is not listed.
        /// </summary>
        private const int MaxRows = 4;

        /// <summary>
        /// Filled once in OnBuild; Tick indexes it by registry position, so row i always shows
        /// registry.Players[i].
        /// </summary>
        private readonly List<Text> _playerRows = new List<Text>();

        private Text _summaryText;
        private Text _hintText;
        private Button _readyButton;
        private Text _readyLabel;
        private Button _startButton;
        private Text _startLabel;
        private Button _roleButton;
        private Text _roleLabel;
        private Text _campaignText;

        protected override void OnBuild()
        {
            var bg = UIFactory.CreatePanel(Root, "Background", UIStyle.Background);
            UIFactory.Stretch(bg, 0f);

            var title = UIFactory.CreateText(bg, "Title", "STAFF ROOM", 64, TextAnchor.MiddleCenter, UIStyle.TextPrimary);
            UIFactory.Place(title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -110f), new Vector2(1200f, 80f));

            _summaryText = UIFactory.CreateText(bg, "Summary", string.Empty, 34, TextAnchor.MiddleCenter, UIStyle.AccentWarm);
            UIFactory.Place(_summaryText.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -180f), new Vector2(1200f, 50f));

            // Player roster panel.
            var playersPanel = UIFactory.CreatePanel(bg, "Players", UIStyle.Panel);
            UIFactory.Place(playersPanel, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 20f), new Vector2(660f, 330f));

            // Rows stack downward from the panel's top-left, 66 px apart: row 0 sits at y -46 and
            // row 3 at -46 - 198 = -244.
            for (int i = 0; i < MaxRows; i++)
            {
                var row = UIFactory.CreateText(playersPanel, "Player" + i, string.Empty, 28, TextAnchor.MiddleLeft, UIStyle.TextPrimary);
                UIFactory.Place(row.rectTransform,
                    new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(40f, -46f - (i * 66f)), new Vector2(600f, 50f));
                _playerRows.Add(row);
            }

            _readyButton = UIFactory.CreateButton(bg, "ReadyButton", "READY", UIStyle.ButtonPrimary, OnReadyPressed, 28);
            UIFactory.Place(_readyButton.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 1f), new Vector2(-180f, -190f), new Vector2(320f, 62f));
            // The label is cached so Tick can swap its text between READY and NOT READY without
            // looking it up each frame.
            _readyLabel = _readyButton.GetComponentInChildren<Text>();

            _startButton = UIFactory.CreateButton(bg, "StartButton", "START SHIFT", UIStyle.ButtonIdle, OnStartPressed, 28);
            UIFactory.Place(_startButton.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 1f), new Vector2(180f, -190f), new Vector2(320f, 62f));
            _startLabel = _startButton.GetComponentInChildren<Text>();

            _roleButton = UIFactory.CreateButton(bg, "RoleButton", "ROLE: ALL-ROUNDER", UIStyle.ButtonIdle, OnRolePressed, 22);
            UIFactory.Place(_roleButton.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 1f), new Vector2(0f, -270f), new Vector2(420f, 48f));
            _roleLabel = _roleButton.GetComponentInChildren<Text>();

            _campaignText = UIFactory.CreateText(bg, "Campaign", string.Empty, 20, TextAnchor.MiddleCenter, UIStyle.TextMuted);
            UIFactory.Place(_campaignText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 1f), new Vector2(0f, -330f), new Vector2(900f, 40f));

            var leaveButton = UIFactory.CreateButton(bg, "LeaveButton", "LEAVE", UIStyle.ButtonDanger, () => UIRoot.Instance?.LeaveSession(), 24);
            UIFactory.Place(leaveButton.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(-150f, 60f), new Vector2(280f, 52f));

            var settingsButton = UIFactory.CreateButton(bg, "SettingsButton", "SETTINGS", UIStyle.ButtonIdle, () => UIRoot.Instance?.OpenSettings(), 24);
            UIFactory.Place(settingsButton.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(150f, 60f), new Vector2(280f, 52f));

            _hintText = UIFactory.CreateText(bg, "Hint", string.Empty, 24, TextAnchor.MiddleCenter, UIStyle.TextMuted);
            UIFactory.Place(_hintText.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 140f), new Vector2(1300f, 40f));
        }

        public override void Tick()
        {
            var registry = PlayerRegistry.Instance;
            var shift = ShiftManager.Instance;
            var economy = HotelEconomy.Instance;

            var nm = NetworkManager.Singleton;
            // Falls back to 0 when there is no NetworkManager; haveIdentity below also requires
            // nm, so that fallback alone never counts as being registered.
            ulong localId = nm != null ? nm.LocalClientId : 0UL;
            bool haveIdentity = registry != null && nm != null && registry.TryGet(localId, out _);
            bool isOwner = registry != null && registry.IsLocalPlayerSessionOwner;
            // A missing registry counts as solo, as does one with zero or one player; solo relaxes
            // the start rules further down.
            bool soloLobby = registry == null || registry.Count <= 1;

            // Roster rows.
            for (int i = 0; i < _playerRows.Count; i++)
            {
                // Slots past the current player count show a grey placeholder instead of stale
                // text from an earlier Tick.
                if (registry != null && i < registry.Count)
                {
                    var player = registry.Players[i];
                    string youTag = player.ClientId == localId ? "  (you)" : string.Empty;
                    // A row is marked owner if any source says so: the local owner flag (for the
                    // local row only), the player's own flag, or the registry's OwnerClientId,
                    // where ulong.MaxValue means no owner is recorded.
                    bool rowOwner = (isOwner && player.ClientId == localId) || player.IsSessionOwner || (registry.OwnerClientId.Value != ulong.MaxValue && registry.OwnerClientId.Value == player.ClientId);
                    string ownerTag = rowOwner ? "  [owner]" : string.Empty;
                    string roleTag = ShiftCampaign.RoleLabel(player.Role);

                    // Produces, for example, "<name>  (you)  [owner]  [<role>]  READY"; the row
                    // colour follows the same ready flag.
                    _playerRows[i].text = $"{player.Name}{youTag}{ownerTag}  [{roleTag}]  {(player.Ready ? "READY" : "not ready")}";
                    _playerRows[i].color = player.Ready ? UIStyle.Positive : UIStyle.TextMuted;
                }
                else
                {
                    _playerRows[i].text = "- empty slot -";
                    _playerRows[i].color = new Color(0.4f, 0.42f, 0.5f);
                }
            }

            // Defaults of shift 1, $0 and the fixed tier text keep the summary readable while
            // those singletons are still missing.
            int shiftNumber = shift != null ? shift.ShiftNumber.Value : 1;
            int money = economy != null ? economy.Money.Value : 0;

            string tier = economy != null ? ShiftCampaign.TierLabel(ShiftCampaign.TierFromReputation(economy.Reputation.Value)) : "1★ Roadside";
            string joinCode = GameSessionFlow.Instance != null ? GameSessionFlow.Instance.JoinCode : null;
            // The join-code segment is appended only when a non-empty code exists.
            _summaryText.text = $"Shift {shiftNumber}   |   ${money}   |   {tier}" + (string.IsNullOrEmpty(joinCode) ? string.Empty : $"   |   code {joinCode}");

            if (_campaignText != null)
                _campaignText.text = "Pick a staff role. Next shift rolls a day modifier and two objectives.";

            // Ready / start controls.
            bool localReady = registry != null && registry.TryGet(localId, out var self) && self.Ready;
            if (_readyLabel != null)
                _readyLabel.text = localReady ? "NOT READY" : "READY";

            if (_roleLabel != null)
            {
                StaffRole localRole = registry != null ? registry.LocalRole : StaffRole.AllRounder;
                _roleLabel.text = "ROLE: " + ShiftCampaign.RoleLabel(localRole).ToUpperInvariant();
            }

            bool canStart = registry != null && registry.IsSpawned && shift != null && shift.IsSpawned;
            bool allReady = registry != null && registry.AllReady;
            // Start is enabled only when both networked systems are spawned and the local player
            // is registered, and then either the lobby is solo or the local player owns it and
            // everyone is ready.
            bool shouldEnable = canStart && haveIdentity && (soloLobby || (isOwner && allReady));
            // Before replication, network identity is often missing — still allow start for a solo host.
            if (canStart && soloLobby && nm != null && nm.IsConnectedClient)
                shouldEnable = true;
            _startButton.interactable = shouldEnable;

            if (_startLabel != null)
            {
                // Until both systems are spawned the label reads CONNECTING...; after that,
                // non-owners in a multi-player lobby see OWNER STARTS, which matches the disabled
                // button.
                _startLabel.text = !canStart ? "CONNECTING..." : (soloLobby || isOwner ? "START SHIFT" : "OWNER STARTS");
            }

            // Hint line.
            if (!canStart)
            {
                _hintText.text = "Connecting to hotel systems...";
            }
            else if (soloLobby)
            {
                // In a solo lobby the hint switches to "Starting..." as soon as the local player
                // is flagged ready.
                _hintText.text = localReady ? "Starting..." : "Solo: press READY or START SHIFT.";
            }
            else if (isOwner)
            {
                _hintText.text = allReady ? "Everyone is ready. Start when you are." : "Waiting for everyone to ready up.";
            }
            else
            {
                _hintText.text = "Waiting for the session owner to start the shift.";
            }
        }

        /// <summary>
        /// Toggles by reading the current ready flag and requesting its opposite; the row and
        /// button text change only after the registry's value comes back on a later Tick.
        /// </summary>
        private void OnReadyPressed()
        {
            var registry = PlayerRegistry.Instance;
            var nm = NetworkManager.Singleton;
            if (registry == null || nm == null) return;

            if (!registry.IsSpawned) return;
            // If the local player is not in the registry yet, localReady is false, so the press
            // requests ready = true.
            bool localReady = registry.TryGet(nm.LocalClientId, out var self) && self.Ready;
            registry.RequestSetReady(!localReady);
        }

        private void OnStartPressed()
        {
            var shift = ShiftManager.Instance;
            // Presses are ignored before the shift manager is spawned; whether the request is
            // allowed is left to RequestStartShift.
            if (shift == null || !shift.IsSpawned) return;
            shift.RequestStartShift();
        }

        private void OnRolePressed()
        {
            var registry = PlayerRegistry.Instance;
            if (registry == null || !registry.IsSpawned) return;
            // Steps through the integer values 0 to 3 of StaffRole and wraps 3 back to 0; the
            // label updates once the registry reports the new LocalRole.
            var next = (StaffRole)(((int)registry.LocalRole + 1) % 4);
            registry.RequestSetRole(next);
        }
    }
}

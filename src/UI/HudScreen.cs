/*
 * Builds a fixed set of gameplay HUD widgets once, then refreshes them from the game's singleton
 * managers on each Tick. Status, shift, rooms, request cards and inventory are rebuilt on a
 * 0.1-second throttle, while the interaction prompt, banner countdown and toast fades run every
 * frame. Subscriptions to the economy, request and chaos-event managers are re-bound whenever
 * their Instance references change, and the events from them push toasts, sounds and banners.
 * Request cards and toast lines are pre-built pools that are shown, rewritten or hidden, never
 * created at runtime.
 */
using System.Collections.Generic;
using HotelTogether.Core;
using HotelTogether.Events;
using HotelTogether.Guests;
using HotelTogether.Hotel;
using HotelTogether.Interaction;
using HotelTogether.Items;
using HotelTogether.Player;
using HotelTogether.Requests;
using HotelTogether.Shift;
using UnityEngine;
using UnityEngine.UI;

namespace HotelTogether.UI
{
    /// <summary>
    /// The always-on gameplay HUD: money / rating (top left), shift / day / timer and the phase bar
    /// (top centre), rooms status (top right), the active guest-request cards (right),
    /// the inventory, tutorial hint and the interaction prompt / hold bar (bottom), the chaos-event
    /// banner and toast notifications.
    /// </summary>
    public class HudScreen : UIScreen
    {
        /// <summary>
        /// Size of the request-card pool; once this many valid requests are shown, further ones
        /// stay off screen until a card frees up.
        /// </summary>
        private const int RequestCardCount = 6;
        /// <summary>
        /// Number of toast lines kept; each new toast pushes the oldest one out of the stack.
        /// </summary>
        private const int ToastCount = 4;
        /// <summary>
        /// Seconds between refreshes of the text-heavy panels, so their string formatting runs
        /// about ten times a second instead of every frame.
        /// </summary>
        private const float PanelRefreshInterval = 0.1f;

        // ---------------------------------------------------------------- widgets
        private Text _moneyText, _ratingText, _shiftText, _timerText;
        private Image _phaseBarFill;
        private Text _roomsText;

        private Text _promptText;
        private RectTransform _promptBar;
        private Image _promptBarFill;
        private Text _inventoryText;
        private Text _tutorialText;

        private RectTransform _bannerPanel;
        private Text _bannerTitle, _bannerBody;
        /// <summary>
        /// Seconds left before the banner hides; zero or below means no banner is counting down.
        /// </summary>
        private float _bannerRemaining;

        private readonly List<RequestCard> _cards = new List<RequestCard>();
        private readonly List<Toast> _toasts = new List<Toast>();

        /// <summary>
        /// Manager instances that currently hold this screen's handlers, kept so the handlers can
        /// be removed from an old instance when a singleton changes.
        /// </summary>
        private HotelEconomy _economySubscription;
        private RequestManager _requestSubscription;
        private ChaosEventManager _eventSubscription;
        private float _panelRefreshTimer;
        /// <summary>
        /// Last prompt string and hold mode written to the prompt label; TickPrompt rebuilds the
        /// label only when either one differs, and null means the label has been cleared.
        /// </summary>
        private string _lastPromptSource;
        private bool _lastPromptWasHold;

        // The HUD is purely presentational; it never blocks gameplay input.
        public override bool BlocksGameplayInput { get { return false; } }

        // ---------------------------------------------------------------- build

        protected override void OnBuild()
        {
            // Every builder parents to Root, and later siblings draw on top, so the banner and
            // toasts built last appear over the panels.
            BuildTopLeft();
            BuildTopCentre();
            BuildTopRight();
            BuildRequestCards();
            BuildCentre();
            BuildBottom();
            BuildBanner();
            BuildToasts();
        }

        private class RequestCard
        {
            public RectTransform Root;
            public Text Title;
            public Text Detail;
            public Image BarFill;
        }

        private class Toast
        {
            public Text Label;
            public float Remaining;
        }

        // ---------------------------------------------------------------- build: top left

        private void BuildTopLeft()
        {
            var panel = UIFactory.CreatePanel(Root, "StatusPanel", UIStyle.Panel);
            UIFactory.Place(panel, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(24f, -24f), new Vector2(360f, 108f));

            _moneyText = UIFactory.CreateText(panel, "Money", "$0", 40, TextAnchor.MiddleLeft, UIStyle.Positive);
            UIFactory.Place(_moneyText.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(22f, -14f), new Vector2(320f, 46f));

            _ratingText = UIFactory.CreateText(panel, "Rating", string.Empty, 24, TextAnchor.MiddleLeft, UIStyle.AccentWarm);
            UIFactory.Place(_ratingText.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(22f, -62f), new Vector2(320f, 34f));
        }

        // ---------------------------------------------------------------- build: top centre

        private void BuildTopCentre()
        {
            var panel = UIFactory.CreatePanel(Root, "ShiftPanel", UIStyle.Panel);
            UIFactory.Place(panel, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -24f), new Vector2(420f, 92f));

            _shiftText = UIFactory.CreateText(panel, "Shift", string.Empty, 24, TextAnchor.MiddleCenter, UIStyle.TextMuted);
            UIFactory.Place(_shiftText.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -12f), new Vector2(400f, 30f));

            _timerText = UIFactory.CreateText(panel, "Timer", "--:--", 36, TextAnchor.MiddleCenter, UIStyle.TextPrimary);
            UIFactory.Place(_timerText.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -44f), new Vector2(400f, 40f));

            UIFactory.Place(UIFactory.CreateBar(panel, "PhaseBar", new Color(0f, 0f, 0f, 0.5f), UIStyle.Accent, out _phaseBarFill).rectTransform,
                new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 8f), new Vector2(380f, 8f));
        }

        // ---------------------------------------------------------------- build: top right

        private void BuildTopRight()
        {
            var panel = UIFactory.CreatePanel(Root, "RoomsPanel", UIStyle.Panel);
            UIFactory.Place(panel, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-24f, -24f), new Vector2(340f, 108f));

            _roomsText = UIFactory.CreateText(panel, "Rooms", string.Empty, 24, TextAnchor.UpperLeft, UIStyle.TextPrimary);
            UIFactory.Stretch(_roomsText.rectTransform, 18f);
        }

        // ---------------------------------------------------------------- build: request cards (right stack)

        private void BuildRequestCards()
        {
            for (int i = 0; i < RequestCardCount; i++)
            {
                // Each card is 76 high on an 86-unit pitch, which leaves a 10-unit gap; card 0
                // sits at -150 and card 5 at -580.
                float top = -150f - i * 86f;   // start below the rooms panel
                var card = UIFactory.CreatePanel(Root, "RequestCard" + i, UIStyle.PanelSoft);
                UIFactory.Place(card, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-24f, top), new Vector2(340f, 76f));

                var title = UIFactory.CreateText(card, "Title", string.Empty, 26, TextAnchor.MiddleLeft, UIStyle.TextPrimary);
                UIFactory.Place(title.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(16f, -10f), new Vector2(310f, 32f));

                var detail = UIFactory.CreateText(card, "Detail", string.Empty, 22, TextAnchor.MiddleLeft, UIStyle.TextMuted);
                UIFactory.Place(detail.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(16f, -40f), new Vector2(310f, 28f));

                Image barFill;
                UIFactory.Place(UIFactory.CreateBar(card, "Bar", new Color(0f, 0f, 0f, 0.45f), UIStyle.Accent, out barFill).rectTransform,
                    new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 8f), new Vector2(308f, 6f));

                // Cards start hidden, and TickRequests switches on only as many as there are
                // requests to show.
                card.gameObject.SetActive(false);
                _cards.Add(new RequestCard { Root = card, Title = title, Detail = detail, BarFill = barFill });
            }
        }

        // ---------------------------------------------------------------- build: centre (crosshair)

        private void BuildCentre()
        {
            // Crosshair centre-dot.
            var dot = UIFactory.CreateImage(Root, "Crosshair", new Color(1f, 1f, 1f, 0.75f));
            UIFactory.Place(dot.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(5f, 5f));
        }

        // ---------------------------------------------------------------- build: bottom

        private void BuildBottom()
        {
            _promptText = UIFactory.CreateText(Root, "Prompt", string.Empty, 32, TextAnchor.MiddleCenter, UIStyle.TextPrimary);
            UIFactory.Place(_promptText.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 210f), new Vector2(1000f, 44f));

            _promptBar = UIFactory.CreateBar(Root, "PromptBar", new Color(0f, 0f, 0f, 0.6f), UIStyle.AccentWarm, out _promptBarFill).rectTransform;
            UIFactory.Place(_promptBar, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 176f), new Vector2(340f, 14f));
            // Hidden until a hold interaction has started making progress.
            _promptBar.gameObject.SetActive(false);

            var inventoryPanel = UIFactory.CreatePanel(Root, "InventoryPanel", UIStyle.Panel);
            UIFactory.Place(inventoryPanel, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(24f, 24f), new Vector2(430f, 74f));
            _inventoryText = UIFactory.CreateText(inventoryPanel, "Inventory", string.Empty, 23, TextAnchor.MiddleLeft, UIStyle.TextPrimary);
            UIFactory.Stretch(_inventoryText.rectTransform, 16f);

            _tutorialText = UIFactory.CreateText(Root, "Tutorial", string.Empty, 27, TextAnchor.MiddleCenter, UIStyle.AccentWarm);
            UIFactory.Place(_tutorialText.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 120f), new Vector2(1200f, 40f));
        }

        // ---------------------------------------------------------------- build: banner + toasts

        private void BuildBanner()
        {
            _bannerPanel = UIFactory.CreatePanel(Root, "Banner", new Color(0.1f, 0.12f, 0.18f, 0.90f));
            UIFactory.Place(_bannerPanel, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -150f), new Vector2(760f, 110f));
            _bannerTitle = UIFactory.CreateText(_bannerPanel, "Title", string.Empty, 40, TextAnchor.MiddleCenter, UIStyle.TextPrimary);
            UIFactory.Place(_bannerTitle.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -12f), new Vector2(720f, 46f));
            _bannerBody = UIFactory.CreateText(_bannerPanel, "Body", string.Empty, 25, TextAnchor.MiddleCenter, UIStyle.TextMuted);
            UIFactory.Place(_bannerBody.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -60f), new Vector2(720f, 36f));
            // Stays hidden until ShowBanner sets a positive countdown.
            _bannerPanel.gameObject.SetActive(false);
        }

        private void BuildToasts()
        {
            for (int i = 0; i < ToastCount; i++)
            {
                var label = UIFactory.CreateText(Root, "Toast" + i, string.Empty, 30, TextAnchor.MiddleCenter, UIStyle.Positive);
                // Offsets grow by 40 per index, so toast 0 sits lowest at 150 above centre, and
                // each older toast that ShowToast moves to a higher index appears one row higher.
                UIFactory.Place(label.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 150f + i * 40f), new Vector2(700f, 38f));
                label.gameObject.SetActive(false);
                _toasts.Add(new Toast { Label = label });
            }
        }

        // ---------------------------------------------------------------- refresh

        public override void Tick()
        {
            // Runs every frame, before the throttled block, so events reach this screen as soon as
            // a manager instance appears or is replaced.
            EnsureSubscriptions();

            // The timer starts at zero, so the first Tick refreshes the panels at once; after that
            // they refresh each time 0.1 seconds have run out.
            _panelRefreshTimer -= Time.deltaTime;
            if (_panelRefreshTimer <= 0f)
            {
                _panelRefreshTimer = PanelRefreshInterval;
                TickStatus();
                TickShift();
                TickRooms();
                TickRequests();
                TickInventory();
            }

            // Prompt, banner and toasts run every frame because the hold bar and the fade-outs
            // need smooth per-frame values.
            TickPrompt();
            TickBanner();
            TickToasts();
        }

        /// <summary>(Re)subscribes to the live gameplay feeds once they exist.</summary>
        private void EnsureSubscriptions()
        {
            var economy = HotelEconomy.Instance;
            // Unsubscribing from the old instance before subscribing to the new one keeps exactly
            // one handler attached and drops the replaced manager's reference to this screen; when
            // Instance becomes null, the stored field is cleared as well.
            if (economy != _economySubscription)
            {
                if (_economySubscription != null) _economySubscription.MoneyChanged -= OnMoneyChanged;
                _economySubscription = economy;
                if (_economySubscription != null) _economySubscription.MoneyChanged += OnMoneyChanged;
            }

            var requests = RequestManager.Instance;
            if (requests != _requestSubscription)
            {
                if (_requestSubscription != null) _requestSubscription.RequestEvent -= OnRequestEvent;
                _requestSubscription = requests;
                if (_requestSubscription != null) _requestSubscription.RequestEvent += OnRequestEvent;
            }

            var chaos = ChaosEventManager.Instance;
            if (chaos != _eventSubscription)
            {
                if (_eventSubscription != null) _eventSubscription.EventStarted -= OnChaosEvent;
                _eventSubscription = chaos;
                if (_eventSubscription != null) _eventSubscription.EventStarted += OnChaosEvent;
            }
        }

        private void TickStatus()
        {
            var economy = HotelEconomy.Instance;
            // Skipped until the networked economy is spawned, which leaves the last drawn values
            // on screen.
            if (economy == null || !economy.IsSpawned) return;

            _moneyText.text = "$" + economy.Money.Value;

            int stars = economy.Stars;
            string title = ShiftCampaign.TierLabel(ShiftCampaign.TierFromReputation(economy.Reputation.Value));
            // Stars are drawn as asterisks padded with dots to five places; 3 stars gives three
            // asterisks and two dots, followed by the tier label derived from reputation.
            _ratingText.text = new string('*', stars) + new string('.', 5 - stars) + "   " + title;
        }

        private void TickShift()
        {
            var shift = ShiftManager.Instance;
            if (shift == null || !shift.IsSpawned) return;

            // The queue count is only read on the server; clients get -1, which selects the
            // shorter format without the queue part.
            int queueing = GuestSpawner.Instance != null && Unity.Netcode.NetworkManager.Singleton != null
                && Unity.Netcode.NetworkManager.Singleton.IsServer
                ? GuestSpawner.Instance.ServerCountQueueing()
                : -1;

            string phaseName = DescribePhase(shift.Phase.Value);
            string fullDayLabel = ShiftCampaign.DescribeDay(shift.CurrentDay.Value);
            // Keep only the part of a combined "weekday — theme" label before the dash.
            string dayPart = fullDayLabel.Contains("—")
                ? fullDayLabel.Substring(0, fullDayLabel.IndexOf('—')).Trim()
                : fullDayLabel;

            _shiftText.text = queueing >= 0
                ? string.Format("SHIFT {0} - {1}  ·  {2}  |  queue {3}", shift.ShiftNumber.Value, phaseName, dayPart, queueing)
                : string.Format("SHIFT {0} - {1}  ·  {2}", shift.ShiftNumber.Value, phaseName, dayPart);

            float seconds = shift.PhaseSecondsRemaining;
            // Minutes and seconds are both floored from the remaining time, so 125.7 seconds shows
            // as 2:05.
            string timerLine = string.Format("{0:0}:{1:00}", Mathf.FloorToInt(seconds / 60f), Mathf.FloorToInt(seconds % 60f));

            // Show the daily objective progress on the timer line when there is one.
            string objectiveLabel = string.Empty;
            var objective = shift.PrimaryObjective.Value;
            if (objective.Type != ShiftObjectiveType.None)
            {
                // The target is clamped to at least 1, so an objective with a zero target never
                // displays progress over zero.
                objectiveLabel = objective.Completed
                    ? "OBJ OK"
                    : string.Format("OBJ {0}/{1}", objective.Progress, Mathf.Max(1, objective.Target));
            }

            _timerText.text = string.IsNullOrEmpty(objectiveLabel) ? timerLine : (timerLine + "   " + objectiveLabel);

            var balance = Config.GameContent.BalanceOrNull;
            // Without balance data the duration falls back to 1 so the division still runs; in a
            // 90-second phase with 45 seconds left the bar is half full, and it shrinks as the
            // phase runs down.
            float phaseDuration = balance != null ? balance.GetPhaseDuration(shift.Phase.Value, shift.ShiftNumber.Value) : 1f;
            UIFactory.SetBarFill(_phaseBarFill, phaseDuration > 0f ? seconds / phaseDuration : 0f);
            // The Peak phase colours the bar warm; every other phase uses the normal accent.
            _phaseBarFill.color = shift.Phase.Value == ShiftPhase.Peak ? UIStyle.AccentWarm : UIStyle.Accent;
        }

        private static string DescribePhase(ShiftPhase phase)
        {
            switch (phase)
            {
                case ShiftPhase.PreShift: return "PREPARATION";
                case ShiftPhase.Open:     return "OPEN";
                case ShiftPhase.Peak:     return "PEAK";
                case ShiftPhase.Closing:  return "CLOSING";
                // Phases without a dedicated label fall back to their upper-cased enum name.
                default:                  return phase.ToString().ToUpperInvariant();
            }
        }

        private void TickRooms()
        {
            var rooms = RoomRegistry.Instance;
            if (rooms == null || !rooms.IsSpawned) return;

            _roomsText.text = string.Format("Ready {0}   Occupied {1}\n", rooms.CountRooms(RoomState.Available), rooms.CountRooms(RoomState.Occupied))
                            + string.Format("Dirty {0}   Open rooms {1}", rooms.CountRooms(RoomState.Dirty), rooms.CountUnlocked());
        }

        private void TickRequests()
        {
            var requests = RequestManager.Instance;
            var content = Config.GameContent.Instance;
            // Request timing is measured against the network server time, or zero when no
            // NetworkManager exists.
            double now = Unity.Netcode.NetworkManager.Singleton != null ? Unity.Netcode.NetworkManager.Singleton.ServerTime.Time : 0d;

            // shown counts filled cards separately from i, because requests whose type has no
            // definition are skipped and must not leave a gap in the card stack.
            int shown = 0;
            if (requests != null && requests.IsSpawned && content != null)
            {
                for (int i = 0; i < requests.ActiveCount && shown < _cards.Count; i++)
                {
                    var request = requests.Active[i];
                    var definition = content.GetRequest(request.Type);
                    if (definition == null) continue;

                    var card = _cards[shown];
                    float fraction = request.RemainingFraction(now);
                    float seconds = request.SecondsRemaining(now);
                    // A request turns urgent once its remaining fraction reaches the definition's
                    // threshold; with a threshold of 0.25 and 0.2 left, the title turns
                    // negative-coloured and the seconds are rounded up, so 12.3 seconds reads as
                    // 13s.
                    bool urgent = fraction <= definition.UrgentFraction;

                    card.Root.gameObject.SetActive(true);
                    // Room indices are zero-based in the data and shown one-based.
                    card.Title.text = string.Format("ROOM {0}   {1}", request.RoomIndex + 1, definition.ShortLabel);
                    card.Title.color = urgent ? UIStyle.Negative : UIStyle.TextPrimary;
                    card.Detail.text = urgent
                        ? string.Format("URGENT - {0}s left", Mathf.CeilToInt(seconds))
                        : string.Format("{0:0}:{1:00} left", Mathf.FloorToInt(seconds / 60f), Mathf.FloorToInt(seconds % 60f));
                    // The bar colour comes from the urgency of the remaining fraction, and the
                    // fill shows how much time is left.
                    card.BarFill.color = UIStyle.Urgency(fraction);
                    UIFactory.SetBarFill(card.BarFill, fraction);

                    shown++;
                }
            }

            // Hide any unused cards.
            for (int i = shown; i < _cards.Count; i++)
            {
                // Checking activeSelf first avoids calling SetActive on already hidden cards at
                // every refresh.
                if (_cards[i].Root.gameObject.activeSelf) _cards[i].Root.gameObject.SetActive(false);
            }
        }

        private void TickPrompt()
        {
            var player = PlayerInteractor.Local;
            // With no local player, no target or an unavailable interaction, the label is cleared
            // once and the cached source reset, so the next valid prompt is always rewritten.
            if (player == null || player.Current == null || !player.CurrentInfo.Available)
            {
                if (_lastPromptSource != null) { _lastPromptSource = null; _promptText.text = string.Empty; }
                _promptBar.gameObject.SetActive(false);
                return;
            }

            var info = player.CurrentInfo;
            // Any mode other than Press is treated as a hold interaction.
            bool hold = info.Mode != InteractionMode.Press;

            if (info.Prompt != _lastPromptSource || hold != _lastPromptWasHold)
            {
                _lastPromptSource = info.Prompt;
                _lastPromptWasHold = hold;
                _promptText.text = hold ? "HOLD [E]  " + info.Prompt : "[E]  " + info.Prompt;
            }

            float progress = player.Progress01;
            // The small threshold keeps the bar hidden until the hold has actually started.
            bool showBar = hold && progress > 0.001f;
            _promptBar.gameObject.SetActive(showBar);
            if (showBar) UIFactory.SetBarFill(_promptBarFill, progress);
        }

        private void TickInventory()
        {
            var player = PlayerInteractor.Local;
            // Clearing the text when there is no local player or inventory keeps old item names
            // from staying on screen.
            if (player == null || player.Inventory == null) { _inventoryText.text = string.Empty; return; }

            string slotA = ItemVisuals.GetDisplayName(player.Inventory.GetSlot(0));
            string slotB = ItemVisuals.GetDisplayName(player.Inventory.GetSlot(1));
            // The carried-object suffix appears only when the carried type is something other than
            // None.
            string carried = player.CarriedType != CarryableType.None
                ? "   |   carrying " + ItemVisuals.GetDisplayName(player.CarriedType).ToLowerInvariant() + " (G to drop)"
                : string.Empty;
            // Inventory slots 0 and 1 are labelled with keys 1 and 2.
            _inventoryText.text = "[1] " + slotA + "    [2] " + slotB + carried;
        }

        // ---------------------------------------------------------------- banner / toasts

        /// <summary>Shows a timed centre banner (chaos events, phase changes).</summary>
        public void ShowBanner(string title, string body, Color color, float seconds = 3.5f)
        {
            // Ignores calls made before OnBuild has created the banner.
            if (_bannerPanel == null) return;
            _bannerTitle.text = title;
            _bannerTitle.color = color;
            _bannerBody.text = body;
            // A new banner replaces any current one and restarts its countdown.
            _bannerRemaining = seconds;
            _bannerPanel.gameObject.SetActive(true);
        }

        private void TickBanner()
        {
            // Nothing happens while no banner is counting down; the panel hides on the frame the
            // countdown crosses zero.
            if (_bannerRemaining <= 0f) return;
            _bannerRemaining -= Time.deltaTime;
            if (_bannerRemaining <= 0f) _bannerPanel.gameObject.SetActive(false);
        }

        /// <summary>Pushes a fading toast line onto the rolling toast column (newest on top).</summary>
        public void ShowToast(string message, Color color)
        {
            // Shift existing toasts down the stack.
            for (int i = _toasts.Count - 1; i > 0; i--)
            {
                // Copying from the end backwards moves each entry up one index before it can be
                // overwritten, and the entry at the last index is dropped; each moved label's
                // visibility follows its copied remaining time, so expired toasts stay hidden.
                _toasts[i].Label.text = _toasts[i - 1].Label.text;
                _toasts[i].Label.color = _toasts[i - 1].Label.color;
                _toasts[i].Remaining = _toasts[i - 1].Remaining;
                _toasts[i].Label.gameObject.SetActive(_toasts[i].Remaining > 0f);
            }

            var top = _toasts[0];
            top.Label.text = message;
            top.Label.color = color;
            // A new toast lives 2.6 seconds: fully opaque for 1.6 seconds, then fading over the
            // last second in TickToasts.
            top.Remaining = 2.6f;
            top.Label.gameObject.SetActive(true);
        }

        private void TickToasts()
        {
            for (int i = 0; i < _toasts.Count; i++)
            {
                var toast = _toasts[i];
                if (toast.Remaining <= 0f) continue;

                toast.Remaining -= Time.deltaTime;
                // Fade out over the last second by scaling alpha.
                Color color = toast.Label.color;
                // Alpha equals the remaining seconds clamped to 0..1, so it stays at 1 until the
                // last second; with 0.4 seconds left the alpha is 0.4.
                color.a = Mathf.Clamp01(toast.Remaining);
                toast.Label.color = color;

                if (toast.Remaining <= 0f) toast.Label.gameObject.SetActive(false);
            }
        }

        /// <summary>Sets (or clears) the tutorial guidance line at the bottom of the screen.</summary>
        public void SetTutorialHint(string hint)
        {
            // A null hint clears the line; calls made before OnBuild are ignored.
            if (_tutorialText != null) _tutorialText.text = hint ?? string.Empty;
        }

        // ---------------------------------------------------------------- event feeds

        private void OnMoneyChanged(int amount, string reason)
        {
            bool positive = amount >= 0;
            // Zero counts as positive; negative amounts already carry their minus sign from the
            // integer, so only the plus is added, giving +$25 or $-40.
            ShowToast((positive ? "+" : "") + "$" + amount + "   " + reason, positive ? UIStyle.Positive : UIStyle.Negative);
            Audio.AudioManager.Play(positive ? SoundId.Money : SoundId.Fail, positive ? 0.5f : 0.4f);
        }

        private void OnRequestEvent(RequestEventKind kind, int roomIndex, RequestType type)
        {
            var content = Config.GameContent.Instance;
            var definition = content != null ? content.GetRequest(type) : null;
            // Without a content definition, the label falls back to the upper-cased enum name.
            string label = definition != null ? definition.ShortLabel : type.ToString().ToUpperInvariant();

            // Event kinds other than these three produce no toast and no sound.
            switch (kind)
            {
                case RequestEventKind.Created:
                    ShowToast("Room " + (roomIndex + 1) + " needs: " + label, UIStyle.AccentWarm);
                    Audio.AudioManager.Play(SoundId.RequestNew, 0.45f);
                    break;
                case RequestEventKind.Completed:
                    ShowToast("Room " + (roomIndex + 1) + " sorted: " + label, UIStyle.Positive);
                    Audio.AudioManager.Play(SoundId.GuestHappy, 0.4f);
                    break;
                case RequestEventKind.Failed:
                    ShowToast("Room " + (roomIndex + 1) + " gave up on: " + label, UIStyle.Negative);
                    Audio.AudioManager.Play(SoundId.GuestAngry, 0.5f);
                    break;
            }
        }

        private void OnChaosEvent(ChaosEventType type)
        {
            var content = Config.GameContent.Instance;
            var definition = content != null ? content.GetEvent(type) : null;
            // Chaos banners stay 4.5 seconds, longer than the 3.5-second default; without a
            // definition they fall back to the enum name, an empty body and the negative colour.
            ShowBanner(
                definition != null ? definition.DisplayName.ToUpperInvariant() : type.ToString().ToUpperInvariant(),
                definition != null ? definition.BannerText : string.Empty,
                definition != null ? definition.BannerColor : UIStyle.Negative,
                4.5f);
        }
    }
}

/*
 * Builds the post-shift report screen and fills it again on every Tick from ShiftManager,
 * HotelEconomy and PlayerRegistry. OnBuild creates a fixed layout: a title, a rating line, a panel
 * with two text columns, a continue button and a footer. Tick reads the shift number, last shift
 * stats, objectives, money and reputation through their .Value properties and rewrites every text,
 * so the screen follows those values while it is visible. Ownership decides whether continue is
 * clickable and what the button and footer say. Clicking it only sends a request to ShiftManager.
 */
using HotelTogether.Core;
using HotelTogether.Hotel;
using HotelTogether.Networking;
using HotelTogether.Shift;
using UnityEngine;
using UnityEngine.UI;

namespace HotelTogether.UI
{
    /// <summary>
    /// The post-shift report. Two columns of hard numbers, the objective checklist and the hotel rating.
    /// Only the session owner can continue; everyone else waits for them.
    /// </summary>
    public class ResultsScreen : UIScreen
    {
        /// <summary>
        /// Created in OnBuild and rewritten by Tick. Tick dereferences them without null checks, so
        /// OnBuild must have run first.
        /// </summary>
        private Text _titleText;
        private Text _leftColumn;
        private Text _rightColumn;
        private Text _footerText;
        private Text _ratingText;
        private Button _continueButton;
        private Text _continueLabel;

        protected override void OnBuild()
        {
            RectTransform background = UIFactory.CreatePanel(Root, "Background", UIStyle.Background);
            UIFactory.Stretch(background);

            _titleText = UIFactory.CreateText(background, "Title", "SHIFT COMPLETE", 64, TextAnchor.MiddleCenter, UIStyle.TextPrimary);
            UIFactory.Place(_titleText.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -110f), new Vector2(1200f, 80f));

            // Starts empty and stays empty on any Tick where HotelEconomy is missing.
            _ratingText = UIFactory.CreateText(background, "Rating", string.Empty, 34, TextAnchor.MiddleCenter, UIStyle.AccentWarm);
            UIFactory.Place(_ratingText.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -178f), new Vector2(1200f, 46f));

            RectTransform panel = UIFactory.CreatePanel(background, "Panel", UIStyle.Panel);
            UIFactory.Place(panel, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 10f), new Vector2(980f, 440f));

            // The left column holds money lines and the right column holds counts plus the
            // objective checklist. Both are 440 wide and start 40 and 500 units from the panel's
            // left edge.
            _leftColumn = UIFactory.CreateText(panel, "Left", string.Empty, 24, TextAnchor.UpperLeft, UIStyle.TextPrimary);
            UIFactory.Place(_leftColumn.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(40f, -36f), new Vector2(440f, 360f));
            _rightColumn = UIFactory.CreateText(panel, "Right", string.Empty, 22, TextAnchor.UpperLeft, UIStyle.TextPrimary);
            UIFactory.Place(_rightColumn.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(500f, -36f), new Vector2(440f, 360f));

            _continueButton = UIFactory.CreateButton(background, "Continue", "CONTINUE", UIStyle.ButtonPrimary, OnContinue, 28);
            UIFactory.Place(_continueButton.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 130f), new Vector2(420f, 62f));
            _continueLabel = _continueButton.GetComponentInChildren<Text>();

            _footerText = UIFactory.CreateText(background, "Footer", string.Empty, 24, TextAnchor.MiddleCenter, UIStyle.TextMuted);
            UIFactory.Place(_footerText.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 84f), new Vector2(1200f, 34f));
        }

        public override void Tick()
        {
            ShiftManager shift = ShiftManager.Instance;
            HotelEconomy economy = HotelEconomy.Instance;
            PlayerRegistry registry = PlayerRegistry.Instance;
            // With no spawned ShiftManager the whole refresh is skipped, so every text keeps its
            // previous content, or its build-time placeholder on the first Tick.
            if (shift == null || !shift.IsSpawned) return;
            ShiftStats stats = shift.LastShiftStats.Value;

            _titleText.text = string.Format("SHIFT {0} COMPLETE", shift.ShiftNumber.Value);

            // An objective of type None becomes an empty string, but the "\n" after primary is
            // still appended, which leaves a blank line. Otherwise the line is prefixed "[OK] " or
            // "[--] " according to Completed.
            string primary = shift.PrimaryObjective.Value.Type == ShiftObjectiveType.None
                ? string.Empty
                : (shift.PrimaryObjective.Value.Completed ? "[OK] " : "[--] ") + shift.PrimaryObjective.Value.Describe();
            string secondary = shift.SecondaryObjective.Value.Type == ShiftObjectiveType.None
                ? string.Empty
                : (shift.SecondaryObjective.Value.Completed ? "[OK] " : "[--] ") + shift.SecondaryObjective.Value.Describe();

            // Costs and penalties are printed after a literal "-$", so the stored amount reads as
            // a deduction. Net is printed as stored, so a NetIncome of -40 shows as "$-40".
            _leftColumn.text =
                string.Format("Revenue            ${0}\n", stats.Revenue) +
                string.Format("Tips               ${0}\n", stats.Tips) +
                string.Format("Objectives         ${0}\n", stats.ObjectiveBonus) +
                string.Format("Operating costs    -${0}\n", stats.OperatingCosts) +
                string.Format("Penalties          -${0}\n", stats.Penalties) +
                string.Format("Net                ${0}", stats.NetIncome);

            _rightColumn.text =
                string.Format("Guests served      {0}\n", stats.GuestsServed) +
                string.Format("Guests lost        {0}\n", stats.GuestsLost) +
                string.Format("VIPs hosted        {0}\n", stats.VipsServed) +
                string.Format("Requests / clean   {0} / {1}\n", stats.RequestsCompleted, stats.RoomsCleaned) +
                string.Format("Avg satisfaction   {0}%\n", Mathf.RoundToInt(stats.AverageSatisfaction)) +
                string.Format("Cash on hand       ${0}\n", economy != null ? economy.Money.Value : 0) +
                primary + "\n" +
                secondary;

            if (economy != null)
            {
                // Stars must stay within 0..5, because new string with a negative count throws.
                // For example, 3 stars gives "***..".
                int stars = economy.Stars;
                string tier = ShiftCampaign.TierLabel(ShiftCampaign.TierFromReputation(economy.Reputation.Value));
                // For example, 3 stars, a tier label T and reputation 64.4 give "***..   T
                // (64/100)".
                _ratingText.text = string.Format("{0}{1}   {2}  ({3}/100)", new string('*', stars), new string('.', 5 - stars), tier, Mathf.RoundToInt(economy.Reputation.Value));
            }

            // Same rule as the pause screen: without a registry the local player is treated as not
            // the owner.
            bool owner = registry != null && registry.IsLocalPlayerSessionOwner;
            _continueButton.interactable = owner;
            _continueLabel.text = owner ? "SPEND THE MONEY" : "WAITING FOR OWNER";
            // The owner sees the last bills from LastOperatingCosts, and everyone else sees a
            // waiting message.
            _footerText.text = owner ? string.Format("Bills paid: ${0}. Progress saved.", shift.LastOperatingCosts.Value) : "The session owner is looking at the upgrades.";
        }

        /// <summary>
        /// This only asks ShiftManager to move on. The screen does not switch or hide itself here.
        /// </summary>
        private void OnContinue()
        {
            ShiftManager.Instance?.RequestContinueToUpgrades();
        }
    }
}

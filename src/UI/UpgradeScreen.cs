/*
 * Builds a fixed pool of upgrade cards once, then refreshes them each Tick from the upgrade
 * definitions in GameContent, marking each as owned, locked, affordable or too expensive using
 * UpgradeManager and the economy's money. Buttons only forward requests. Buying sends an upgrade's
 * bit index to UpgradeManager, and starting the next shift or returning to the staff room goes to
 * ShiftManager. The start button is enabled only for the session owner. Because cards are pooled,
 * Tick decides which ones show and which definition each holds.
 */
using System.Collections.Generic;
using HotelTogether.Config;
using HotelTogether.Hotel;
using HotelTogether.Networking;
using HotelTogether.Progression;
using HotelTogether.Shift;
using UnityEngine;
using UnityEngine.UI;

namespace HotelTogether.UI
{
    /// <summary>Post-shift upgrade screen: the whole hotel spends its shared money on long-term
    /// improvements. Any client may request a purchase through <see cref="UpgradeManager"/>.
    /// Only the session owner may start the next shift.</summary>
    public class UpgradeScreen : UIScreen
    {
        private const int Columns = 3;
        /// <summary>
        /// 18 cards over 3 columns give six rows; definitions past the 18th non-null one get no
        /// card.
        /// </summary>
        private const int MaxCards = 18;

        private class Card
        {
            public RectTransform Root;
            public Text Title;
            public Text Description;
            public Text Cost;
            public Button Buy;
            public Text BuyLabel;
            /// <summary>
            /// Set by Tick to the definition currently shown, so OnBuy acts on whatever the card
            /// displayed at click time.
            /// </summary>
            public UpgradeDefinition Definition;
        }

        private readonly List<Card> _cards = new List<Card>();
        private Text _moneyText;
        private Text _footerText;
        private Button _startButton;
        private Text _startLabel;

        protected override void OnBuild()
        {
            RectTransform root = UIFactory.CreatePanel(Root, "Background", UIStyle.Background);
            UIFactory.Stretch(root, 0f);

            Text title = UIFactory.CreateText(root, "Title", "HOTEL UPGRADES", 64, TextAnchor.MiddleCenter, UIStyle.TextPrimary);
            UIFactory.Place(title.rectTransform, anchor: new Vector2(0.5f, 1f), pivot: new Vector2(0.5f, 1f), anchoredPosition: new Vector2(0f, -70f), size: new Vector2(1200f, 70f));

            _moneyText = UIFactory.CreateText(root, "Money", string.Empty, 34, TextAnchor.MiddleCenter, UIStyle.Positive);
            UIFactory.Place(_moneyText.rectTransform, anchor: new Vector2(0.5f, 1f), pivot: new Vector2(0.5f, 1f), anchoredPosition: new Vector2(0f, -132f), size: new Vector2(1200f, 44f));

            for (int i = 0; i < MaxCards; i++)
            {
                int column = i % Columns;
                int row = i / Columns;

                RectTransform cardRoot = UIFactory.CreatePanel(root, "Upgrade" + i, UIStyle.Panel);
                // Columns sit at x = -460, 0 and 460 around the centre and rows step down 180
                // units from -215, so the sixth row starts at -1115.
                UIFactory.Place(cardRoot, anchor: new Vector2(0.5f, 1f), pivot: new Vector2(0.5f, 1f), anchoredPosition: new Vector2((column - 1) * 460f, -215f - row * 180f), size: new Vector2(440f, 166f));

                Text cardTitle = UIFactory.CreateText(cardRoot, "Title", string.Empty, 26, TextAnchor.UpperLeft, UIStyle.TextPrimary);
                UIFactory.Place(cardTitle.rectTransform, anchor: new Vector2(0f, 1f), pivot: new Vector2(0f, 1f), anchoredPosition: new Vector2(20f, -14f), size: new Vector2(400f, 30f));

                // Wrapped (not truncated) — upgrade effects must be fully readable.
                Text description = UIFactory.CreateWrappedText(cardRoot, "Description", string.Empty, 20, TextAnchor.UpperLeft, UIStyle.TextMuted);
                UIFactory.Place(description.rectTransform, anchor: new Vector2(0f, 1f), pivot: new Vector2(0f, 1f), anchoredPosition: new Vector2(20f, -48f), size: new Vector2(400f, 56f));

                Text cost = UIFactory.CreateText(cardRoot, "Cost", string.Empty, 24, TextAnchor.MiddleLeft, UIStyle.AccentWarm);
                UIFactory.Place(cost.rectTransform, anchor: new Vector2(0f, 0f), pivot: new Vector2(0f, 0f), anchoredPosition: new Vector2(20f, 22f), size: new Vector2(180f, 36f));

                // A per-iteration copy is needed; the lambda would otherwise capture the shared
                // loop variable and every card would call OnBuy(18).
                int captured = i;
                Button buy = UIFactory.CreateButton(cardRoot, "Buy", "BUY", UIStyle.ButtonPrimary, () => OnBuy(captured), 22);
                UIFactory.Place(buy.transform, anchor: new Vector2(1f, 0f), pivot: new Vector2(1f, 0f), anchoredPosition: new Vector2(-20f, 18f), size: new Vector2(180f, 44f));

                // Cards start hidden, and Tick shows only as many as there are definitions.
                cardRoot.gameObject.SetActive(false);
                // Passing true to GetComponentInChildren finds the button label even though the
                // card was just deactivated.
                _cards.Add(new Card
                {
                    Root = cardRoot,
                    Title = cardTitle,
                    Description = description,
                    Cost = cost,
                    Buy = buy,
                    BuyLabel = buy.GetComponentInChildren<Text>(true),
                });
            }

            _startButton = UIFactory.CreateButton(root, "Start", "START NEXT SHIFT", UIStyle.ButtonPrimary, OnStartNext, 28);
            UIFactory.Place(_startButton.transform, anchor: new Vector2(0.5f, 0f), pivot: new Vector2(0.5f, 0f), anchoredPosition: new Vector2(0f, 96f), size: new Vector2(460f, 62f));
            _startLabel = _startButton.GetComponentInChildren<Text>();

            Button lobbyButton = UIFactory.CreateButton(root, "Lobby", "BACK TO STAFF ROOM", UIStyle.ButtonIdle, OnReturnToLobby, 22);
            UIFactory.Place(lobbyButton.transform, anchor: new Vector2(0.5f, 0f), pivot: new Vector2(0.5f, 0f), anchoredPosition: new Vector2(0f, 40f), size: new Vector2(460f, 44f));

            _footerText = UIFactory.CreateText(root, "Footer", string.Empty, 20, TextAnchor.MiddleCenter, UIStyle.TextMuted);
            UIFactory.Place(_footerText.rectTransform, anchor: new Vector2(0.5f, 0f), pivot: new Vector2(0.5f, 0f), anchoredPosition: new Vector2(0f, 12f), size: new Vector2(1400f, 30f));
        }

        public override void Tick()
        {
            GameContent content = GameContent.Instance;
            UpgradeManager upgrades = UpgradeManager.Instance;
            HotelEconomy economy = HotelEconomy.Instance;
            ShiftManager shift = ShiftManager.Instance;
            int money = economy != null ? economy.Money.Value : 0;
            // Without a ShiftManager the shift number defaults to 1, so the header shows next
            // shift 2.
            int shiftNumber = shift != null ? shift.ShiftNumber.Value : 1;

            string tier = economy != null ? ShiftCampaign.TierLabel(ShiftCampaign.TierFromReputation(economy.Reputation.Value)) : string.Empty;
            _moneyText.text = $"${money} available   |   next shift: {shiftNumber + 1}   |   {tier}";

            int visible = 0;
            if (content != null && upgrades != null)
            {
                // Null entries are skipped without using up a card, so visible cards stay packed
                // from the first slot: definitions [A, null, B] fill cards 0 and 1.
                for (int i = 0; i < content.Upgrades.Length && visible < _cards.Count; i++)
                {
                    UpgradeDefinition def = content.Upgrades[i];
                    if (def == null)
                    {
                        continue;
                    }

                    Card card = _cards[visible];
                    card.Definition = def;
                    card.Root.gameObject.SetActive(true);
                    card.Title.text = def.DisplayName;
                    card.Description.text = def.Description;

                    bool owned = upgrades.IsPurchased(def);
                    bool available = upgrades.IsAvailable(def, shiftNumber);
                    bool affordable = money >= def.Cost;
                    card.Cost.text = owned ? "OWNED" : $"${def.Cost}";
                    card.Cost.color = owned ? UIStyle.Positive : (affordable ? UIStyle.AccentWarm : UIStyle.Negative);
                    // Buying needs all three conditions: not owned, unlocked for this shift
                    // number, and affordable. An unlocked but too-expensive upgrade shows BUY next
                    // to a red price with a disabled button.
                    card.Buy.interactable = !owned && available && affordable;
                    // A locked upgrade still shows its price, coloured by affordability, while the
                    // button reads LOCKED.
                    card.BuyLabel.text = owned ? "OWNED" : (available ? "BUY" : "LOCKED");

                    visible++;
                }
            }

            // Hides cards left over from a longer earlier list; the activeSelf check avoids
            // calling SetActive on already hidden cards every Tick.
            for (int i = visible; i < _cards.Count; i++)
            {
                if (_cards[i].Root.gameObject.activeSelf)
                {
                    _cards[i].Root.gameObject.SetActive(false);
                }
            }

            // Only the session owner (host) may start the next shift.
            PlayerRegistry registry = PlayerRegistry.Instance;
            // With no PlayerRegistry the local player counts as not the owner, so the start button
            // stays disabled.
            bool isHost = registry != null && registry.IsLocalPlayerSessionOwner;
            _startButton.interactable = isHost;
            _startLabel.text = isHost ? "START NEXT SHIFT" : "WAITING FOR OWNER";
            _footerText.text = "Upgrades are shared by the whole hotel and are saved with your progress.";
        }

        private void OnBuy(int cardIndex)
        {
            // Rejects indexes outside the card pool before reading a card.
            if (cardIndex < 0 || cardIndex >= _cards.Count)
            {
                return;
            }

            UpgradeDefinition def = _cards[cardIndex].Definition;
            if (def != null)
            {
                // No result is awaited here; the card changes on a later Tick once UpgradeManager
                // and the money reflect the purchase.
                UpgradeManager.Instance?.RequestPurchase(def.BitIndex);
            }
        }

        private void OnStartNext()
        {
            // The button is wired on every client, but Tick leaves it interactable only for the
            // session owner.
            ShiftManager.Instance?.RequestStartNextShift();
        }

        private void OnReturnToLobby()
        {
            ShiftManager.Instance?.RequestReturnToLobby();
        }
    }
}

/*
 * Shows one tutorial hint at a time on the HUD while a shift is running, moving through check-in,
 * supplies, cleaning and request steps by polling room, player and economy state. Completion is
 * stored in PlayerPrefs so the tutorial stays off in later sessions. Start decides whether it runs
 * and Update polls about every 0.3 seconds. Complete turns it off and ResetTutorial turns it back
 * on.
 */
using HotelTogether.Core;
using HotelTogether.Hotel;
using HotelTogether.Player;
using HotelTogether.Shift;
using HotelTogether.UI;
using UnityEngine;

namespace HotelTogether.Tutorial
{
    /// <summary>Guides new players with plain hints: check a guest in, take supplies, clean a
    /// room, handle a request. Each step advances on a simple observable condition; the tutorial
    /// runs until completed and disappears afterwards (or if disabled in settings).</summary>
    public class TutorialManager : MonoBehaviour
    {
        private enum Step { CheckIn, TakeSupplies, CleanRoom, HandleRequest, Done }

        private const string CompletedKey = "ht_tutorial_done";

        private Step _step;
        private bool _active;
        private float _refreshTimer;

        private void Start()
        {
            _step = Step.CheckIn;
            // The tutorial runs only when the setting is on and the completion key is missing or
            // 0.
            _active = GameSettings.TutorialEnabled && PlayerPrefs.GetInt(CompletedKey, 0) == 0;
        }

        private void Update()
        {
            // The timer starts at zero, so the first frame already runs a check; after that,
            // checks come about every 0.3 seconds.
            _refreshTimer -= Time.deltaTime;
            if (_refreshTimer > 0f)
            {
                return;
            }

            _refreshTimer = 0.3f;
            HudScreen hud = UIRoot.Instance != null ? UIRoot.Instance.Hud : null;
            if (hud == null)
            {
                return;
            }

            // The setting is read on every check, so turning it off mid-shift hides the hint but
            // keeps _active and the current step; turning it back on resumes from there.
            if (!_active || !GameSettings.TutorialEnabled)
            {
                hud.SetTutorialHint(string.Empty);
                return;
            }

            ShiftManager shift = ShiftManager.Instance;
            if (shift == null || !shift.IsShiftRunning)
            {
                hud.SetTutorialHint(string.Empty);
                return;
            }

            // Advance moves at most one step per check, so conditions already met are passed on
            // successive checks, not all at once.
            Advance();
            hud.SetTutorialHint(DescribeStep());
        }

        private void Advance()
        {
            RoomRegistry rooms = RoomRegistry.Instance;
            HotelEconomy economy = HotelEconomy.Instance;
            PlayerInteractor local = PlayerInteractor.Local;
            switch (_step)
            {
                case Step.CheckIn:
                    if (rooms != null && rooms.CountRooms(RoomState.Occupied) > 0)
                    {
                        _step = Step.TakeSupplies;
                    }
                    break;
                case Step.TakeSupplies:
                    // Either tool satisfies this step, even though the hint mentions both.
                    if (local != null && (local.HasItem(ItemType.CleaningSpray) || local.HasItem(ItemType.RepairTool)))
                    {
                        _step = Step.CleanRoom;
                    }
                    break;
                case Step.CleanRoom:
                    // The cleaning and request steps read shift-wide stats, so work done by any
                    // player, or done before the step was reached, counts.
                    if (economy != null && economy.Stats.Value.RoomsCleaned > 0)
                    {
                        _step = Step.HandleRequest;
                    }
                    break;
                case Step.HandleRequest:
                    if (economy != null && economy.Stats.Value.RequestsCompleted > 0)
                    {
                        Complete();
                    }
                    break;
            }
        }

        private string DescribeStep()
        {
            switch (_step)
            {
                case Step.CheckIn: return "Guests queue at reception - look at the desk and press E to check one in.";
                case Step.TakeSupplies: return "Grab a cleaning spray and the repair tool from the service area behind reception.";
                case Step.CleanRoom: return "Dirty rooms cannot take guests: stand at the room's service point and hold E to clean.";
                case Step.HandleRequest: return "Watch the request cards on the right - fetch what the room asks for and press E there.";
                default: return string.Empty;
            }
        }

        private void Complete()
        {
            _step = Step.Done;
            _active = false;
            // Save writes the key immediately instead of leaving it to be written later.
            PlayerPrefs.SetInt(CompletedKey, 1);
            PlayerPrefs.Save();
            if (UIRoot.Instance != null && UIRoot.Instance.Hud != null)
            {
                UIRoot.Instance.Hud.ShowBanner("YOU HAVE THE HANG OF IT", "Now keep every guest happy at once. Good luck.", UIStyle.Positive, 5f);
            }
        }

        /// <summary>Lets the player bring the tutorial back.</summary>
        public void ResetTutorial()
        {
            // Clearing the key and resetting the step restarts from check-in, but the tutorial
            // only becomes active again if its setting is on.
            PlayerPrefs.DeleteKey(CompletedKey);
            _step = Step.CheckIn;
            _active = GameSettings.TutorialEnabled;
        }
    }
}

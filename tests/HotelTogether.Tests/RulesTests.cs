/*
 * Checks the gameplay rules in two ways. Pure formulas on GameMath, ShiftCampaign and
 * BalanceConfig are checked with worked values. Server-side managers are checked inside a hosted
 * development game. The hosted tests call server-only methods directly, read replicated values,
 * and move time forward with "wait" commands through Game.Do. Saved writes a progress.json into a
 * fresh data folder before the Game is created, so a test can start from chosen money, reputation,
 * shift number or upgrades. Each hosted test returns early, and passes, when hosting fails.
 */
using System.IO;
using HotelTogether.Config;
using HotelTogether.Core;
using HotelTogether.Events;
using HotelTogether.Guests;
using HotelTogether.Hotel;
using HotelTogether.Player;
using HotelTogether.Progression;
using HotelTogether.Requests;
using HotelTogether.Rooms;
using HotelTogether.Shift;
using UnityEngine;
using Xunit;

namespace HotelTogether.Tests
{
    /// <summary>
    /// The gameplay rules under the shift: the formulas directly, the server-side rules in a hosted game (lobby
    /// phase, so no guests or chaos rolls interfere unless a test starts the shift).
    /// </summary>
    public class RulesTests
    {
        // ---------------------------------------------------------------- formulas

        [Theory]
        [InlineData(40, 50f, 0.5f, 50)]
        [InlineData(40, 150f, 0.5f, 60)]
        [InlineData(40, -20f, 0.5f, 40)]
        [InlineData(10, 50f, 0.5f, 12)]
        [InlineData(40, 100f, -3f, 0)]
        public void RoomPaymentScalesWithClampedSatisfactionAndRoundsHalfToEven(int basePayment, float satisfaction, float bonus, int expected)
        {
            // The rows fit base × (1 + bonus × satisfaction/100), with satisfaction clamped to
            // 0..100. For example, 40 at 50% with bonus 0.5 gives 50, and at 150 it is clamped to
            // 100 and gives 60. 10 × 1.25 = 12.5 rounds to even, giving 12. A negative result ends
            // at 0.
            Assert.Equal(expected, GameMath.ComputeRoomPayment(basePayment, satisfaction, bonus));
        }

        [Theory]
        [InlineData(59.9f, 60f, 10f, 2f, 0)]
        [InlineData(80f, 60f, 10f, 2f, 10)]
        [InlineData(120f, 60f, 12f, 1f, 12)]
        [InlineData(100f, 99.5f, 12f, 1f, 6)]
        [InlineData(100f, 60f, 12f, -1f, 0)]
        public void TipGrowsLinearlyAboveTheThreshold(float satisfaction, float threshold, float maxTip, float multiplier, int expected)
        {
            // Below the threshold no tip is paid. 80 against 60 is halfway to 100, so the tip is
            // 0.5 × 10 × 2 = 10. 120 is clamped to 100, giving the full 12. A negative multiplier
            // pays nothing.
            Assert.Equal(expected, GameMath.ComputeTip(satisfaction, threshold, maxTip, multiplier));
        }

        [Fact]
        public void SatisfactionGainsAreAmplifiedPenaltiesAreNotAndStarsFollowReputation()
        {
            // Gains are multiplied (50 + 10 × 1.5 = 65) and capped at 100. Losses are taken as
            // they are (50 − 10 = 40), and a result is never below 0. A negative multiplier adds
            // nothing.
            Assert.Equal(65f, GameMath.ApplySatisfactionDelta(50f, 10f, 1.5f));
            Assert.Equal(100f, GameMath.ApplySatisfactionDelta(95f, 10f, 1.5f));
            Assert.Equal(40f, GameMath.ApplySatisfactionDelta(50f, -10f, 1.5f));
            Assert.Equal(50f, GameMath.ApplySatisfactionDelta(50f, 10f, -1f));
            Assert.Equal(0f, GameMath.ApplySatisfactionDelta(5f, -10f, 1f));

            // The rows fit one star per 20 reputation above the first star, with at least one and
            // at most five: 19.99 gives 1, 20 gives 2, 100 gives 5.
            Assert.Equal(1, GameMath.ReputationToStars(-5f));
            Assert.Equal(1, GameMath.ReputationToStars(19.99f));
            Assert.Equal(2, GameMath.ReputationToStars(20f));
            Assert.Equal(5, GameMath.ReputationToStars(100f));
            Assert.Equal(ReputationTier.Comfort, ShiftCampaign.TierFromReputation(45f));
        }

        [Fact]
        public void UpgradeMaskUsesEveryBitUpTo31AndIgnoresOthers()
        {
            // Bit 31 is the sign bit, so owning it makes the mask negative. Bit 32 is outside the
            // int, so buying it leaves the mask unchanged and it is never owned or available.
            int mask = GameMath.PurchaseUpgrade(0, 31);
            Assert.True(mask < 0 && GameMath.IsUpgradePurchased(mask, 31));
            Assert.Equal(mask, GameMath.PurchaseUpgrade(mask, 32));
            Assert.False(GameMath.IsUpgradePurchased(1, 32));
            Assert.False(GameMath.IsUpgradeAvailable(0, 32, -1, 1, 1));
        }

        [Fact]
        public void ObjectivesFollowShiftAndStarsAndTrackTheShiftStats()
        {
            // Shift 1 at 45 reputation asks for 5 guests plus 2 VIPs. Shift 20 at 100 asks for 12
            // guests, and its no-walkouts goal starts completed. Shift 1 at 100 gets a money goal
            // of 285.
            ShiftCampaign.BuildObjectives(1, 45f, out ShiftObjective primary, out ShiftObjective secondary);
            Assert.Equal((ShiftObjectiveType.ServeGuests, 5), (primary.Type, primary.Target));
            Assert.Equal((ShiftObjectiveType.ServeVip, 2), (secondary.Type, secondary.Target));
            ShiftCampaign.BuildObjectives(20, 100f, out primary, out secondary);
            Assert.Equal(12, primary.Target);
            Assert.True(secondary.Type == ShiftObjectiveType.ZeroWalkouts && secondary.Completed);
            ShiftCampaign.BuildObjectives(1, 100f, out _, out ShiftObjective earn);
            Assert.Equal((ShiftObjectiveType.EarnMoney, 285), (earn.Type, earn.Target));

            // Revenue plus tips, 200 + 85 = 285, exactly meets the 285 target, so the target
            // counts as reached when equalled.
            ShiftCampaign.RefreshObjective(ref earn, new ShiftStats { Revenue = 200, Tips = 85 });
            Assert.True(earn.Completed);
            // A single lost guest fails the no-walkouts goal, and Describe then marks it as
            // failed.
            ShiftCampaign.RefreshObjective(ref secondary, new ShiftStats { GuestsLost = 1 });
            Assert.False(secondary.Completed);
            Assert.Equal("No walkouts (failed)", secondary.Describe());
        }

        [Fact]
        public void PhasesGrowPerShiftUpToTheCapAndOperatingCostsFollowTheHotel()
        {
            BalanceConfig balance = GameContent.BalanceOrNull;
            // Pre-shift stays 30 s at any shift. Open and Peak grow by 10 s a shift from 120 at
            // shift 1, giving Peak 140 at shift 3. Open at shift 9 would be 200, so 180 is the
            // cap.
            Assert.Equal(30f, balance.GetPhaseDuration(ShiftPhase.PreShift, 5));
            Assert.Equal(120f, balance.GetPhaseDuration(ShiftPhase.Open, 1));
            Assert.Equal(140f, balance.GetPhaseDuration(ShiftPhase.Peak, 3));
            Assert.Equal(180f, balance.GetPhaseDuration(ShiftPhase.Open, 9));

            Assert.Equal(34, ShiftCampaign.ComputeOperatingCosts(balance, 1, 6, 0));
            Assert.Equal(51, ShiftCampaign.ComputeOperatingCosts(balance, 3, 8, 5));
            // Without balance data, these arguments give a cost of 40 instead of the 51 the
            // balance gives.
            Assert.Equal(40, ShiftCampaign.ComputeOperatingCosts(null, 3, 8, 5));
        }

        // ---------------------------------------------------------------- server rules in a hosted game

        [Fact]
        public void EconomyNeverOverdrawsAndBooksEachKindOfMoney()
        {
            using var game = new Game();
            if (!game.HostDevelopmentGame()) return;
            HotelEconomy economy = HotelEconomy.Instance;

            // A penalty bigger than the money leaves the money at 0, and spending anything from 0
            // is refused.
            economy.ServerAddMoney(-300, "fine", MoneyKind.Penalty);
            Assert.Equal(0, economy.Money.Value);
            Assert.False(economy.ServerTrySpend(1, "overdraw"));
            economy.ServerAddMoney(40, "checkout");
            // The negatively signed revenue still lowers the money, 40 − 5 + 8 = 43, and spending
            // 40 leaves 3. A negative spend is refused without change.
            economy.ServerAddMoney(-5, "wrongly signed revenue");
            economy.ServerAddMoney(8, "tip", MoneyKind.Tip);
            Assert.False(economy.ServerTrySpend(-10, "negative spend"));
            Assert.True(economy.ServerTrySpend(40, "upgrade"));
            Assert.Equal(3, economy.Money.Value);

            economy.ServerRecordGuestServed(80f);
            economy.ServerRecordGuestLost();
            ShiftStats stats = economy.Stats.Value;
            // Revenue books only the 40, not the −5. Penalties book the full 300 even though the
            // money only fell to 0. Net income is 40 + 8 − 300 = −252.
            Assert.Equal((40, 8, 300, -252), (stats.Revenue, stats.Tips, stats.Penalties, stats.NetIncome));
            // A served guest at 80 and a lost guest average to 40, so the lost guest counts as 0.
            Assert.Equal(40f, stats.AverageSatisfaction);

            economy.ServerAddReputation(80f, "praise");
            // 80 added to the current reputation is capped at 100, which is five stars.
            Assert.Equal((100f, 5), (economy.Reputation.Value, economy.Stars));
        }

        [Fact]
        public void ShiftRunsItsPhasesInOrderThenBooksCostsAndObjectivesAndSaves()
        {
            // Shift 2 (rainy day, phases 30/130/130/60 s, costs 37) at 3 stars: serve 6 guests, and no walkouts (45).
            using var game = new Game(Saved("{\"Version\":1,\"Money\":100,\"Reputation\":45,\"ShiftNumber\":2}"));
            if (!game.HostDevelopmentGame()) return;
            ShiftManager shift = ShiftManager.Instance;
            // A room left dirty is reset for the new shift, which cleans no room.
            RoomRegistry.Instance.GetRoom(0).ServerAddMess(60f);
            game.Do("click START SHIFT");
            Assert.Equal((ShiftPhase.PreShift, DayModifier.RainyDay, 0), (shift.Phase.Value, shift.CurrentDay.Value, HotelEconomy.Instance.Stats.Value.RoomsCleaned));
            Assert.Equal(ShiftObjectiveType.ZeroWalkouts, shift.SecondaryObjective.Value.Type);

            foreach (var (phase, seconds) in new[] { (ShiftPhase.Open, 130f), (ShiftPhase.Peak, 130f), (ShiftPhase.Closing, 60f) })
            {
                // Each skip moves one phase ahead, and the short wait lets the change replicate.
                // The remaining time then equals the new phase's full length, and guests are
                // allowed in every phase but Closing.
                shift.ServerSkipPhase();
                game.Do("wait 0.05");
                Assert.Equal(phase, shift.Phase.Value);
                Assert.Equal(seconds, shift.PhaseSecondsRemaining, 0);
                Assert.Equal(phase != ShiftPhase.Closing, shift.GuestsAllowed);
            }

            // Skipping Closing books the shift: 100 − 37 costs + 45 objective bonus = 108.
            // Reputation is unchanged, and the save records one finished shift while the shift
            // number stays 2.
            shift.ServerSkipPhase();
            game.Do("wait 1");
            Assert.Equal(ShiftPhase.Results, shift.Phase.Value);
            ShiftStats stats = shift.LastShiftStats.Value;
            Assert.Equal((37, 45), (stats.OperatingCosts, stats.ObjectiveBonus));
            Assert.Equal(108, HotelEconomy.Instance.Money.Value);
            Assert.Equal(45f, HotelEconomy.Instance.Reputation.Value);
            SaveData saved = SaveSystem.Load();
            Assert.Equal((108, 2, 1), (saved.Money, saved.ShiftNumber, saved.TotalShiftsCompleted));

            // A skip from Results does not move on; the shift stays in Results.
            shift.ServerSkipPhase();
            game.Do("wait 1");
            Assert.Equal(ShiftPhase.Results, shift.Phase.Value);
        }

        [Fact]
        public void RoomsGoDirtyBelowTheThresholdAndCleanOnlyWithTheSpray()
        {
            using var game = new Game();
            if (!game.HostDevelopmentGame()) return;
            RoomRegistry rooms = RoomRegistry.Instance;
            HotelRoom room = rooms.GetRoom(0);
            PlayerInventory hands = PlayerInteractor.Local.Inventory;

            // Room 3 ends at 55 and stays Available, while room 0 ends at 54.5 (as the check after
            // the first clean attempt shows) and turns Dirty, so the limit lies between them.
            rooms.GetRoom(3).ServerAddMess(45f);
            Assert.Equal(RoomState.Available, rooms.GetRoom(3).State.Value);
            room.ServerAddMess(-45.5f);
            Assert.Equal(RoomState.Dirty, room.State.Value);

            // A backpacker (mess x1.3) leaves 35 x 1.3 = 45.5 cleanliness behind at checkout.
            Guest backpacker = GuestSpawner.Instance.ServerSpawnGuest(1);
            // Room 0 is dirty, so the first available room for the guest is room 1.
            HotelRoom assigned = rooms.ServerAssignAvailableRoom(backpacker);
            Assert.Same(rooms.GetRoom(1), assigned);
            // Mess while occupied keeps the room Occupied. At checkout the backpacker's 45.5 is
            // also taken off: 100 − 50 − 45.5 = 4.5, which is Dirty.
            assigned.ServerAddMess(50f);
            Assert.Equal(RoomState.Occupied, assigned.State.Value);
            assigned.ServerReleaseGuest();
            Assert.Equal(4.5f, assigned.Cleanliness.Value, 3);
            Assert.Equal(RoomState.Dirty, assigned.State.Value);

            // Without the spray no cleaning starts: the cleaner count stays 0 and the cleanliness
            // stays 54.5.
            room.RequestBeginClean();
            game.Do("wait 0.5");
            Assert.Equal((0, 54.5f), (room.CleanerCount.Value, room.Cleanliness.Value));

            // With the spray an all-rounder cleans 10 x 1.08 a second: past 55 at once, past 95 (the request) later.
            hands.ServerTryAddItem(ItemType.CleaningSpray);
            RequestManager.Instance.ServerCreateRequest(GameContent.Instance.GetRequest(RequestType.CleanRoom), 0, null);
            room.RequestBeginClean();
            // After 0.5 s with the spray, 54.5 + 5.4 = 59.9, so the room is Available again while
            // the request, which needs 95, stays open.
            game.Do("wait 0.5");
            Assert.Equal(RoomState.Available, room.State.Value);
            Assert.True(RequestManager.Instance.TryGetRoomRequest(0, out _));

            // Four more seconds add 43.2, passing 95, so the request resolves and its reward
            // brings the money to 275.
            game.Do("wait 4");
            Assert.False(RequestManager.Instance.TryGetRoomRequest(0, out _));
            Assert.Equal(275, HotelEconomy.Instance.Money.Value);
            room.RequestEndClean();
            Assert.Equal(0, room.CleanerCount.Value);
        }

        [Fact]
        public void RequestsAreOnePerRoomCappedResolvedOnlyTheirWayAndFailWhenTheyRunOut()
        {
            using var game = new Game();
            if (!game.HostDevelopmentGame()) return;
            RequestManager requests = RequestManager.Instance;
            HotelEconomy economy = HotelEconomy.Instance;
            RequestDefinition towel = GameContent.Instance.GetRequest(RequestType.Towel);
            PlayerInteractor player = PlayerInteractor.Local;
            Guest guest = GuestSpawner.Instance.ServerSpawnGuest(0);

            Assert.True(requests.ServerCreateRequest(towel, 0, guest));
            // A room holds one request, so the second on room 0 is refused. Rooms 1 to 9 then fill
            // ten active requests, and the one for room 10 is refused.
            Assert.False(requests.ServerCreateRequest(GameContent.Instance.GetRequest(RequestType.Water), 0, null));
            for (int room = 1; room < 10; room++)
            {
                Assert.True(requests.ServerCreateRequest(towel, room, null));
            }

            Assert.False(requests.ServerCreateRequest(towel, 10, null));

            requests.TryGetRoomRequest(0, out RequestData request);
            // A towel request resolves only by delivering a towel. Talking is refused, and
            // delivering without one in hand is refused too. Delivery takes the towel from the
            // player.
            Assert.False(requests.ServerTryResolve(request.Id, player.PlayerNetworkObject, RequestResolution.Talk));
            Assert.False(requests.ServerTryResolve(request.Id, player.PlayerNetworkObject, RequestResolution.DeliverItem));
            player.Inventory.ServerTryAddItem(ItemType.Towel);
            Assert.True(requests.ServerTryResolve(request.Id, player.PlayerNetworkObject, RequestResolution.DeliverItem));
            Assert.False(player.HasItem(ItemType.Towel));
            Assert.Equal((270, 82f), (economy.Money.Value, guest.Satisfaction.Value));
            Assert.Equal(45.6f, economy.Reputation.Value, 3);

            // ServerClearAll removes every request without counting any as failed.
            requests.ServerClearAll();
            Assert.Equal((0, 0), (requests.ActiveCount, economy.Stats.Value.RequestsFailed));

            // A request lasts at least 5 s; failing costs the towel's penalties (reputation 1.2, satisfaction 25).
            float duration = towel.DurationSeconds;
            // The shortened duration applies only to this one request and is put back at once. The
            // request still lives until between 4.8 and 5.2 s, which shows the minimum.
            towel.DurationSeconds = 1f;
            requests.ServerCreateRequest(towel, 3, guest);
            towel.DurationSeconds = duration;
            game.Do("wait 4.8");
            Assert.Equal(1, requests.ActiveCount);
            game.Do("wait 0.4");
            // Failing costs 1.2 reputation (45.6 to 44.4) and 25 satisfaction (82 to 57).
            Assert.Equal((0, 1), (requests.ActiveCount, economy.Stats.Value.RequestsFailed));
            Assert.Equal(44.4f, economy.Reputation.Value, 3);
            Assert.Equal(57f, guest.Satisfaction.Value);

            // A guest's requests end when it checks out, so none pays after it has gone.
            HotelRoom room1 = RoomRegistry.Instance.ServerAssignAvailableRoom(guest);
            guest.ServerCheckIn(room1);
            requests.ServerCreateRequest(towel, room1.RoomIndex, guest);
            guest.ServerFinishStayEarly();
            Assert.False(requests.TryGetRoomRequest(room1.RoomIndex, out _));
        }

        [Fact]
        public void UpgradesChargeTheirCostOnlyOnceTheirPrerequisiteAndShiftAreMet()
        {
            // Starts with 900 money, bit 0 owned, at shift 2.
            using var game = new Game(Saved("{\"Version\":1,\"Money\":900,\"Reputation\":45,\"ShiftNumber\":2,\"UpgradeMask\":1}"));
            if (!game.HostDevelopmentGame()) return;
            UpgradeManager upgrades = UpgradeManager.Instance;
            HotelEconomy economy = HotelEconomy.Instance;

            // Bit 4 needs bit 0 (owned), bit 5 needs bit 1 (not owned), bit 8 needs shift 3; bit 2 costs more than is left.
            foreach (var (bit, money) in new[] { (4, 740), (0, 740), (5, 740), (7, 440), (8, 440), (12, 220), (6, 40), (2, 40), (20, 40) })
            {
                upgrades.RequestPurchase(bit);
                Assert.Equal(money, economy.Money.Value);
            }

            Assert.Equal(1 | 1 << 4 | 1 << 6 | 1 << 7 | 1 << 12, upgrades.PurchasedMask.Value);
            Assert.Equal(1.2f, upgrades.GetMultiplier(UpgradeEffect.StaffHousekeeping));
            // Seven unlocked rooms means indices 0 to 6: room 6 is open and room 7 is still
            // locked.
            Assert.Equal(7, RoomRegistry.Instance.UnlockedRooms.Value);
            Assert.True(RoomRegistry.Instance.GetRoom(6).Unlocked.Value);
            Assert.False(RoomRegistry.Instance.GetRoom(7).Unlocked.Value);
        }

        [Fact]
        public void WaterLeakKeepsFloodingItsRoomUntilTheSinkIsRepaired()
        {
            using var game = new Game();
            if (!game.HostDevelopmentGame()) return;
            // The leak breaks a room's sink and opens a RepairSink request, yet ActiveEvent stays
            // None, so the leak does not take the single active-event slot.
            Assert.True(ChaosEventManager.Instance.ServerTriggerEvent(ChaosEventType.WaterLeak));
            WaterLeak leak = Object.FindObjectsByType<WaterLeak>(FindObjectsSortMode.None)[0];
            HotelRoom room = RoomRegistry.Instance.GetRoom(leak.RoomIndex.Value);
            Assert.True(room.Sink.Broken.Value);
            Assert.True(RequestManager.Instance.TryGetRoomRequestOfType(room.RoomIndex, RequestType.RepairSink, out _));
            Assert.Equal(ChaosEventType.None, ChaosEventManager.Instance.ActiveEvent.Value);

            game.Do("wait 20");
            Assert.False(leak == null || leak.Stopped.Value);
            // Twenty seconds of flooding at 1.4 a second takes 28 off a clean room, leaving 72
            // when checked to whole numbers.
            Assert.Equal(100f - 1.4f * 20f, room.Cleanliness.Value, 0);

            PlayerInteractor.Local.Inventory.ServerTryAddItem(ItemType.RepairTool);
            // Starting the hold with the repair tool and waiting 4 s repairs the sink and closes
            // its request.
            room.Sink.OnHoldStarted(PlayerInteractor.Local);
            game.Do("wait 4");
            Assert.False(room.Sink.Broken.Value);
            Assert.False(RequestManager.Instance.TryGetRoomRequestOfType(room.RoomIndex, RequestType.RepairSink, out _));
            float flooded = room.Cleanliness.Value;
            game.Do("wait 7");
            // Seven seconds later the leak object is destroyed (Unity's == null) and the
            // cleanliness stays where the repair left it.
            Assert.True(leak == null);
            Assert.Equal(flooded, room.Cleanliness.Value);
        }

        [Fact]
        public void SustainedEventsEndWhenRepairedOrTimedOutAndTheInspectionJudgesTheRooms()
        {
            using var game = new Game();
            if (!game.HostDevelopmentGame()) return;
            ChaosEventManager chaos = ChaosEventManager.Instance;
            HotelEconomy economy = HotelEconomy.Instance;
            game.Do("click START SHIFT");
            // The shift is moved on to the Open phase before any events are triggered.
            ShiftManager.Instance.ServerSkipPhase();
            game.Do("wait 0.1");

            Assert.True(chaos.ServerTriggerEvent(ChaosEventType.PowerOutage));
            game.Do("wait 5");
            // A power outage stays active, with the power off, until the electrical box is
            // repaired; the repair ends the event and restores power.
            Assert.Equal((ChaosEventType.PowerOutage, false), (chaos.ActiveEvent.Value, chaos.PowerOn.Value));
            chaos.ElectricalBox.ServerRepairImmediately();
            game.Do("wait 0.1");
            Assert.Equal((ChaosEventType.None, true), (chaos.ActiveEvent.Value, chaos.PowerOn.Value));

            chaos.ServerTriggerEvent(ChaosEventType.FireAlarm);
            // The fire alarm ends by itself between 39.8 and 40.2 s, which also clears the panel's
            // broken state.
            game.Do("wait 39.8");
            Assert.True(chaos.FireAlarmPanel.Broken.Value);
            game.Do("wait 0.4");
            Assert.Equal((ChaosEventType.None, false), (chaos.ActiveEvent.Value, chaos.FireAlarmPanel.Broken.Value));

            float reputation = economy.Reputation.Value;
            chaos.ServerTriggerEvent(ChaosEventType.HealthInspection);
            chaos.ServerEndActiveEvent();
            // An inspection of clean rooms ends with 400 money and 6 reputation gained.
            Assert.Equal(400, economy.Money.Value);
            Assert.Equal(reputation + 6f, economy.Reputation.Value, 3);
            chaos.ServerTriggerEvent(ChaosEventType.HealthInspection);
            RoomRegistry.Instance.GetRoom(0).ServerAddMess(60f);
            RoomRegistry.Instance.GetRoom(1).ServerAddMess(60f);
            chaos.ServerEndActiveEvent();
            // Two dirty rooms cost 80 money, booked as penalties, and turn the result into a net 2
            // reputation loss against the start.
            Assert.Equal((320, 80), (economy.Money.Value, economy.Stats.Value.Penalties));
            Assert.Equal(reputation - 2f, economy.Reputation.Value, 3);
        }

        /// <summary>A data folder holding the given saved progress.</summary>
        private static string Saved(string json)
        {
            // The file is written before the Game is created, so the game loads it as saved
            // progress at start-up.
            string dir = Game.NewDataDir();
            File.WriteAllText(Path.Combine(dir, "progress.json"), json);
            return dir;
        }
    }
}

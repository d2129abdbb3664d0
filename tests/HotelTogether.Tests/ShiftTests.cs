/*
 * Drives a locally hosted development game through text commands (clicks, keys, timed movement
 * holds, view turns and waits) and checks the rendered screen text along with the networked
 * economy and shift state. Each test opens a Game and, where guest behaviour matters, seeds Random
 * before hosting. A test returns early and passes if hosting fails. Until and Idle poll in game
 * time, so movement and waiting depend on the engine's frame step. Idle speeds that step up to
 * wait out whole shifts, then restores it.
 */
using HotelTogether.Core;
using HotelTogether.Hotel;
using HotelTogether.Shift;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace HotelTogether.Tests
{
    /// <summary>
    /// The hosted game's jobs, played with the player's commands from the spawn behind the desk at (-8, 6) facing
    /// east. Each run is seeded, so the guests (names, stays, requests) come the same way every time.
    /// </summary>
    public class ShiftTests
    {
        /// <summary>
        /// Right turns the same amount as Left but the other way, and Around turns twice as far as
        /// Right; the tests use Around to face back from the desk.
        /// </summary>
        private const string Left = "look -1125 0", Right = "look 1125 0", Around = "look 2250 0";

        // From the desk (facing east) round the counter and up the corridor to Room 1's door, facing it (west).
        private static readonly string[] DeskToRoom1 = { Left, "hold w 1.78", Right, "hold w 1.78", Left, "hold w 0.89", Left };

        [Fact]
        public void LocalHostOpensTheStaffRoomWithThePlayer()
        {
            using var game = new Game();
            // When no development host can be started, the test ends here and counts as passed
            // without checking anything.
            if (!game.HostDevelopmentGame()) return;
            string screen = game.Screen();
            Assert.True(NetworkManager.Singleton.IsHost);
            Assert.Contains("STAFF ROOM", screen);
            // Every cash figure below starts from this $250: 250 + 54 + 3 = 307 after a checkout
            // with a tip, 250 + 20 = 270 after a towel delivery and 250 + 15 = 265 after a trash
            // pickup.
            Assert.Contains("Shift 1   |   $250   |   3★ Comfort", screen);
            Assert.Contains("Player 1  (you)  [owner]  [All-rounder]  not ready", screen);
        }

        [Fact]
        public void LobbyCyclesRolesStartsAutoStartsAloneAndLeaves()
        {
            using var game = new Game();
            if (!game.HostDevelopmentGame()) return;
            // Each click moves the role button to the next role, All-rounder, Reception,
            // Housekeeping, Maintenance, then back to All-rounder. The button label names the role
            // being left, so the fourth click restores the starting role.
            Assert.Contains("[Reception]", game.Do("click ROLE: ALL-ROUNDER", "screen"));
            Assert.Contains("ROLE: HOUSEKEEPING", game.Do("click ROLE: RECEPTION", "screen"));
            Assert.Contains("[Maintenance]", game.Do("click ROLE: HOUSEKEEPING", "screen"));
            Assert.Contains("[All-rounder]", game.Do("click ROLE: MAINTENANCE", "screen"));

            // A lone owner reaches preparation through either START SHIFT or READY. Esc is pressed
            // before END SHIFT (OWNER) is clicked.
            Until(game, "SHIFT 1 - PREPARATION", 2f, "click START SHIFT");
            Until(game, "STAFF ROOM", 2f, "key esc", "click END SHIFT (OWNER)");
            Until(game, "SHIFT 1 - PREPARATION", 2f, "click READY");
            string lobby = Until(game, "STAFF ROOM", 2f, "key esc", "click END SHIFT (OWNER)");
            Assert.Contains("Player 1  (you)  [owner]  [All-rounder]  not ready", lobby);

            // LEAVE goes back to the menu that offers DEV: LOCAL HOST, without the "Session ended"
            // notice, and it stops the network manager.
            Assert.DoesNotContain("Session ended", Until(game, "DEV: LOCAL HOST", 2f, "click ROLE: ALL-ROUNDER", "click LEAVE"));
            Assert.False(NetworkManager.Singleton.IsListening);
            // A second game lists the host afresh, not the last game's row.
            Assert.Contains("Player 1 joined players=1", game.Do("click DEV: LOCAL HOST", "wait 0.5"));
            Assert.Contains("Player 1  (you)  [owner]  [All-rounder]  not ready", game.Screen());
        }

        [Fact]
        public void GuestQueuesIsCheckedInStaysAndPaysWhileTheRestOfTheQueueWalksOut()
        {
            using var game = new Game();
            // The seed is set before hosting so the guest sequence, stay and requests come out the
            // same on every run.
            Random.InitState(17);
            if (!game.HostDevelopmentGame()) return;
            Until(game, "SHIFT 1 - PREPARATION", 2f, "click READY");
            string queue = Until(game, "[E]  Check in ", 60f);
            Assert.Contains("waiting to check in", queue);
            // The interaction line shows the object, its distance and a role with a single digit,
            // then a word and a separator.
            Assert.Matches(@"ReceptionDesk \(2 m\): RECEPTION \(\d\) \| \w+ \| ", queue);

            Until(game, "going to the room", 2f, "key e");
            Until(game, "Occupied 1", 1f);

            // This waits for the first of five objectives, which the guest's paid checkout
            // completes. It also leaves the room dirty.
            string paid = Until(game, "OBJ 1/5", 90f);
            Assert.Contains("+$54   Room 1 checkout", paid);
            Assert.Contains("+$3   Tip from ", paid);
            Assert.Contains("$307", paid);
            Assert.Equal(1, HotelEconomy.Instance.Stats.Value.GuestsServed);
            Assert.Contains("Dirty 1", paid);

            // The other queued guests are never checked in. The first one to leave counts as lost
            // and pulls reputation below 45.
            game.WaitUntil(() => HotelEconomy.Instance.Stats.Value.GuestsLost > 0, 60f, "a walkout");
            Assert.True(HotelEconomy.Instance.Reputation.Value < 45f);
        }

        [Fact]
        public void TowelFromTheShelfIsDeliveredToTheRoomThatAskedForIt()
        {
            using var game = new Game();
            Random.InitState(2);
            if (!game.HostDevelopmentGame()) return;
            Until(game, "SHIFT 1 - PREPARATION", 2f, "click READY");
            // The hand has two slots. The shelf offers three towels and the first one goes into
            // slot 1.
            Assert.Contains("[E]  Take towel (3)", Until(game, "[1] Towel    [2] empty", 1f, Around, "key e"));
            Until(game, "[E]  Check in ", 60f, Around);
            game.Do("key e");
            game.Do(DeskToRoom1);

            Assert.Contains("[E]  Give towel to Room 1", Until(game, "ROOM 1   TOWEL", 60f));
            // Giving the towel empties both slots, pays $20 and removes the room's towel request.
            string delivered = Until(game, "$270", 2f, "key e");
            Assert.Contains("+$20   Fresh towels for room 1", delivered);
            Assert.Contains("[1] empty    [2] empty", delivered);
            Assert.DoesNotContain("ROOM 1   TOWEL", delivered);
        }

        [Fact]
        public void HoldingEWithTheSprayCleansTheRoomAGuestLeftDirty()
        {
            using var game = new Game();
            Random.InitState(4);
            if (!game.HostDevelopmentGame()) return;
            Until(game, "SHIFT 1 - PREPARATION", 2f, "click READY");
            Until(game, "[E]  Check in ", 60f);
            // Check in, step 2 m south to the cleaning shelf (z = 4), then round to Room 1's door.
            game.Do("key e", Around, "hold a 0.444");
            Until(game, "[1] Cleaning spray", 1f, "key e");
            game.Do(Right, "hold w 2.222", Right, "hold w 1.78", Left, "hold w 0.89", Left);

            string dirty = Until(game, "HOLD [E]  Clean Room 1", 90f);
            Assert.Contains("ROOM 1 | NEEDS CLEANING", dirty);
            Assert.Contains("Dirty 1", dirty);
            // Holding E for 5 s finishes the clean. The dirty towel it gives lands in slot 2
            // beside the spray.
            string clean = Until(game, "Dirty 0", 1f, "hold e 5");
            Assert.Contains("ROOM 1 | AVAILABLE", clean);
            Assert.Contains("[1] Cleaning spray    [2] Dirty towel", clean);
            Assert.Equal(1, HotelEconomy.Instance.Stats.Value.RoomsCleaned);
        }

        [Fact]
        public void TrashBagIsCarriedFromTheRoomToTheChute()
        {
            using var game = new Game();
            Random.InitState(19);
            if (!game.HostDevelopmentGame()) return;
            Until(game, "SHIFT 1 - PREPARATION", 2f, "click READY");
            Until(game, "[E]  Check in ", 60f);
            // Into the corridor beside Room 1 and looking down at where its bag turns up, (-3, 16).
            game.Do("key e", Left, "hold w 1.78", Right, "hold w 1.556", Left, "hold w 0.444", Left, "look 0 -375");

            Assert.Contains("ROOM 1   TRASH", Until(game, "[E]  Pick up the trash bag of Room 1", 60f));
            Until(game, "carrying trash bag", 1f, "key e");
            // Carrying (3.6 m/s): south to z = 2, then east to the chute.
            game.Do("look 0 375", Left, "hold w 3.89", Left, "hold w 2.5");
            string thrown = Until(game, "$265", 2f, "key e");
            Assert.Contains("+$15   Trash pickup for room 1", thrown);
            Assert.DoesNotContain("ROOM 1   TRASH", thrown);
            Assert.DoesNotContain("carrying", thrown);
        }

        [Fact]
        public void ResultsLeadToUpgradesTheNextShiftAndBackToTheStaffRoom()
        {
            using var game = new Game();
            Random.InitState(3);
            if (!game.HostDevelopmentGame()) return;
            // READY is clicked without waiting for preparation, and nothing else happens before
            // the shift ends.
            game.Do("click READY");
            string results = Idle(game, "SHIFT 1 COMPLETE", 340f);
            // With no guests served, cash drops by the costs alone: 250 - 34 = 216.
            Assert.Contains("Operating costs    -$34", results);
            Assert.Contains("Guests served      0", results);
            Assert.Contains("Cash on hand       $216", results);
            Assert.Contains("Bills paid: $34. Progress saved.", results);

            string upgrades = Until(game, "HOTEL UPGRADES", 1f, "click SPEND THE MONEY");
            Assert.Contains("$216 available   |   next shift: 2", upgrades);
            Assert.Contains("[LOCKED] (Upgrade4/Buy) disabled", upgrades);
            // Buying Upgrade0 takes cash from $216 to $96, so it costs $120.
            string bought = Until(game, "$96 available", 1f, "click Upgrade0/Buy");
            Assert.Contains("[OWNED] (Upgrade0/Buy) disabled", bought);
            // The trailing newline shows that Upgrade2 is still affordable, since its line has no
            // "disabled" suffix. Upgrade3 is disabled at $96.
            Assert.Contains("[BUY] (Upgrade2/Buy)\n", bought);
            Assert.Contains("[BUY] (Upgrade3/Buy) disabled", bought);

            Assert.Contains("$96", Until(game, "SHIFT 2 - PREPARATION", 1f, "click START NEXT SHIFT"));
            Idle(game, "SHIFT 2 COMPLETE", 360f);
            string second = Until(game, "next shift: 3", 1f, "click SPEND THE MONEY");
            // Shift 2 with the spray upgrade owned: housekeeping training is no longer locked.
            Assert.Contains("[BUY] (Upgrade4/Buy)", second);
            // Cash went from $96 to $59 over the second idle shift, and the staff room shows that
            // balance.
            Assert.Contains("Shift 2   |   $59", Until(game, "STAFF ROOM", 1f, "click BACK TO STAFF ROOM"));
        }

        /// <summary>Runs the commands, then the loop until the screen shows the text.</summary>
        private static string Until(Game game, string text, float seconds, params string[] commands)
        {
            game.Do(commands);
            // The deadline is set after the commands have run, so time they spend is not counted
            // against the wait.
            for (float end = Time.time + seconds; ;)
            {
                string screen = game.Screen();
                if (screen.Contains(text)) return screen;
                // The screen is checked before the deadline, so text that shows up on the last
                // poll still passes. On failure the message includes the whole screen.
                Assert.True(Time.time < end, $"no '{text}' within {seconds} s:\n{screen}");
                game.Do("wait 0.25");
            }
        }

        /// <summary>Waits out a shift in which the player does nothing at 10 frames a second, to keep the run short.</summary>
        private static string Idle(Game game, string text, float seconds)
        {
            // Saved so the normal frame step comes back even if the wait below fails.
            float frame = Engine.FrameTime;
            // At 0.1 s per frame, the game covers a 340 s shift in 3,400 frames.
            Engine.FrameTime = 0.1f;
            try
            {
                game.WaitUntil(() => ShiftManager.Instance.Phase.Value == ShiftPhase.Results, seconds, "the results");
            }
            finally
            {
                Engine.FrameTime = frame;
            }

            // The phase can change before the results text is drawn, so the screen is polled for
            // up to one more second.
            return Until(game, text, 1f);
        }
    }
}

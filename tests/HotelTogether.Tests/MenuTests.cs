/*
 * End-to-end tests drive the game through text commands such as "click", "key", "type", "wait" and
 * "screen", then search the printed screen for labels and messages. Some tests start the client as
 * its own process through Process.Client and read its whole output once it exits. Others keep a
 * Game, which runs frames in this process, and call Do, Screen and WaitUntil on it. Hosted tests
 * stop early, and pass, when HostDevelopmentGame returns false. Until comes from OnlineTests and
 * runs frames in real time, because the client there talks to other processes.
 */
using System;
using System.IO;
using System.Linq;
using HotelTogether.Backend;
using HotelTogether.Config;
using HotelTogether.Core;
using HotelTogether.Networking;
using UnityEngine;
using Xunit;
using static HotelTogether.Tests.OnlineTests;

namespace HotelTogether.Tests
{
    public class MenuTests
    {
        /// <summary>
        /// First tutorial hint. One test checks that it shows at the start of the first shift, and
        /// another checks that a saved finished tutorial hides it.
        /// </summary>
        private const string CheckInHint = "Guests queue at reception - look at the desk and press E to check one in.";

        [Fact]
        public void BootsToTheMainMenu()
        {
            // A fresh data folder makes the boot log's save path predictable: progress.json inside
            // this folder.
            string dataDir = Game.NewDataDir();
            string output = Process.Client(dataDir, "screen");

            Assert.Contains("[Boot] " + BuildInfo.FullDescription, output);
            Assert.Contains("[Boot] Save location: " + Path.Combine(dataDir, "progress.json"), output);
            Assert.Contains("HOTEL TOGETHER", output);
            Assert.Contains(BetaAccess.StatusLabel, output);
            foreach (string field in new[] { "UserField", "PasswordField", "NameField", "JoinCodeField" })
            {
                // Each field prints as "{Name: \"...\"", so this checks that all four inputs start
                // empty on new data.
                Assert.Contains("{" + field + ": \"\"", output);
            }
            foreach (string button in new[] { "[LOG IN] (Panel/LoginButton)", "[CREATE HOTEL] (Panel/CreateButton)", "[JOIN HOTEL] (Panel/JoinButton)",
                "[SETTINGS] (Panel/SettingsButton)", "[CREDITS] (Panel/CreditsButton)", "[QUIT] (Panel/QuitButton)", "[DEV: LOCAL HOST] (Background/DevHostButton)" })
            {
                // Usable needs the trimmed line to equal the label exactly, so a suffix such as "
                // covered" on that line fails the check.
                Assert.True(Usable(output, button), button + " is not usable in:\n" + output);
            }
        }

        [Fact]
        public void QuitOnTheMainMenuEndsTheProgram()
        {
            // QUIT ends the client process before it reads the next command, so neither the echo
            // of "wait 20" nor a screen dump appears in the output.
            string output = Process.Client(Game.NewDataDir(), "click QUIT", "wait 20", "screen");

            Assert.Contains("> click QUIT", output);
            Assert.DoesNotContain("> wait 20", output);
            Assert.DoesNotContain("---- screen ----", output);
        }

        [Fact]
        public void CreditsOpenAndBackOrEscapeCloseThem()
        {
            using var game = new Game();
            string credits = game.Do("click CREDITS", "screen");
            Assert.Contains("BUILT WITH", credits);
            Assert.Contains(BuildInfo.FullDescription, credits);
            // While the credits are open, the main menu's buttons are printed with " covered" and
            // so are not usable.
            Assert.Contains("[CREATE HOTEL] (Panel/CreateButton) covered", credits);

            Assert.True(Usable(game.Do("click BACK", "screen"), "[CREDITS] (Panel/CreditsButton)"));
            Assert.DoesNotContain("BUILT WITH", game.Screen());

            // Escape closes the credits just as BACK does.
            game.Do("click CREDITS", "key esc");
            Assert.DoesNotContain("BUILT WITH", game.Screen());
        }

        [Fact]
        public void PauseResumesOpensSettingsEndsTheShiftLeavesAndQuits()
        {
            using var game = new Game();
            // A false return means no development game could be hosted; the test then ends without
            // checking anything.
            if (!game.HostDevelopmentGame()) return;
            game.Do("click START SHIFT", "wait 1");

            string pause = game.Do("key esc", "screen");
            Assert.Contains("PAUSED", pause);
            Assert.True(Usable(pause, "[END SHIFT (OWNER)] (Panel/Lobby)"), pause);
            // The pause menu blocks gameplay input through InputGate, and resuming clears that
            // block again.
            Assert.True(InputGate.Blocked);

            string resumed = game.Do("click RESUME", "screen");
            Assert.DoesNotContain("PAUSED", resumed);
            Assert.Contains("SHIFT 1 - PREPARATION", resumed);
            Assert.False(InputGate.Blocked);

            // Escape reopens the pause menu, and the settings panel is clicked by its path. The
            // open settings cover the Resume button.
            string settings = game.Do("key esc", "click Panel/Settings", "screen");
            Assert.Contains("Master volume", settings);
            Assert.Contains("[RESUME] (Panel/Resume) covered", settings);
            // Escape here closes only the settings and leaves the pause menu open with Resume
            // usable, rather than closing both menus.
            string backToPause = game.Do("key esc", "screen");
            Assert.DoesNotContain("Master volume", backToPause);
            Assert.True(Usable(backToPause, "[RESUME] (Panel/Resume)"), backToPause);

            // Ending the shift as owner returns everyone to the staff room and also closes the
            // pause menu.
            string lobby = game.Do("click END SHIFT (OWNER)", "wait 0.5", "screen");
            Assert.Contains("STAFF ROOM", lobby);
            Assert.DoesNotContain("PAUSED", lobby);

            // The staff room's pause menu offers LEAVE SESSION, which drops the player back to the
            // main menu with the session Offline.
            string menu = game.Do("key esc", "click LEAVE SESSION", "wait 0.5", "screen");
            Assert.True(Usable(menu, "[CREATE HOTEL] (Panel/CreateButton)"), menu);
            Assert.Equal(SessionState.Offline, SessionManager.Instance.State);

            // A second host is needed so that QUIT GAME is tried from inside a session. It must
            // request the quit and also leave the session.
            Assert.True(game.HostDevelopmentGame());
            game.Do("key esc", "click QUIT GAME");
            Assert.True(Application.QuitRequested);
            Assert.Equal(SessionState.Offline, SessionManager.Instance.State);
        }

        [Fact]
        public void TutorialHintsFollowThePlayersStepsAndTheSetting()
        {
            using var game = new Game();
            if (!game.HostDevelopmentGame()) return;
            game.Do("click START SHIFT", "wait 1");
            Assert.Contains(CheckInHint, game.Screen());

            // The next hint depends on checking in a real guest, so the test waits for the desk's
            // "[E]  Check in" prompt to appear.
            game.WaitUntil(() => game.Screen().Contains("[E]  Check in"), 90f, "a guest at the desk");
            game.Do("key e", "wait 0.5");
            Assert.Contains("Grab a cleaning spray and the repair tool", game.Screen());

            // The scripted look, walk and E press carry out the step the previous hint asked for,
            // which advances the tutorial to the dirty-room hint.
            game.Do("look 2250 0", "hold a 0.44", "key e", "wait 0.5");
            Assert.Contains("Dirty rooms cannot take guests", game.Screen());

            // Switching off the tutorial hints toggle, then pressing Escape twice to close the
            // settings and the pause menu, hides the hint already shown.
            game.Do("key esc", "click Panel/Settings", "click Tutorial hintsToggle", "key esc", "key esc", "wait 0.5");
            Assert.DoesNotContain("Dirty rooms cannot take guests", game.Screen());
        }

        [Fact]
        public void AFinishedTutorialStaysFinished()
        {
            string dataDir = Game.NewDataDir();
            // The first Game writes the "done" flag into this folder's PlayerPrefs. Disposing it
            // lets the second Game, on the same folder, start by reading that flag back.
            using (new Game(dataDir))
            {
                PlayerPrefs.SetInt("ht_tutorial_done", 1);
                PlayerPrefs.Save();
            }

            using var game = new Game(dataDir);
            if (!game.HostDevelopmentGame()) return;
            string shift = game.Do("click START SHIFT", "wait 1", "screen");
            Assert.Contains("SHIFT 1 - PREPARATION", shift);
            Assert.DoesNotContain(CheckInHint, shift);
        }

        [Fact]
        public void SessionEndedMessagesGiveTheReason()
        {
            using (var game = new Game())
            {
                // Nothing is set up to answer, so creating a hotel ends the session with a reason.
                // After the beta cut-off, the expiry message shows instead and the rest is
                // skipped.
                game.Do("click CREATE HOTEL");
                if (BetaAccess.IsExpired)
                {
                    Assert.Contains(BetaAccess.ExpiredPlayerMessage, game.Do("wait 0.5", "screen"));
                    return;
                }
                Until(game, () => game.Screen().Contains("Session ended"), "the refusal");
                Assert.Contains("Could not connect to the hotel.", game.Screen());
                Assert.True(Usable(game.Do("click Back to menu", "screen"), "[CREATE HOTEL] (Panel/CreateButton)"));
                // The menu's own hint is not overwritten by the ended session's text.
                Assert.Contains("Enter the join code your friend gave you.", game.Do("click JOIN HOTEL", "wait 0.5", "screen"));
            }

            using (var game = new Game())
            {
                // A local game server started on the environment's own port and signing key lets
                // CREATE HOTEL connect. Port 0 for health is passed as the server's health-port
                // option.
                EnvironmentConfig env = ServiceFactory.Environment;
                using (Process server = Process.Server($"-port {env.LocalServerPort} -health-port 0 -token-signing-key {env.LocalTokenSigningKey}"))
                {
                    server.WaitFor("game server listening");
                    game.Do("click CREATE HOTEL");
                    Until(game, () => SessionManager.Instance.State == SessionState.Connected, "the connection");
                    Assert.Contains("STAFF ROOM", game.Do("wait 0.5", "screen"));
                }
                // Leaving the using block disposes the server process, so the connected client
                // loses its hotel and must show the connection-lost reason.
                Until(game, () => game.Screen().Contains("Session ended"), "the disconnect");
                Assert.Contains("The connection to the hotel was lost.", game.Screen());
            }
        }

        /// <summary>A button shown, interactable and not covered.</summary>
        private static bool Usable(string screen, string button) => screen.Split('\n').Any(line => line.Trim() == button);
    }
}

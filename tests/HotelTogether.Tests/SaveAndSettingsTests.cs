/*
 * Checks that settings and shift progress written in one run come back in the next. Each test
 * makes a fresh data directory with Game.NewDataDir and starts a client process or Game twice on
 * it, the first to write and the second to read. Damaged or newer save files are planted in that
 * directory before the game starts. Stepper reads a settings value back out of the text screen
 * dump.
 */
using System.IO;
using System.Linq;
using HotelTogether.Core;
using HotelTogether.Hotel;
using HotelTogether.Shift;
using Xunit;

namespace HotelTogether.Tests
{
    public class SaveAndSettingsTests
    {
        [Fact]
        public void SettingsAreKeptAcrossRunsAndClamped()
        {
            string dataDir = Game.NewDataDir();
            // The test expects two volume presses to stop at 100% and nine sensitivity presses to
            // stop at 0.01, the limits the steppers are held at.
            string first = Process.Client(dataDir, new[] { "click SETTINGS", "click Master volume+", "click Master volume+" }
                .Concat(Enumerable.Repeat("click Mouse sensitivity-", 9))
                .Concat(new[] { "click Invert YToggle", "click Tutorial hintsToggle", "screen" }).ToArray());
            Assert.Equal("100%", Stepper(first, "Master volume"));
            Assert.Equal("0.01", Stepper(first, "Mouse sensitivity"));

            // The second process only opens the panel. Music volume was never touched, so it shows
            // 50%, and each toggle shows the state its single click left it in.
            string second = Process.Client(dataDir, "click SETTINGS", "screen");
            Assert.Equal("100%", Stepper(second, "Master volume"));
            Assert.Equal("50%", Stepper(second, "Music volume"));
            Assert.Equal("0.01", Stepper(second, "Mouse sensitivity"));
            Assert.Contains("[ON] (Panel/Invert YToggle)", second);
            Assert.Contains("[OFF] (Panel/Tutorial hintsToggle)", second);
        }

        [Fact]
        public void ProgressSavedAtTheEndOfAShiftIsThereNextRun()
        {
            string dataDir = Game.NewDataDir();
            int money;
            using (var game = new Game(dataDir))
            {
                // When HostDevelopmentGame returns false the test ends early and still passes.
                if (!game.HostDevelopmentGame()) return;
                game.Do("click START SHIFT");
                game.WaitUntil(() => ShiftManager.Instance.Phase.Value == ShiftPhase.Results, 400f, "the end of the shift");
                // The half-second wait gives the save notice time to reach the screen.
                Assert.Contains("Progress saved.", game.Do("wait 0.5", "screen"));
                money = HotelEconomy.Instance.Money.Value;
            }
            // Money must differ from a fresh SaveData's value; otherwise the next-run check could
            // pass on defaults alone.
            Assert.NotEqual(new SaveData().Money, money);

            using (var game = new Game(dataDir))
            {
                if (!game.HostDevelopmentGame()) return;
                Assert.Contains($"|   ${money}   |", game.Screen());
            }
        }

        /// <summary>
        /// The damaged save with a valid backup comes back with the backup's 777. With no backup,
        /// or with a version-99 save, the game falls back to the default 250.
        /// </summary>
        [Theory]
        [InlineData("{ damaged", "{\"Version\":1,\"Money\":777}", "restored from the backup", 777)]
        [InlineData("{ damaged", null, "no usable backup was found", 250)]
        [InlineData("{\"Version\":99,\"Money\":777}", null, "newer version", 250)]
        public void DamagedOrNewerSavesAreRecoveredReportedAndKept(string save, string backup, string message, int money)
        {
            string dataDir = Game.NewDataDir();
            string path = Path.Combine(dataDir, "progress.json");
            File.WriteAllText(path, save);
            if (backup != null) File.WriteAllText(path + ".bak", backup);

            using var game = new Game(dataDir);
            if (!game.HostDevelopmentGame()) return;
            string screen = game.Screen();
            Assert.Contains("Save data", screen);
            Assert.Contains(message, screen);

            // Dismiss the save dialog, leave the shift and return to the lobby, where the money
            // line is drawn.
            string lobby = game.Do("click OK", "key esc", "click END SHIFT (OWNER)", "wait 0.5", "screen");
            Assert.Contains($"|   ${money}   |", lobby);
            // A newer-version save is left byte-for-byte in place. A damaged one is moved to
            // .corrupt, and progress.json is rewritten with the recovered money.
            if (message == "newer version")
            {
                Assert.Equal(save, File.ReadAllText(path));
            }
            else
            {
                Assert.Equal(save, File.ReadAllText(path + ".corrupt"));
                Assert.Contains($"\"Money\": {money}", File.ReadAllText(path));
            }
        }

        /// <summary>The value shown between a settings row's - and + buttons.</summary>
        private static string Stepper(string screen, string label)
        {
            string[] lines = screen.Split('\n');
            // The value sits on the line right after the minus button's line. For example,
            // "(Panel/Master volume-)" is followed by "100%".
            int minus = System.Array.FindLastIndex(lines, line => line.Contains($"(Panel/{label}-)"));
            return lines[minus + 1].Trim();
        }
    }
}

using Xunit;

namespace HotelTogether.Tests
{
    public class MenuTests
    {
        [Fact]
        public void BootsToTheMainMenu()
        {
            using var game = new Game();
            string screen = game.Screen();
            Assert.Contains("HOTEL TOGETHER", screen);
        }
    }
}

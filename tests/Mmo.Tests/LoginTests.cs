using Mmo.Game;
using Xunit;

namespace Mmo.Tests
{
    public class LoginTests
    {
        // Job 1: the login screen's fields and button reach the website through LoginClient.
        [Fact]
        public void LoggingInOnTheLoginScreenShowsTheAccountsCharacters()
        {
            using var game = new TestGame("alice");
            string screen = game.LogIn("alice");
            Assert.Equal(CharacterScreen.Create, game.Flow.Screen);
            Assert.Contains("[ Create ]", screen);
        }
    }
}

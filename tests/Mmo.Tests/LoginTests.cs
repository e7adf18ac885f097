using System.Reflection;
using Mmo.Game;
using Mmo.Website;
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

        // A bad address, an unreachable server, a wrong password and changed game content each
        // keep the login screen and say why.
        [Fact]
        public void EachLoginFailureShowsItsOwnMessage()
        {
            using var game = new TestGame("alice");
            Assert.Contains("Enter a server address starting with http:// or https://.", game.LogIn("alice", server: "127.0.0.1:1"));
            Assert.Contains("Cannot reach http://127.0.0.1:1: ", game.LogIn("alice", server: "http://127.0.0.1:1"));
            Assert.Contains("Wrong username or password.", game.LogIn("alice", "wrong"));
            // The server now runs other game content than the data the client just downloaded.
            typeof(GameWebsite).GetField("hash", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(game.Website, "other");
            Assert.Contains("The server’s game content changed.", game.LogIn("alice"));
            Assert.Equal(CharacterScreen.Login, game.Flow.Screen);
            Assert.Contains("[ Log in ]", game.Screen);
        }
    }
}

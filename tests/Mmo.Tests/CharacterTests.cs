/*
 * Drives the character screens through TestGame's text commands and checks the printed screen
 * text. Create types a name, clicks Create and waits until the flow is no longer busy, so each
 * check sees the server's answer rather than the pending request.
 */
using Mmo.Game;
using Xunit;

namespace Mmo.Tests
{
    public class CharacterTests
    {
        static string Create(TestGame game, string name)
        {
            game.Do("type Name " + name);
            game.Do("click Create");
            game.Until(() => !game.Flow.Busy);
            return game.Screen;
        }

        // Job 2: characters are created on the name field, the one played is selected at the next
        // login, one is deleted after a confirmation, and the list logs out.
        [Fact]
        public void CharactersAreCreatedRememberedAndDeletedAfterAConfirmation()
        {
            using var game = new TestGame("alice");
            game.LogIn("alice");
            Create(game, "Alda");
            foreach (string name in new[] { "Bram", "Cora" })
            {
                game.Do("click New character");
                Create(game, name);
            }
            Assert.Contains("> Bram · Level 1 · Town", game.Do("click Bram"));
            game.Do("click Play");
            game.Until(() => game.Flow.Screen == CharacterScreen.World);
            game.Do("key escape");
            game.Do("click Log out");
            // Bram is marked at login because he was the one played, even though Cora was created
            // after him.
            Assert.Contains("> Bram · Level 1 · Town", game.LogIn("alice"));
            Assert.Contains("Delete Bram? This cannot be undone.", game.Do("click Delete"));
            Assert.Contains("> Bram", game.Do("click Back"));
            // Back cancelled the first confirmation, so this Delete opens it again and the next
            // one confirms it.
            game.Do("click Delete");
            game.Do("click Delete");
            game.Until(() => !game.Flow.Busy);
            Assert.DoesNotContain("Bram", game.Screen);
            Assert.Contains("> Alda · Level 1 · Town", game.Screen);
            Assert.Contains("[ Log in ]", game.Do("click Log out"));
        }

        // The server's refusals show on the create screen, Back returns to the list, and a fifth
        // character is not offered.
        [Fact]
        public void CreatingShowsTheServersRefusalsAndStopsAtFourCharacters()
        {
            using var game = new TestGame("alice");
            game.LogIn("alice");
            // Refused because the name starts with a digit.
            Assert.Contains("A name has 3 to 16 letters and digits and starts with a letter.", Create(game, "7up"));
            Create(game, "Alda");
            game.Do("click New character");
            // Names clash regardless of case, so ALDA counts as taken by Alda.
            Assert.Contains("That name is taken.", Create(game, "ALDA"));
            Assert.Contains("[ New character ]", game.Do("click Back"));
            foreach (string name in new[] { "Bram", "Cora", "Dane" })
            {
                game.Do("click New character");
                Create(game, name);
            }
            Assert.Contains("> Dane", game.Screen);
            Assert.DoesNotContain("New character", game.Screen);
            // Called directly, past the hidden button, BeginCreate still leaves the flow on the
            // character list.
            game.Flow.BeginCreate();
            Assert.Equal(CharacterScreen.Characters, game.Flow.Screen);
        }
    }
}

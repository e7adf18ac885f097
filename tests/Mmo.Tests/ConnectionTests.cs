using System.Net.Http;
using System.Threading;
using Mmo.Game;
using Mmo.Native;
using Mmo.Net;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Mmo.Tests
{
    public class ConnectionTests
    {
        static bool InWorld(TestGame game) => game.Flow.Screen == CharacterScreen.World && game.Sync.State == ConnectionState.InWorld;

        static void Wait(TestGame game, Awaitable call)
        {
            var awaiter = call.GetAwaiter();
            game.Until(() => awaiter.IsCompleted);
            awaiter.GetResult();
        }

        static T Wait<T>(TestGame game, Awaitable<T> call)
        {
            Wait(game, (Awaitable)call);
            return call.GetAwaiter().GetResult();
        }

        // Job 3: Play enters the world and the menu leaves it; leaving half an hour after the last
        // call to the website returns to login.
        [Fact]
        public void PlayEntersTheWorldAndLeavingAfterHalfAnHourReturnsToLogin()
        {
            using var game = new TestGame("alice");
            game.EnterWorld("alice", "Alda");
            Assert.Contains("Health 200 / 200", game.Screen);
            game.Do("key escape");
            Assert.Contains("> Alda · Level 1 · Town", game.Do("click Leave world"));
            Assert.Equal(ConnectionState.Offline, game.Sync.State);
            Assert.Contains("Connecting as Alda...", game.Do("click Play"));
            Player.AdvanceClock(30 * 60);
            Assert.Contains("Your session expired. Log in again.", game.Do("click Leave"));
            Assert.Equal(CharacterScreen.Login, game.Flow.Screen);
        }

        // Job 4: the command line's login (what Start does with the flags) names the missing
        // character, or makes one from the user name on a fresh account and plays it;
        // LoginAndPlayAsync does the same in one call.
        [Fact]
        public void AutomaticLoginPlaysACharacterMadeFromTheUserName()
        {
            using var game = new TestGame("bob", "carol");
            game.Bootstrap.Login(game.Website.Url, "bob", "secret", true, "Nobody");
            game.Until(() => !game.Flow.Busy);
            Assert.Contains("No character named 'Nobody' on this account.", game.Screen);
            game.Flow.LogOut();
            game.Bootstrap.Login(game.Website.Url, "bob", "secret", true);
            game.Until(() => InWorld(game));
            Assert.Equal("Bob", game.Flow.Playing.name);
            Assert.Equal("Carol", Wait(game, LoginClient.LoginAndPlayAsync(game.Website.Url, "carol", "secret")).Name);
        }

        // A name made from a user name keeps ASCII letters and digits, starts with a letter, and
        // is 3 to 16 long (the middle of a long one is left out).
        [Fact]
        public void NamesMadeFromUserNamesKeepTheServersRule()
        {
            Assert.Equal("Jo2", LoginClient.NameFor("42 jo.2"));
            Assert.Equal("Sab", LoginClient.NameFor("åsa_b"));
            Assert.Equal("xxx", LoginClient.NameFor("ü"));
            Assert.Equal("Annamarilundqvis", LoginClient.NameFor("AnnaMariaKristinaLundqvis"));
        }

        // Job 5: when the link drops, the game shows Reconnecting and comes back into the world.
        [Fact]
        public void ADroppedLinkReconnectsIntoTheWorld()
        {
            using var game = new TestGame("alice");
            game.EnterWorld("alice", "Alda");
            game.Until(() => game.Website.Kick("alice"));
            game.Until(() => game.Flow.Screen == CharacterScreen.Reconnecting);
            Assert.True(game.Flow.Busy);
            Assert.Contains("Connection lost.", game.Screen);
            game.Until(() => InWorld(game));
        }

        // While the server still reports the account online (409) the game retries after 1, 2, 4
        // and 4 seconds, and logs out 30 seconds after the drop.
        [Fact]
        public void ReconnectRetriesConflictsWithBackOffAndGivesUpAfterThirtySeconds()
        {
            using var game = new TestGame("alice");
            game.LogIn("alice");
            game.Do("type Name Alda");
            game.Do("click Create");
            game.Until(() => !game.Flow.Busy);
            LoginBundle spare = Wait(game, LoginClient.PlayAsync(game.Flow.Account, game.Flow.Selected));
            game.Do("click Play");
            game.Until(() => InWorld(game));
            game.Until(() => game.Website.Kick("alice"));
            // A second link keeps the account online, as a dropped one the server has not noticed yet.
            using NativeSession stale = NativeSession.Connect(spare);
            using var http = new HttpClient();
            string play = $"{{\"session\":\"{game.Flow.Account.Session}\",\"content_hash\":\"{game.Flow.Account.ContentHash}\",\"character_id\":{game.Flow.Playing.id}}}";
            Assert.True(SpinWait.SpinUntil(() => (int)http.PostAsync(game.Website.Url + "/play", new StringContent(play)).Result.StatusCode == 409, 10000));

            game.Until(() => game.Flow.ReconnectConflicts == 1);
            Assert.Contains("Reconnecting... This account is already online.", game.Screen);
            Assert.Contains("The server still reports you online (1×).", game.Screen);
            foreach (float delay in new[] { 1f, 2f, 4f, 4f })
            {
                int conflicts = game.Flow.ReconnectConflicts;
                Player.AdvanceClock(delay - 0.5f);
                game.Frames(5);
                Assert.False(game.Flow.Busy);
                Assert.Equal(conflicts, game.Flow.ReconnectConflicts);
                Player.AdvanceClock(0.5f);
                game.Frames(1);
                Assert.True(game.Flow.Busy);
                game.Until(() => game.Flow.ReconnectConflicts == conflicts + 1);
            }
            Player.AdvanceClock(20f);
            Assert.Contains("Could not reconnect within 30 seconds. Please log in again.", game.Do("wait 1"));
            Assert.Equal(CharacterScreen.Login, game.Flow.Screen);
        }

        // A refusal other than 409 or 5xx (here the character was deleted meanwhile) logs out at once.
        [Fact]
        public void AReconnectRefusedForAnotherReasonLogsOut()
        {
            using var game = new TestGame("alice");
            game.EnterWorld("alice", "Alda");
            Wait(game, LoginClient.DeleteCharacterAsync(game.Flow.Account, game.Flow.Playing.id));
            game.Until(() => game.Website.Kick("alice"));
            game.Until(() => game.Flow.Screen == CharacterScreen.Login);
            Assert.Contains("Could not reconnect: No such character.", game.Screen);
        }
    }
}

using System.Linq;
using Mmo.Game;
using Mmo.Native;
using Xunit;

namespace Mmo.Tests
{
    public class ChatTests
    {
        /// <summary>Enter opens the chat, the text is typed, Enter sends it.</summary>
        internal static void Say(TestGame game, string text)
        {
            game.Do("key enter");
            game.Do("type Chat " + text);
            game.Do("key enter");
        }

        // Job 13: Enter opens the chat and sends; /s /z /w /r reach their channels; refusals and
        // usage lines show as system lines, and a refused command stays in the field.
        [Fact]
        public void EnterSendsOnEachChannelAndRefusalsShowAsSystemLines()
        {
            using var game = new TestGame("alice");
            game.EnterWorld("alice", "Alda");
            Say(game, "hello all");
            Say(game, "/s hello again");
            Say(game, "/z anyone");
            Say(game, "/w Mira hi");
            game.Until(() => game.Screen.Contains("Mira whispers: Hello, Alda!"));
            Say(game, "/r thanks");
            Say(game, "/p team");
            Say(game, "/w Oskar hi");
            game.Until(() => game.Screen.Contains("[System] That player is not online."));
            string screen = game.Screen;
            foreach (string line in new[] { "[Say] Alda: hello all", "[Say] Alda: hello again", "[Zone] Alda: anyone",
                "To Mira: hi", "To Mira: thanks", "[System] You are not in a party. Use /invite NAME first." })
                Assert.Contains(line, screen);
            Say(game, "/w Mira");
            Assert.Contains("[System] Use /w NAME text.", game.Screen);
            Assert.Contains("Chat: /w Mira_", game.Screen);
        }

        // ChatPanel's parsing: usage lines for malformed commands, the help for an unknown verb, the
        // length limit; /r only after a whisper came in (not one's own echo); the zone's cost.
        [Fact]
        public void ChatCommandsAreParsedAndRefusedByTheirRules()
        {
            using var game = new TestGame("alice");
            game.EnterWorld("alice", "Alda");
            var chat = new ChatPanel();
            chat.Refresh(game.Session);
            foreach (string command in new[] { "/r hi", "/w Mira", "/leave now", "/kick two words", "/friend", "   ", new string('a', 201) })
                Assert.False(chat.Submit(command));
            Assert.Equal(new[] { "No whisper to reply to yet.", "Use /w NAME text.", "Use /leave without a name.",
                "Use /kick NAME.", "Use /friend NAME.", "Messages must be 1–200 UTF-8 bytes.", "Messages must be 1–200 UTF-8 bytes." },
                chat.Lines.Select(l => l.Replace("[System] ", "")));
            Assert.False(chat.Submit("/x"));
            Assert.StartsWith("[System] Social: /invite NAME", chat.Lines[^1]);
            Assert.True(chat.Submit("/ignore Mira")); // she does not answer
            Assert.True(chat.Submit("/w Mira hi"));
            chat.Refresh(game.Session);
            Assert.Null(chat.LastWhisperer);
            Assert.True(chat.Submit("/unignore Mira"));
            Assert.True(chat.Submit("/w Mira hi"));
            chat.Refresh(game.Session);
            Assert.Equal("Mira", chat.LastWhisperer);
            Assert.True(chat.Submit("/r again"));
            Assert.True(chat.Submit("/z one"));
            Assert.True(chat.Submit("/z two")); // 10 messages at once, a zone one costs 5
            chat.Refresh(game.Session);
            Assert.Contains("To Mira: again", chat.Lines);
            Assert.Equal("[System] Too fast. Wait before sending again (Zone costs five messages).", chat.Lines[^1]);
        }

        // Job 14: O opens the social panel; Tobin is invited and kicked; friends with their zones;
        // Mira's party invitation accepted, the party left; Ivo ignored.
        [Fact]
        public void TheSocialPanelRunsThePartyFriendsAndIgnoreList()
        {
            using var game = new TestGame("alice");
            game.EnterWorld("alice", "Alda");
            game.Do("key o");
            Assert.Contains("Not in a party.", game.Screen);
            game.Do("click Invite");
            game.Do("type Name Tobin");
            game.Do("key enter");
            game.Until(() => game.Screen.Contains("[System] Tobin joined your party."));
            Assert.Contains("Alda (leader)", game.Screen);
            game.Do("click Kick");
            game.Until(() => game.Screen.Contains("[System] Tobin was removed from the party."));
            Say(game, "/friend Oskar");
            Say(game, "/friend Mira");
            game.Until(() => game.Screen.Contains("Mira · Town\n") && game.Screen.Contains("Oskar · Offline"));
            Assert.True(game.Screen.IndexOf("Mira · Town") < game.Screen.IndexOf("Oskar · Offline"));
            Say(game, "/w Mira party");
            game.Until(() => game.Screen.Contains("Mira invited you to a party."));
            game.Do("click Accept");
            game.Until(() => game.Screen.Contains("Mira (leader)"));
            Say(game, "/leave");
            game.Until(() => game.Screen.Contains("[System] You left the party."));
            Assert.Contains("Not in a party.", game.Screen);
            game.Do("click Ignored");
            game.Do("click Ignore");
            game.Do("type Name Ivo");
            game.Do("click Ignore");
            game.Until(() => game.Session.IgnoredCount == 1);
            game.Frames(1);
            Assert.Contains("  Ivo\n", game.Screen);
        }

        // Social refusals carry the name; a declined or changed invitation is not answered blind;
        // a name that cannot be sent keeps the entry open; Escape closes the panel but never opens
        // it, and an open trade closes it.
        [Fact]
        public void SocialRefusalsAndPanelKeysFollowTheirRules()
        {
            using var game = new TestGame("alice");
            game.EnterWorld("alice", "Alda");
            Say(game, "/invite Nobody");
            Say(game, "/invite Alda");
            Say(game, "/kick Tobin");
            game.Until(() => game.Screen.Contains("[System] That player is not in the party. (Tobin)"));
            Assert.Contains("[System] No character has that name. (Nobody)", game.Screen);
            Assert.Contains("[System] You cannot do that to yourself. (Alda)", game.Screen);
            var social = new SocialPanel();
            string system = null;
            social.SystemMessage += text => system = text;
            social.Refresh(game.Session);
            Say(game, "/w Mira party");
            social.Refresh(game.Session);
            Assert.Equal("Mira", social.IncomingInvite);
            social.RespondInvite(SocialAction.Decline, "Mira");
            social.Refresh(game.Session);
            Assert.Equal("", social.IncomingInvite);
            social.RespondInvite(SocialAction.Accept, "Mira");
            Assert.Equal("The party invitation changed. Review the current invitation first.", system);
            Assert.Equal(0, game.Session.PartyCount);

            social.HandleKeys(false, false, true, false, false);
            Assert.False(social.Open);
            social.HandleKeys(true, false, false, false, false);
            social.BeginNameEntry();
            social.HandleKeys(false, true, false, false, false);
            Assert.True(social.EditingName);
            Assert.StartsWith("Social action could not be sent.", system);
            social.HandleKeys(false, false, true, false, false);
            Assert.False(social.EditingName);
            Assert.True(social.Open);
            social.HandleKeys(false, false, false, false, true);
            Assert.False(social.Open);
        }
    }
}

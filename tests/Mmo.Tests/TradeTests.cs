using Mmo.Game;
using UnityEngine.StandIn;
using Xunit;

namespace Mmo.Tests
{
    public class TradeTests
    {
        // Job 12: T invites the target (Mira); an amount of coins and the staff are offered, the
        // coins withdrawn, and both accept: the staff goes, her coat comes.
        [Fact]
        public void TradingWithTheTargetOffersWithdrawsAndAccepts()
        {
            using var game = new TestGame("alice");
            game.EnterWorld("alice", "Alda");
            game.Do("key tab");
            game.Do("key t");
            game.Until(() => game.Screen.Contains("Trade with player 2"));
            game.Do("click Offer"); // the coins: stackable, so an amount is asked
            game.Do("type Amount 30");
            game.Do("click Offer amount");
            game.Do("click Offer#3"); // the Ember Staff
            game.Until(() => game.Screen.Contains("Coins × 30") && game.Screen.Contains("revision 3"));
            game.Do("click Withdraw");
            game.Until(() => !game.Screen.Contains("Coins × 30"));
            game.Do("click Accept");
            game.Until(() => game.Screen.Contains("Trade done."));
            string screen = game.Screen;
            Assert.Contains("Coins × 200", screen);
            Assert.DoesNotContain("Ember Staff", screen);
            Assert.Equal(2, screen.Split("Leather Coat · Armour").Length - 1);
        }

        // Job 12: Mira's invitation is declined, lapses unanswered after 30 seconds, or is
        // accepted and then the trade cancelled.
        [Fact]
        public void AnIncomingInvitationIsDeclinedLapsesOrAcceptedAndCancelled()
        {
            using var game = new TestGame("alice");
            game.EnterWorld("alice", "Alda");
            ChatTests.Say(game, "/w Mira trade");
            game.Until(() => game.Screen.Contains("Player 2 invited you to trade."));
            game.Do("click Decline");
            Assert.Contains("Trade invite declined.", game.Screen);
            Assert.Equal(0u, game.Session.TradeInvite);
            ChatTests.Say(game, "/w Mira trade");
            game.Until(() => game.Screen.Contains("Player 2 invited you to trade."));
            Player.AdvanceClock(31);
            game.Frames(1);
            Assert.DoesNotContain("Player 2 invited you to trade.", game.Screen);
            Assert.Equal(0u, game.Session.TradeInvite);
            ChatTests.Say(game, "/w Mira trade");
            game.Until(() => game.Screen.Contains("Player 2 invited you to trade."));
            game.Do("click Accept");
            game.Until(() => game.Screen.Contains("Trade with player 2"));
            game.Do("click Cancel");
            game.Until(() => game.Screen.Contains("Trade cancelled."));
            Assert.False(game.Session.TryGetTrade(out _));
        }

        // EconomyPanel: an amount from 1 to the stack; an offer pending until the core shows it;
        // a changed offer or invitation is not accepted blind.
        [Fact]
        public void EconomyPanelKeepsOffersAndAcceptsToItsRules()
        {
            using var game = new TestGame("alice");
            game.EnterWorld("alice", "Alda");
            var economy = new EconomyPanel();
            ChatTests.Say(game, "/w Mira trade");
            game.Until(() => game.Session.TradeInvite == 2);
            economy.Refresh(game.Session, 0);
            economy.AcceptInvite(0, 3);
            Assert.Equal("The invitation changed. Review the current invitation first.", economy.Message(0));
            economy.AcceptInvite(0, 2);
            economy.Refresh(game.Session, 0);
            Assert.True(economy.TradeOpen);
            economy.SelectOffer(1, 0); // 200 coins
            foreach (string wrong in new[] { "0", "201", "x" })
            {
                economy.Amount = wrong;
                Assert.False(economy.ValidAmount);
            }
            economy.Amount = "200";
            Assert.True(economy.ValidAmount);
            economy.SubmitAmount(0);
            Assert.True(economy.OfferPending);
            economy.Refresh(game.Session, 0);
            Assert.False(economy.OfferPending);
            economy.SelectOffer(1, 0); // the same amount again: nothing to send, the box closes
            economy.SubmitAmount(0);
            Assert.False(economy.EditingAmount);
            economy.Accept(0, economy.Trade.revision - 1, 2);
            Assert.Equal("The offer changed. Review it before accepting.", economy.Message(0));
            Assert.False(economy.PendingAccept);
            economy.Accept(0);
            Assert.True(economy.PendingAccept);
        }
    }
}

using Mmo.Game;
using Mmo.Native;
using Unity.Mathematics;
using Xunit;

namespace Mmo.Tests
{
    public class TownTests
    {
        // Job 10: F beside the vendor opens it; Buy, Sell and R change the coins and potions the HUD shows.
        [Fact]
        public void AtTheVendorBuyingSellingAndUsingAPotionChangeCoinsAndPotions()
        {
            using var game = new TestGame("alice");
            game.EnterWorld("alice", "Alda");
            game.WalkTo(512, 520);
            game.Do("key f");
            game.Frames(1);
            Assert.Contains("Healing Potion · 10 coins", game.Screen);
            game.Do("click Buy");
            game.Until(() => game.Screen.Contains("Coins 190 · Potions 6"));
            game.Do("click Sell#2"); // the Ember Staff, for 40
            game.Until(() => game.Screen.Contains("Coins 230 · Potions 6"));
            Assert.DoesNotContain("Ember Staff · sells", game.Screen);
            game.Do("key r");
            game.Until(() => game.Screen.Contains("Coins 230 · Potions 5 · next potion in"));
        }

        // Job 10: the archer's bounty, finished in the Ashen Wilds, is claimed at the board for its
        // reward; the progress tracks (job 11) show what the kill and the claim brought.
        [Fact]
        public void ABountyFinishedInTheAshenWildsIsClaimedAtTheBoard()
        {
            using var game = new TestGame("alice");
            game.EnterWorld("alice", "Alda");
            Cross(game, 1, 1);
            game.WalkTo(515, 500);
            game.WalkTo(538, 500);
            game.Do("key tab"); // the Ashen Archer, the nearest
            game.Until(() => { game.Do("key 1"); return game.Session.TryGetBounty(1, out MmoBounty b) && b.progress == 1; });
            game.WalkTo(515, 500);
            game.WalkTo(500, 512);
            Cross(game, -1, 0);
            game.WalkTo(503, 512);
            game.Do("key f");
            game.Frames(1);
            Assert.Contains("Silence the Archer · 1 / 1", game.Screen);
            game.Do("click Claim");
            game.Until(() => game.Screen.Contains("[System] Bounty complete: Silence the Archer."));
            Assert.Contains("Coins 260", game.Screen);
            game.Until(() => game.Screen.Contains("Silence the Archer · 1 / 1 · claimed"));
            game.Do("key i");
            game.Frames(1);
            Assert.Contains("Character · Level 2 · 150 / 200 · 75%", game.Screen); // 50 for the kill, 200 for the bounty
            Assert.Contains("Staff Mastery · Level 1 · 50 / 60 · 83%", game.Screen);
        }

        // TownPanel's own checks: enough coins, one request at a time (until the inventory answers),
        // no claim of an unfinished bounty at the board.
        [Fact]
        public void TownPanelRefusesWhatItsRulesForbid()
        {
            using var game = new TestGame("alice");
            game.EnterWorld("alice", "Alda");
            TownPanel town = game.Bootstrap.Town;
            game.WalkTo(512, 520);
            game.Frames(1);
            Assert.False(town.Buy(1, 21)); // 210 coins
            Assert.True(town.Buy(1, 20));
            Assert.False(town.Buy(1, 1)); // until the inventory shows the first
            game.Frames(1);
            Assert.Equal((0u, 25u), (town.Coins, town.PotionCount));
            Assert.True(town.Sell(2, 25));
            game.WalkTo(503, 512);
            game.Frames(1);
            town.Claim(0);
            Assert.False(town.ClaimPending);
        }

        // Job 11: I lists the items with slot and bonuses, equips and unequips, and shows the progress tracks.
        [Fact]
        public void TheInventoryEquipsAndUnequipsAndShowsBonusesAndProgress()
        {
            using var game = new TestGame("alice");
            game.EnterWorld("alice", "Alda");
            game.Do("key i");
            game.Frames(1);
            string screen = game.Screen;
            Assert.Contains("Ember Staff · Weapon · +15% damage", screen);
            Assert.Contains("Swift Charm · Trinket · +10 health · −10% cooldowns", screen);
            Assert.Contains("Trinket: empty", screen);
            Assert.Contains("Character · Level 1 · 0 / 100 · 0%", screen);
            Assert.Contains("Staff Mastery · Level 1 · 0 / 60 · 0%", screen);
            game.Do("click Equip#3"); // the Swift Charm
            game.Until(() => game.Screen.Contains("Trinket: Swift Charm"));
            Assert.Contains("−10% cooldowns · worn", game.Screen);
            Assert.Contains("Health 200 / 210", game.Screen);
            game.Session.TryGetCharacter(out MmoCharacter worn);
            Assert.Equal(10u, worn.cooldown_percent);
            game.Do("click Unequip");
            game.Until(() => game.Screen.Contains("Trinket: empty"));
        }

        /// <summary>Walks along x through the portal until the zone changes.</summary>
        internal static void Cross(TestGame game, float x, int zone)
        {
            game.Sync.MoveOverride = new float2(x, 0);
            game.Until(() => game.Sync.Zone == zone);
            game.Sync.MoveOverride = null;
        }
    }
}

/*
 * Checks what survives the LootManager death wipes. The full wipe keeps items lying wholly inside
 * the pocket, plus the melee and passive slots. The backpack-only wipe keeps the pocket and leaves
 * worn gear alone, and each setting turned off gives up what it kept. Survival is read by
 * comparing the held reference with null after the wipe.
 */
using PerfectRandom.Sulfur.Core;
using Xunit;

namespace SoulPockets.Tests
{
    public class DeathTests : PluginTest
    {
        [Fact]
        public void HardDeathKeepsThePocketThePassivesAndTheMelee()
        {
            var gem = Put("Gem", 0, 7);
            // A 2x1 bar at (0,5) covers (0,5) and (1,5), both inside the default pocket of columns
            // 0-1 and rows 5-7.
            var bar = Put("Bar", 0, 5, 2, 1);
            var rock = Put("Rock", 4, 0);
            var knife = Wear("Knife", InventorySlot.BasicMelee);
            var ring = Wear("Ring", InventorySlot.PassiveEnhancement1);
            var gun = Wear("Gun", InventorySlot.Weapon1);
            int mark = Mark();
            Loot.ClearBackpackAndPaperdoll();
            Assert.True(gem != null && bar != null && knife != null && ring != null);
            Assert.True(rock == null && gun == null);
            Assert.Same(gem, Grid.GetSlotAt(0, 7).ItemInSlot);
            Assert.Same(knife, Ui.paperdoll.GetSlot(InventorySlot.BasicMelee).ItemInSlot);
            // The four kept items are the gem, the bar, the knife and the ring.
            Assert.Contains("Kept 4 item(s) through death.", LogSince(mark));
        }

        [Fact]
        public void AnItemAcrossThePocketEdgeIsLost()
        {
            // Covering (1,7) and (2,7), the bar reaches into column 2, outside the pocket, so the
            // whole item goes.
            var bar = Put("Bar", 1, 7, 2, 1);
            Loot.ClearBackpackAndPaperdoll();
            Assert.True(bar == null);
            Assert.Null(Grid.GetSlotAt(1, 7).ItemInSlot);
        }

        [Theory]
        [InlineData("1. Passive slots", "KeepOnDeath", InventorySlot.PassiveEnhancement3)]
        [InlineData("3. Melee", "KeepOnDeath", InventorySlot.BasicMelee)]
        [InlineData("4. Soul Pocket", "Enabled", null)]
        public void ASettingTurnedOffLosesWhatItKept(string section, string key, InventorySlot? slot)
        {
            Set(section, key, false);
            // A null slot selects the pocket case, with the gem in pocket cell (0,7).
            var item = slot == null ? Put("Gem", 0, 7) : Wear("Gear", slot.Value);
            Loot.ClearBackpackAndPaperdoll();
            Assert.True(item == null);
        }

        [Fact]
        public void MediumDeathKeepsThePocketAndLeavesTheGearAlone()
        {
            var gem = Put("Gem", 1, 6);
            var rock = Put("Rock", 3, 3);
            var gun = Wear("Gun", InventorySlot.Weapon1);
            Loot.ClearBackpackOnly();
            Assert.True(gem != null && gun != null);
            Assert.True(rock == null);
        }

        [Fact]
        public void AnItemDestroyedOutsideAWipeIsDestroyed()
        {
            // Both items would survive a wipe, so this shows the pocket and the melee slot guard
            // them only against the wipes.
            var gem = Put("Gem", 0, 7);
            var knife = Wear("Knife", InventorySlot.BasicMelee);
            gem.DestroyFromInventory();
            knife.DestroyFromInventory();
            Assert.True(gem == null && knife == null);
            Assert.Null(Grid.GetSlotAt(0, 7).ItemInSlot);
        }
    }
}

using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using UnityEngine;
using Xunit;

namespace SoulPockets.Tests
{
    public class SortTests : PluginTest
    {
        [Fact]
        public void SortLeavesThePocketsItemsAndPacksTheRestAroundThem()
        {
            var gem = Put("Gem", 0, 7);
            var box = Put("Box", 3, 2, 2, 2);
            var rock = Put("Rock", 5, 0);
            var stick = Put("Stick", 1, 1, 1, 3);
            Assert.True(Grid.TrySortInventory(true));
            Assert.Equal(new Vector2Int(0, 7), gem.gridPosition);
            Assert.Equal(new Vector2Int(0, 0), box.gridPosition);
            Assert.Equal(new Vector2Int(2, 0), stick.gridPosition);
            Assert.Equal(new Vector2Int(3, 0), rock.gridPosition);
            // The pocket (columns 0-1, rows 5-7) holds the gem alone.
            for (int x = 0; x < 2; x++)
                for (int y = 5; y < 8; y++)
                    Assert.Equal(x == 0 && y == 7 ? gem : null, Grid.GetSlotAt(x, y).ItemInSlot);
        }

        [Fact]
        public void ASortThatNeedsThePocketsFreeCellsIsTriedAgainTheSameWay()
        {
            // The pocket is columns 0-1 of a 3x3 backpack: with its free cells reserved, the bar that
            // crosses its edge fits nowhere.
            Ui = GameScene.Build(3, 3);
            var bar = Put("Bar", 1, 0, 2, 1);
            var rock = Put("Rock", 2, 2);
            Assert.True(Grid.TrySortInventory(true));
            // Packed along the rows, the direction of the first try, which then turns once.
            Assert.Equal(new Vector2Int(0, 0), bar.gridPosition);
            Assert.Equal(new Vector2Int(2, 0), rock.gridPosition);
            Assert.Equal(SortDirection.Columns, Traverse.Create(Grid).Field("currentSortDirection").GetValue());
        }

        [Fact]
        public void ASortOfAnotherGridIsLeftAlone()
        {
            var stash = new GameObject("Stash", typeof(RectTransform)).AddComponent<ItemGrid>();
            stash.Build(6, 8);
            var gem = InventoryItem.Create("Gem", 1, 1);
            stash.PlaceItem(gem, new Vector2Int(0, 7));
            Assert.True(stash.TrySortInventory(true));
            Assert.Equal(new Vector2Int(0, 0), gem.gridPosition);
            Object.Destroy(stash.gameObject);
        }
    }
}

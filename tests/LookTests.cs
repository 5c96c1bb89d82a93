/*
 * Checks how the open inventory is drawn. Kept cells and gear slots get the teal border that Kept
 * tests for, pocket cells show a marked overlay, and items wholly inside the pocket carry a flame
 * badge. Turning settings off must give back the game's own colors. Each test opens the inventory,
 * which runs a frame, before reading the slots.
 */
using PerfectRandom.Sulfur.Core;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SoulPockets.Tests
{
    public class LookTests : PluginTest
    {
        /// <summary>
        /// These are the gear slots kept under the default settings; Weapon1 is the contrasting
        /// slot that is not kept.
        /// </summary>
        private static readonly InventorySlot[] KeptGear =
        {
            InventorySlot.BasicMelee, InventorySlot.PassiveEnhancement1, InventorySlot.PassiveEnhancement2,
            InventorySlot.PassiveEnhancement3, InventorySlot.PassiveEnhancement4
        };

        [Fact]
        public void TheOpenInventoryShowsThePocketTheKeptGearAndTheBadges()
        {
            var gem = Put("Gem", 0, 7);
            var bar = Put("Bar", 1, 5, 2, 1);
            Open();
            for (int x = 0; x < 6; x++)
                for (int y = 0; y < 8; y++)
                {
                    // Width 2 and height 3 in the bottom left of a 6x8 grid give columns 0-1 and
                    // rows 5-7.
                    bool pocket = x < 2 && y >= 5;
                    Assert.Equal(pocket, Kept(Cell(x, y)));
                    Assert.Equal(pocket, Shown(Cell(x, y), "SoulPockets_Kept"));
                    if (pocket) Assert.True(Painted(Cell(x, y).Find("SoulPockets_Kept").Find("Mark").GetComponent<Image>().sprite));
                }
            foreach (InventorySlot s in KeptGear) Assert.True(Kept(Gear(s)));
            Assert.False(Kept(Gear(InventorySlot.Weapon1)));
            Assert.True(Shown(gem.transform, "SoulPockets_Flame"));
            // The bar at (1,5) spans (1,5) and (2,5), so it crosses the pocket edge and gets no
            // badge.
            Assert.False(Shown(bar.transform, "SoulPockets_Flame"));
            // The badge's top right corner sits inside the gem's, near it.
            var c = new Vector3[4];
            ((RectTransform)gem.transform.Find("SoulPockets_Flame")).GetWorldCorners(c);
            var g = new Vector3[4];
            ((RectTransform)gem.transform).GetWorldCorners(g);
            // Corner 2 from GetWorldCorners is the top right one, and both gaps must lie between 0
            // and 10 units.
            Assert.InRange(g[2].x - c[2].x, 0f, 10f);
            Assert.InRange(g[2].y - c[2].y, 0f, 10f);
        }

        /// <summary>
        /// Scans only the sprite's own rect within its texture and counts any pixel with alpha
        /// above 0.2 as painted; a fully clear sprite gives false.
        /// </summary>
        private static bool Painted(Sprite s)
        {
            for (int x = (int)s.rect.x; x < s.rect.x + s.rect.width; x++)
                for (int y = (int)s.rect.y; y < s.rect.y + s.rect.height; y++)
                    if (s.texture.GetPixel(x, y).a > 0.2f) return true;
            return false;
        }

        [Fact]
        public void SettingsTurnedOffGiveBackTheGamesOwnLook()
        {
            var gem = Put("Gem", 0, 7);
            // These colors are taken before the inventory is opened, from an empty pocket cell and
            // from the gem's cell.
            Color border = Paint(Cell(1, 7), "Border"), empty = Paint(Cell(1, 7), "Background"), used = Paint(Cell(0, 7), "Background");
            Color melee = Paint(Gear(InventorySlot.BasicMelee), "Border");
            Open();
            Set("3. Melee", "KeepOnDeath", false);
            Set("4. Soul Pocket", "Enabled", false);
            // One frame lets the open view pick up the changed settings without reopening it.
            UnityEngine.Object.RunFrame();
            Assert.Equal(border, Paint(Cell(1, 7), "Border"));
            Assert.Equal(empty, Paint(Cell(1, 7), "Background"));
            Assert.Equal(used, Paint(Cell(0, 7), "Background"));
            Assert.Equal(melee, Paint(Gear(InventorySlot.BasicMelee), "Border"));
            // The passive setting stays on, so its slot keeps the teal border.
            Assert.True(Kept(Gear(InventorySlot.PassiveEnhancement1)));
            Assert.False(Shown(Cell(1, 7), "SoulPockets_Kept"));
            Assert.False(Shown(gem.transform, "SoulPockets_Flame"));
        }

        [Theory]
        [InlineData("TopRight", 2, 6, 8, 4, 0, 3)]
        [InlineData("BottomLeft", 4, 3, 8, 0, 5, 3)]
        public void TheCornerAndWidthMoveAndClampTheMarkedCells(string corner, int width, int gridW, int gridH, int x0, int y0, int h)
        {
            Set("4. Soul Pocket", "Corner", corner);
            Set("4. Soul Pocket", "Width", width);
            // The grid is rebuilt so the new size applies. TopRight with width 2 on a 6x8 grid
            // marks columns 4-5 of rows 0-2. BottomLeft with width 4 on a 3-wide grid clamps to 3
            // columns, rows 5-7.
            Ui = GameScene.Build(gridW, gridH);
            Open();
            int w = System.Math.Min(width, gridW);
            for (int x = 0; x < gridW; x++)
                for (int y = 0; y < gridH; y++)
                    Assert.Equal(x >= x0 && x < x0 + w && y >= y0 && y < y0 + h, Kept(Cell(x, y)));
        }
    }
}

/*
 * Works out where the Soul Pocket lies in the player's backpack and whether an item sits wholly
 * inside it. TryGetZone turns the config into a rectangle sized to the grid's current dimensions,
 * and IsInside tests an item against that rectangle. LearnOrientation records once whether row 0
 * is drawn at the top, which TryGetZone reads. A postfix on InventoryUI.SetState has KeptLook set
 * up the visuals each time the inventory's state is set.
 */
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using HarmonyLib;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace LorbeRa.SoulPockets
{
    internal static class SoulPocketZone
    {
        // null until an inventory grid has been seen; then whether row 0 is drawn at the top.
        internal static bool? RowZeroIsTop;
        internal static void Apply()
        {
            Common.ModPlugin.Patch(
                typeof(SoulPocketZone),
                typeof(InventoryUI), nameof(InventoryUI.SetState),
                new[] { typeof(UIState) },
                postfix: nameof(SetState_Postfix));
            KeptLook.ApplyPatches();
        }

        private static void SetState_Postfix(InventoryUI __instance)
        {
            // A failure is logged as a warning on every call and does not stop SetState.
            try { KeptLook.Ensure(__instance); }
            catch (Exception e) { Common.ModPlugin.Log.LogWarning("Soul Pocket look setup failed: " + e.Message); }
        }

        internal static ItemGrid Backpack => StaticInstance<UIManager>.Instance?.PlayerBackpackGrid;

        // The zone from config against this grid's live size, clamped so it always fits.
        internal static bool TryGetZone(ItemGrid grid, out RectInt zone)
        {
            zone = default;
            if (grid == null) { return false; }
            Vector2Int size = grid.gridSize;
            if (size.x <= 0 || size.y <= 0) { return false; }

            // A 4-wide setting on a 3-wide grid gives w 3, so the zone always fits.
            int w = Mathf.Clamp(Plugin.PocketWidth.Value, 1, size.x);
            int h = Mathf.Clamp(Plugin.PocketHeight.Value, 1, size.y);
            string corner = (Plugin.PocketCorner.Value ?? "BottomLeft").ToLowerInvariant();
            bool left = !corner.Contains("right");
            bool bottom = !corner.Contains("top");

            // Until the orientation is known, row 0 is taken to be the top row.
            bool rowZeroIsTop = RowZeroIsTop.GetValueOrDefault(true);
            int x = left ? 0 : size.x - w;
            // The pocket starts at row 0 when exactly one of bottom and rowZeroIsTop holds: for
            // BottomLeft on an 8-row grid with row 0 on top and h 3, y is 5, covering rows 5 to 7.
            int y = bottom ^ rowZeroIsTop ? 0 : size.y - h;
            zone = new RectInt(x, y, w, h);
            return true;
        }

        internal static bool IsInside(InventoryItem item)
        {
            if (!Plugin.PocketEnabled.Value || item == null) { return false; }
            // Equipped items are never in the pocket.
            if (item.paperdollSlot != null) { return false; }
            ItemGrid grid = Backpack;
            if (grid == null || item.ContainingGrid != grid) { return false; }
            if (!TryGetZone(grid, out RectInt z)) { return false; }
            Vector2Int min = item.gridPosition;
            Vector2Int size = item.InventorySize;
            // The zone's max edges are exclusive: in a zone spanning x 0 to 2, an item at x 1 that
            // is one cell wide ends at 2 and fits, while a two-wide one ends at 3 and does not.
            return min.x >= z.xMin && min.y >= z.yMin
                && min.x + size.x <= z.xMax && min.y + size.y <= z.yMax;
        }

        // "Top" and "bottom" are named by what the game draws, not by array index: the drawn positions
        // of the first and last rows decide which end of the array the top row is at.
        internal static void LearnOrientation(ItemGrid grid)
        {
            if (RowZeroIsTop.HasValue || grid == null) { return; }
            GridSlotVisual row0 = grid.GetSlotAt(0, 0)?.visual;
            GridSlotVisual topRow = grid.GetSlotAt(0, grid.gridSize.y - 1)?.visual;
            // A one-row grid gives the same slot twice and decides nothing, so a later call tries
            // again.
            if (row0 == null || topRow == null || row0 == topRow) { return; }
            RowZeroIsTop = row0.transform.position.y > topRow.transform.position.y;
            Common.ModPlugin.Log.LogInfo("Soul Pocket: backpack row 0 is the " + (RowZeroIsTop.Value ? "top" : "bottom") + " row.");
        }
    }
}

/*
 * Patches three steps of the game's sort so a backpack sort leaves Soul Pocket items in place.
 * Sort_Prefix arms the state when the backpack is sorted, and Items_Postfix then lifts the
 * pocket's items into keep. Pack_Prefix stamps their cells, plus the pocket's empty cells on the
 * first attempt, and Sort_Postfix retries a failed sort once by calling TrySortInventory again,
 * which re-enters the prefix with retrying set. The fields are thread-static, so only patches
 * running on the same thread share them, and active is cleared in a finally.
 */
using PerfectRandom.Sulfur.Core.Items;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LorbeRa.SoulPockets
{
    // Sorting the backpack may not reshuffle the Soul Pocket's occupants.
    //
    // Items fully inside the pocket are taken out of the sort list, and their cells are marked as taken
    // in the packing grid, so the sort works around them. On the first attempt the pocket's free cells
    // are reserved as well; if that sort fails, it is retried once without the reservation.
    internal static class PocketSort
    {
        /// <summary>
        /// Set only while the backpack is being sorted; the other patches do nothing without it.
        /// </summary>
        [ThreadStatic] private static bool active;
        [ThreadStatic] private static bool reserveEmpty;
        [ThreadStatic] private static bool retrying;
        /// <summary>
        /// The first sort item, used as the filler when no item is kept in the pocket.
        /// </summary>
        [ThreadStatic] private static InventoryItem anyItem;
        [ThreadStatic] private static List<InventoryItem> keep;

        internal static void Apply()
        {
            Type t = typeof(PocketSort);
            Common.ModPlugin.Patch(t, typeof(ItemGrid), "TrySortInventory", new[] { typeof(bool) },
                nameof(Sort_Prefix), nameof(Sort_Postfix));
            Common.ModPlugin.Patch(t, typeof(ItemGrid), "CreateSortItems", Type.EmptyTypes, null, nameof(Items_Postfix));
            Common.ModPlugin.Patch(t, typeof(ItemGrid), "TryPackRecursive", null,
                nameof(Pack_Prefix), null);
        }

        private static void Sort_Prefix(ItemGrid __instance, out object __state)
        {
            __state = null;
            // Cleared on every sort, so a sort of another grid never acts on state left by the
            // backpack.
            active = false;
            if (!Plugin.PocketEnabled.Value || __instance == null
                || __instance != SoulPocketZone.Backpack) { return; }

            active = true;
            // On the nested retry call retrying is true, so reserveEmpty becomes false and that
            // call cannot retry again.
            reserveEmpty = !retrying; // the retry runs without the pocket's free cells reserved
            keep = new List<InventoryItem>();

            // The direction is saved so the retry sorts the same way as the first attempt.
            __state = Traverse.Create(__instance).Field("currentSortDirection").GetValue();
        }

        private static void Sort_Postfix(ItemGrid __instance, bool sortFromTop, ref bool __result, object __state)
        {
            if (!active) { return; }
            try
            {
                // A retry happens only after a failed first attempt with the reservation on, and
                // only if the direction could be read.
                if (!__result && reserveEmpty && __state != null)
                {
                    Traverse.Create(__instance).Field("currentSortDirection").SetValue(__state);
                    retrying = true;
                    try { __result = __instance.TrySortInventory(sortFromTop); }
                    finally { retrying = false; }
                }
                if (keep != null && keep.Count > 0) { Common.ModPlugin.InfoOnce("sort", $"Sort: left {keep.Count} item(s) in the Soul Pocket where they were."); }
                return;
            }
            catch (Exception e) { Common.ModPlugin.WarnOnce("Soul Pocket sort retry failed", e); return; }
            finally { active = false; }
        }

        // Takes the pocket's items out of the list the sort will place.
        private static void Items_Postfix(ItemGrid __instance, List<SortItem> __result)
        {
            if (!active || __result == null || __instance != SoulPocketZone.Backpack) { return; }
            keep = new List<InventoryItem>();
            // Read before any removal, so this may be an item that ends up in keep.
            anyItem = __result.Count > 0 ? __result[0].Item : null;
            // Walking backwards keeps RemoveAt from shifting entries still to be checked.
            for (int i = __result.Count - 1; i >= 0; i--)
            {
                if (SoulPocketZone.IsInside(__result[i].Item))
                {
                    keep.Add(__result[i].Item);
                    __result.RemoveAt(i);
                }
            }
        }

        // Runs on the first step of the packing: marks the kept items' cells as taken and, on the first
        // attempt, fills the pocket's free cells with a placeholder item so nothing else is placed there.
        private static void Pack_Prefix(ItemGrid __instance, int itemIndex, InventoryItem[,] grid)
        {
            // Only the call for item 0 sets up the grid, so the recursion's later steps do not
            // repeat it.
            if (!active || itemIndex != 0 || grid == null || __instance != SoulPocketZone.Backpack) { return; }
            try
            {
                InventoryItem filler = null;
                if (keep != null)
                {
                    foreach (InventoryItem it in keep)
                    {
                        filler = filler ?? it;
                        Vector2Int pos = it.gridPosition;
                        Vector2Int size = it.InventorySize;
                        for (int x = pos.x; x < pos.x + size.x; x++)
                        {
                            for (int y = pos.y; y < pos.y + size.y; y++)
                            {
                                if (x >= 0 && y >= 0 && x < grid.GetLength(0) && y < grid.GetLength(1))
                                {
                                    grid[x, y] = it;
                                }
                            }
                        }
                    }
                }

                if (!reserveEmpty || !SoulPocketZone.TryGetZone(__instance, out RectInt zone)) { return; }
                // With no kept items, the first sort item fills the reserved cells instead.
                filler = filler ?? anyItem;
                // An empty backpack has no filler, and then no cells are reserved.
                if (filler == null) { return; }
                for (int x = zone.xMin; x < zone.xMax; x++)
                {
                    for (int y = zone.yMin; y < zone.yMax; y++)
                    {
                        // Only empty cells are filled, so the kept items' cells keep their own
                        // item.
                        if (x < grid.GetLength(0) && y < grid.GetLength(1) && grid[x, y] == null)
                        {
                            grid[x, y] = filler;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Common.ModPlugin.WarnOnce("Soul Pocket sort setup failed", e);
            }
        }
    }
}

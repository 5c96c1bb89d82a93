/*
 * Checks every item that Sulfur tries to destroy during a death wipe against the rules registered
 * through Apply. The first rule that returns true keeps the item and adds to a counter. End logs
 * that count and clears the flag. InSlot is a helper for writing rules that go by an item's
 * paperdoll slot.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using UnityEngine;

namespace LorbeRa.Common
{
    // Keeps chosen items on death by vetoing their DestroyFromInventory() during
    // the wipe pass that Sulfur runs on death. Harmony patches are permanent, but
    // the veto only arms while that pass is running, so ordinary item removal
    // is never affected.
    //
    // The anchors are LootManager.ClearBackpackAndPaperdoll/ClearBackpackOnly:
    // the veto is armed on entry and disarmed on exit, even if they throw.
    internal static class DeathKeep
    {
        /// <summary>
        /// Rules are asked in the order they were added, and the same rule may be added more than
        /// once; the name only labels warning messages.
        /// </summary>
        private static readonly List<(string Name, Func<InventoryItem, bool> Keep)> rules =
            new List<(string, Func<InventoryItem, bool>)>();
        private static bool patched;
        private static bool wiping;
        private static int kept;

        internal static void Apply(string name, Func<InventoryItem, bool> keep)
        {
            rules.Add((name, keep));
            // Each call adds its rule, but only the first call installs the three patches, so
            // later rules share the same hooks.
            if (patched) return; // the patch is permanent once installed
            patched = true;

            var type = typeof(DeathKeep);
            ModPlugin.Patch(type, typeof(LootManager), "ClearBackpackAndPaperdoll", Type.EmptyTypes, "Begin", null, "End");
            ModPlugin.Patch(type, typeof(LootManager), "ClearBackpackOnly", Type.EmptyTypes, "Begin", null, "End");
            ModPlugin.Patch(type, typeof(InventoryItem), "DestroyFromInventory", Type.EmptyTypes, "Destroy_Prefix");
        }

        private static void Begin() { wiping = true; kept = 0; }

        /// <summary>
        /// Harmony passes in the exception that was thrown, or null if none was; returning it
        /// unchanged rethrows it, so a failed wipe still fails, but only after wiping has been
        /// cleared.
        /// </summary>
        private static Exception End(Exception __exception)
        {
            if (wiping && kept > 0) ModPlugin.Log.LogInfo($"Kept {kept} item(s) through death.");
            wiping = false;
            return __exception;
        }

        // Returning false skips the original call, so a kept item is not destroyed.
        private static bool Destroy_Prefix(InventoryItem __instance)
        {
            if (!wiping || __instance == null) return true;
            // The first rule that matches decides, and later rules are not asked; a rule that
            // throws is logged and counted as no match, so the next rule still runs.
            foreach (var (name, keep) in rules)
            {
                try
                {
                    if (keep(__instance)) { kept++; return false; }
                }
                catch (Exception e)
                {
                    ModPlugin.Log.LogWarning($"{name} check failed: {e.Message}");
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true if the slot type matches or if the exact slot's name starts with the
        /// prefix, compared case-sensitively; an item without a paperdoll slot never matches.
        /// </summary>
        internal static bool InSlot(InventoryItem item, SlotType type, string slotNamePrefix)
        {
            var slot = item?.paperdollSlot;
            if (slot == null) return false;
            return slot.slotType == type ||
                   slot.exactSlot.ToString().StartsWith(slotNamePrefix, StringComparison.Ordinal);
        }
    }
}

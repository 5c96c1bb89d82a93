/*
 * Counts an equipped slot as passive when it is an accessory slot or its exact slot name starts
 * with PassiveEnhancement; a null slot never counts.
 */
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using System;

namespace LorbeRa.SoulPockets
{
    internal static class SafePocket
    {
        internal static bool IsPassiveSlot(PaperdollSlot slot)
        {
            if (slot == null) { return false; }
            return slot.slotType == SlotType.Accessory || slot.exactSlot.ToString().StartsWith("PassiveEnhancement", StringComparison.Ordinal);
        }
    }
}

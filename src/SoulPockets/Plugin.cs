/*
 * Binds the mod's settings, installs the pocket and sort patches, then registers three death-keep
 * rules, each made of a label and a test run on each item. The settings are bound first because
 * the patches and the rule tests read them, and the tests read each entry's Value on every call,
 * so they follow the current setting rather than the one seen at load.
 */
using BepInEx;
using BepInEx.Configuration;
using PerfectRandom.Sulfur.Core.UI.Inventory;

namespace LorbeRa.SoulPockets
{
    [BepInPlugin("local.sulfur.soulpockets", "Soul Pockets", "1.0.0")]
    public class Plugin : Common.ModPlugin
    {
        internal static ConfigEntry<bool> KeepPassives;
        internal static ConfigEntry<bool> KeepMelee;
        internal static ConfigEntry<bool> PocketEnabled;
        internal static ConfigEntry<int> PocketWidth;
        internal static ConfigEntry<int> PocketHeight;
        internal static ConfigEntry<string> PocketCorner;

        private void Awake()
        {
            Init("local.sulfur.soulpockets");

            KeepPassives = Config.Bind("1. Passive slots", "KeepOnDeath", true,
                "Items in the 4 passive slots are not lost when you die (Hard; Medium already keeps them; Hardcore unchanged).");
            KeepMelee = Config.Bind("3. Melee", "KeepOnDeath", true,
                "The weapon in your melee slot is not lost when you die (Hard; Medium already keeps it; Hardcore unchanged).");

            PocketEnabled = Config.Bind("4. Soul Pocket", "Enabled", true,
                "A glowing 2x3 block of your backpack. Items placed fully inside it come back after death. It costs no space: big items can still sit across it, they just aren't kept.");
            // The 1 to 4 range is the config's own limit; TryGetZone also clamps the size to the
            // live backpack, so a 4-wide pocket on a 3-wide grid becomes 3 wide.
            PocketWidth = Config.Bind("4. Soul Pocket", "Width", 2,
                new ConfigDescription("Width in cells.", new AcceptableValueRange<int>(1, 4)));
            PocketHeight = Config.Bind("4. Soul Pocket", "Height", 3,
                new ConfigDescription("Height in cells.", new AcceptableValueRange<int>(1, 4)));
            // TryGetZone lowercases this and only checks whether it contains right or top, so any
            // other text lands bottom left.
            PocketCorner = Config.Bind("4. Soul Pocket", "Corner", "BottomLeft",
                new ConfigDescription("Which corner of the backpack it sits in.",
                    new AcceptableValueList<string>("BottomLeft", "BottomRight", "TopLeft", "TopRight")));

            SoulPocketZone.Apply();
            PocketSort.Apply();
            // The pocket rule needs no setting check of its own, since IsInside already returns
            // false when the pocket is disabled.
            Common.DeathKeep.Apply("Soul Pocket", item => SoulPocketZone.IsInside(item));
            Common.DeathKeep.Apply("Passive slots", item =>
                KeepPassives.Value && SafePocket.IsPassiveSlot(item.paperdollSlot));
            Common.DeathKeep.Apply("Melee", item =>
                KeepMelee.Value && Common.DeathKeep.InSlot(item, PerfectRandom.Sulfur.Core.SlotType.MeleeWeapon, "BasicMelee"));

            Log.LogInfo("Soul Pockets loaded.");
        }
    }
}

using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Harmony patches and the plug-in's settings are global, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoulPockets.Tests
{
    // Loads the plug-in once for the run, as BepInEx does, from a config file of its own; each test
    // then starts from the default settings and a new 6x8 inventory.
    public abstract class PluginTest
    {
        internal static readonly StringWriter Log = new StringWriter();
        internal static readonly BaseUnityPlugin Plugin;
        // What the settings held straight after the load.
        internal static readonly string Loaded;
        protected InventoryUI Ui;
        protected ItemGrid Grid => Ui.PlayerBackpackGrid;
        protected static LootManager Loot => StaticInstance<LootManager>.Instance;

        static PluginTest()
        {
            Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
            File.WriteAllText(Path.Combine("BepInEx", "config", "local.sulfur.soulpockets.cfg"),
                "[3. Melee]\nKeepOnDeath = false\n\n[4. Soul Pocket]\nWidth = 9\nHeight = 1\nCorner = Middle\n");
            Console.SetOut(Log);
            Plugin = (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(typeof(LorbeRa.SoulPockets.Plugin));
            Loaded = string.Join(" ", Setting<bool>("1. Passive slots", "KeepOnDeath").Value, Setting<bool>("3. Melee", "KeepOnDeath").Value,
                Setting<bool>("4. Soul Pocket", "Enabled").Value, Setting<int>("4. Soul Pocket", "Width").Value,
                Setting<int>("4. Soul Pocket", "Height").Value, Setting<string>("4. Soul Pocket", "Corner").Value);
        }

        protected PluginTest()
        {
            Set("1. Passive slots", "KeepOnDeath", true);
            Set("3. Melee", "KeepOnDeath", true);
            Set("4. Soul Pocket", "Enabled", true);
            Set("4. Soul Pocket", "Width", 2);
            Set("4. Soul Pocket", "Height", 3);
            Set("4. Soul Pocket", "Corner", "BottomLeft");
            Ui = GameScene.Build(6, 8);
        }

        // Binding a key again gives the plug-in's own entry.
        protected static ConfigEntry<T> Setting<T>(string section, string key) => Plugin.Config.Bind(section, key, default(T), "");
        protected static void Set<T>(string section, string key, T value) => Setting<T>(section, key).Value = value;

        protected static int Mark() => Log.GetStringBuilder().Length;
        protected static string LogSince(int mark) => Log.ToString().Substring(mark);

        protected InventoryItem Put(string name, int x, int y, int w = 1, int h = 1)
        {
            InventoryItem item = InventoryItem.Create(name, w, h);
            Assert.True(Grid.PlaceItem(item, new Vector2Int(x, y)));
            return item;
        }

        protected InventoryItem Wear(string name, InventorySlot slot)
        {
            InventoryItem item = InventoryItem.Create(name, 1, 1);
            Ui.paperdoll.GetSlot(slot).PlaceItem(item);
            return item;
        }

        protected void Open()
        {
            Ui.SetState(UIState.Inventory);
            UnityEngine.Object.RunFrame();
        }

        protected Transform Cell(int x, int y) => Grid.GetSlotAt(x, y).visual.transform;
        protected Transform Gear(InventorySlot slot) => Ui.paperdoll.GetSlot(slot).transform;
        protected static Color Paint(Transform slot, string part) => slot.Find(part).GetComponent<Image>().color;

        // The kept border is the Soul Pocket's teal.
        protected static bool Kept(Transform slot)
        {
            Color c = Paint(slot, "Border");
            return c.r == 0.50f && c.g == 0.90f && c.b == 0.84f;
        }

        protected static bool Shown(Transform host, string child)
        {
            Transform t = host.Find(child);
            return t != null && t.gameObject.activeSelf;
        }
    }

    public class LoadTests : PluginTest
    {
        [Fact]
        public void LoadInstallsTheNinePatchesAndReadsTheConfigFile()
        {
            string[] lines = Log.ToString().Split('\n');
            Assert.Equal(9, lines.Count(l => l.Contains("[patch ok]")));
            Assert.DoesNotContain(lines, l => l.Contains("[patch FAILED]"));
            Assert.Contains(lines, l => l.TrimEnd().EndsWith("Soul Pockets loaded."));
            // KeepOnDeath of the passives is missing and keeps its default; Width is clamped to 4;
            // Corner is not in the list and falls back to BottomLeft.
            Assert.Equal("True False True 4 1 BottomLeft", Loaded);
        }
    }
}

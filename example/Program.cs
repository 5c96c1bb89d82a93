// The host's part: loads the plug-in as BepInEx does, builds the player's inventory, puts the items
// in place, opens it, hovers, sorts and dies, printing after each step what a player would see.
//   dotnet run --project example -- [--grid WxH] [--hover X,Y] [--medium] ITEM...
//   ITEM  NAME:X,Y[:WxH]  in the backpack, top left cell at column X, row Y (row 0 on top)
//         NAME:SLOT       worn in the gear slot SLOT (BasicMelee, PassiveEnhancement1, ...)
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

int width = 6, height = 8;
Vector2Int? hover = null;
bool medium = false;
var items = new System.Collections.Generic.List<string>();
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--grid" && i + 1 < args.Length) { var p = Pair(args[++i], 'x'); width = p.x; height = p.y; }
    else if (args[i] == "--hover" && i + 1 < args.Length) hover = Pair(args[++i], ',');
    else if (args[i] == "--medium") medium = true;
    else if (args[i].StartsWith("--")) return Usage();
    else items.Add(args[i]);
}

// BepInEx loads every class that carries BepInPlugin onto a GameObject of its own.
Assembly plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "SoulPockets.dll"));
foreach (Type t in plugin.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
    new GameObject(t.Name).AddComponent(t);

InventoryUI ui = GameScene.Build(width, height);
ItemGrid grid = ui.PlayerBackpackGrid;
foreach (string spec in items)
{
    string[] part = spec.Split(':');
    if (part.Length < 2) return Usage();
    if (Enum.TryParse(part[1], out InventorySlot slot))
    {
        ui.paperdoll.GetSlot(slot).PlaceItem(InventoryItem.Create(part[0], 1, 1));
        continue;
    }
    Vector2Int size = part.Length > 2 ? Pair(part[2], 'x') : new Vector2Int(1, 1);
    if (!grid.PlaceItem(InventoryItem.Create(part[0], size.x, size.y), Pair(part[1], ',')))
        Console.WriteLine($"{part[0]} does not fit at {part[1]}; left out.");
}

ui.SetState(UIState.Inventory);
UnityEngine.Object.RunFrame();
Show("The open inventory");

if (hover != null)
{
    var c = new Vector3[4];
    ((RectTransform)grid.GetSlotAt(hover.Value.x, hover.Value.y).visual.transform).GetWorldCorners(c);
    UIManager.Instance.MousePosition = new Vector2((c[0].x + c[2].x) / 2f, (c[0].y + c[2].y) / 2f);
    UnityEngine.Object.RunFrame();
    Transform note = UIManager.Instance.Canvas.transform.Find("SoulPockets_Note");
    if (note != null && note.gameObject.activeSelf)
        Console.WriteLine($"Hover {hover.Value.x},{hover.Value.y}: note \"{Text(note, "TitleFull")}\" / \"{Text(note, "Flavor")}\"");
    else Console.WriteLine($"Hover {hover.Value.x},{hover.Value.y}: no note shows.");
}

Console.WriteLine("Sort: " + (grid.TrySortInventory(true) ? "sorted." : "failed, nothing moved."));
UnityEngine.Object.RunFrame();
Show("After the sort");

if (medium) StaticInstance<LootManager>.Instance.ClearBackpackOnly();
else StaticInstance<LootManager>.Instance.ClearBackpackAndPaperdoll();
UnityEngine.Object.RunFrame();
Show(medium ? "After death (Medium)" : "After death (Hard)");
return 0;

// The backpack a row a line: [ ] a Soul Pocket cell, a letter an item, * its flame badge, . empty;
// then the gear slots, (kept) where the slot has the kept border.
void Show(string title)
{
    Console.WriteLine(title + ":");
    for (int y = 0; y < grid.gridSize.y; y++)
    {
        string row = "  ";
        for (int x = 0; x < grid.gridSize.x; x++)
        {
            GridSlot s = grid.GetSlotAt(x, y);
            InventoryItem it = s.ItemInSlot;
            Transform badge = it != null ? it.transform.Find("SoulPockets_Flame") : null;
            string cell = (it != null ? it.gameObject.name.Substring(0, 1) : ".") + (badge != null && badge.gameObject.activeSelf ? "*" : " ");
            row += Kept(s.visual.transform) ? "[" + cell + "]" : " " + cell + " ";
        }
        Console.WriteLine(row.TrimEnd());
    }
    foreach (InventorySlot slot in Enum.GetValues<InventorySlot>())
    {
        PaperdollSlot p = ui.paperdoll.GetSlot(slot);
        Console.WriteLine($"  {slot,-20} {(p.ItemInSlot != null ? p.ItemInSlot.gameObject.name : "-"),-8}{(Kept(p.transform) ? " (kept)" : "")}".TrimEnd());
    }
}

// The kept border is the Soul Pocket's teal.
static bool Kept(Transform slot)
{
    Color c = slot.Find("Border").GetComponent<Image>().color;
    return c.r == 0.50f && c.g == 0.90f && c.b == 0.84f;
}

static string Text(Transform note, string part) => note.Find(part).GetComponent<TextMeshProUGUI>().text;

static Vector2Int Pair(string s, char sep)
{
    string[] p = s.Split(sep);
    return new Vector2Int(int.Parse(p[0]), int.Parse(p[1]));
}

static int Usage()
{
    Console.Error.WriteLine("usage: example [--grid WxH] [--hover X,Y] [--medium] NAME:X,Y[:WxH] | NAME:SLOT ...");
    return 2;
}

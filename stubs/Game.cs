/*
 * Stand-in for the game, which can't be had here: only the parts of its inventory that the plug-in
 * touches (the backpack grid and its sort, the gear slots, the death wipes, the item description
 * box), each doing its plain work. GameScene.Build lays out the player's inventory as the game's
 * scene holds it; the example and the tests both start from it.
 */
using System.Collections.Generic;
using System.Linq;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PerfectRandom.Sulfur.Core
{
    public class StaticInstance<T> : MonoBehaviour where T : StaticInstance<T>
    {
        public static T Instance { get; private set; }
        protected virtual void Awake() { Instance = (T)this; }
    }

    public enum SlotType { Weapon, MeleeWeapon, Accessory }

    public enum InventorySlot
    {
        Weapon1, Weapon2, BasicMelee,
        PassiveEnhancement1, PassiveEnhancement2, PassiveEnhancement3, PassiveEnhancement4
    }

    public class Setting { public float currentValue; }

    // The game's settings, at their defaults.
    public class AsyncAssetLoading : StaticInstance<AsyncAssetLoading>
    {
        private readonly Dictionary<string, Setting> settings = new Dictionary<string, Setting>
        {
            ["A11y_TextSizeInventory"] = new Setting { currentValue = 1f },
        };

        public Setting GetSetting(string key) => settings[key];
    }

    public class LootManager : StaticInstance<LootManager>
    {
        // Death on Hard: the backpack and every worn item are lost.
        public void ClearBackpackAndPaperdoll()
        {
            ClearBackpack();
            Paperdoll doll = StaticInstance<UIManager>.Instance.inventoryUI.paperdoll;
            foreach (InventorySlot s in System.Enum.GetValues(typeof(InventorySlot)))
                doll.GetSlot(s).ItemInSlot?.DestroyFromInventory();
        }

        // Death on Medium: the backpack is lost.
        public void ClearBackpackOnly() { ClearBackpack(); }

        private static void ClearBackpack()
        {
            foreach (InventoryItem item in StaticInstance<UIManager>.Instance.PlayerBackpackGrid.GetUsedSlots().Select(s => s.ItemInSlot).Distinct().ToList())
                item.DestroyFromInventory();
        }
    }

    public static class GameScene
    {
        private static readonly List<GameObject> roots = new List<GameObject>();

        // A canvas the size of the screen with the closed inventory on it, its backpack width by
        // height cells; the managers beside it. A scene built before is destroyed first.
        public static InventoryUI Build(int width, int height)
        {
            foreach (GameObject go in roots) Object.Destroy(go);
            roots.Clear();
            var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            var screen = (RectTransform)canvas.transform;
            screen.sizeDelta = new Vector2(1920f, 1080f);
            screen.position = new Vector3(960f, 540f, 0f);
            var managers = new GameObject("Managers", typeof(UIManager), typeof(AsyncAssetLoading), typeof(LootManager));
            var inventory = new GameObject("InventoryUI", typeof(RectTransform));
            inventory.transform.SetParent(canvas.transform, false);
            UIManager ui = managers.GetComponent<UIManager>();
            ui.Canvas = canvas.GetComponent<Canvas>();
            ui.inventoryUI = inventory.AddComponent<InventoryUI>();
            ui.inventoryUI.PlayerBackpackGrid.Build(width, height);
            inventory.SetActive(false);
            roots.AddRange(new[] { canvas, managers, ui.inventoryUI.DescriptionPrefab.gameObject });
            return ui.inventoryUI;
        }

        // A child that fills its parent, carrying a T.
        internal static T Part<T>(Transform parent, string name) where T : Component
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(T));
            go.transform.SetParent(parent, false);
            var r = (RectTransform)go.transform;
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.sizeDelta = Vector2.zero;
            return go.GetComponent<T>();
        }
    }
}

namespace PerfectRandom.Sulfur.Core.UI
{
    public enum UIState { Closed, Inventory }

    public class UIManager : StaticInstance<UIManager>
    {
        public InventoryUI inventoryUI;
        public Canvas Canvas;
        // The pointer in screen space, moved by the host.
        public Vector2 MousePosition;
        public ItemGrid PlayerBackpackGrid => inventoryUI != null ? inventoryUI.PlayerBackpackGrid : null;
    }
}

namespace PerfectRandom.Sulfur.Core.UI.Inventory
{
    public class InventoryUI : MonoBehaviour
    {
        public ItemGrid PlayerBackpackGrid;
        public Paperdoll paperdoll;
        public InventoryItem draggingItem;
        private ItemDescription.ItemDescription itemDescriptionPrefab;

        internal ItemDescription.ItemDescription DescriptionPrefab => itemDescriptionPrefab;

        // The backpack and the gear slots; the description prefab lies outside the scene, inactive.
        private void Awake()
        {
            PlayerBackpackGrid = GameScene.Part<ItemGrid>(transform, "Backpack");
            paperdoll = GameScene.Part<Paperdoll>(transform, "Paperdoll");
            var prefab = new GameObject("ItemDescription", typeof(RectTransform));
            itemDescriptionPrefab = prefab.AddComponent<ItemDescription.ItemDescription>();
            prefab.SetActive(false);
        }

        // Opens or closes the inventory.
        public void SetState(UIState state) { gameObject.SetActive(state == UIState.Inventory); }
    }

    public class Paperdoll : MonoBehaviour
    {
        private readonly List<PaperdollSlot> slots = new List<PaperdollSlot>();

        // One slot for each InventorySlot, of the kind its name says.
        private void Awake()
        {
            foreach (InventorySlot s in System.Enum.GetValues(typeof(InventorySlot)))
            {
                PaperdollSlot p = GameScene.Part<PaperdollSlot>(transform, s.ToString());
                p.exactSlot = s;
                p.slotType = s.ToString().StartsWith("Weapon") ? SlotType.Weapon
                    : s == InventorySlot.BasicMelee ? SlotType.MeleeWeapon : SlotType.Accessory;
                p.UpdateColor();
                slots.Add(p);
            }
        }

        public PaperdollSlot GetSlot(InventorySlot slot) => slots.Find(p => p.exactSlot == slot);
    }

    public class PaperdollSlot : MonoBehaviour
    {
        public SlotType slotType;
        public InventorySlot exactSlot;
        public InventoryItem ItemInSlot;
        private Image borderImage, backgroundImage;
        private static readonly Color Border = new Color(0.55f, 0.5f, 0.4f, 0.6f), Worn = new Color(0.8f, 0.7f, 0.45f, 1f);
        private static readonly Color Empty = new Color(0f, 0f, 0f, 0.3f), Used = new Color(0.2f, 0.18f, 0.15f, 0.7f);

        private void Awake()
        {
            borderImage = GameScene.Part<Image>(transform, "Border");
            backgroundImage = GameScene.Part<Image>(transform, "Background");
        }

        // Repaints from whether the slot holds an item.
        public void UpdateColor()
        {
            borderImage.color = ItemInSlot != null ? Worn : Border;
            backgroundImage.color = ItemInSlot != null ? Used : Empty;
        }

        public void PlaceItem(InventoryItem item)
        {
            ItemInSlot = item;
            item.paperdollSlot = this;
            item.transform.SetParent(transform, false);
            UpdateColor();
        }

        internal void Remove()
        {
            ItemInSlot.paperdollSlot = null;
            ItemInSlot = null;
            UpdateColor();
        }
    }
}

namespace PerfectRandom.Sulfur.Core.UI.ItemDescription
{
    // The box that describes an item; the plug-in copies it for its note.
    public class ItemDescription : MonoBehaviour
    {
        private static Dictionary<string, string> localizedTextsCache;
        public bool isPrimary = true;
        private GameObject rankObject;
        private TextMeshProUGUI titleTextShort, titleTextFull, enchantmentHeader, attachmentHeader, price;
        private ItemDescriptionText flavorText;
        private Image iconImage;
        public bool contrastSettingActive;
        private Color whiteColor = Color.white, flavorColor = new Color(0.85f, 0.75f, 0.55f);
        private float alpha = 1f;

        private void Awake()
        {
            rankObject = GameScene.Part<Image>(transform, "Rank").gameObject;
            iconImage = GameScene.Part<Image>(transform, "Icon");
            titleTextShort = GameScene.Part<TextMeshProUGUI>(transform, "TitleShort");
            titleTextFull = GameScene.Part<TextMeshProUGUI>(transform, "TitleFull");
            enchantmentHeader = GameScene.Part<TextMeshProUGUI>(transform, "EnchantmentHeader");
            attachmentHeader = GameScene.Part<TextMeshProUGUI>(transform, "AttachmentHeader");
            flavorText = GameScene.Part<ItemDescriptionText>(transform, "Flavor");
            flavorText.textComp = flavorText.gameObject.AddComponent<TextMeshProUGUI>();
            price = GameScene.Part<TextMeshProUGUI>(transform, "Price");
        }

        // The headers' texts in the player's language.
        public static void GetLocalizedTexts()
        {
            localizedTextsCache = new Dictionary<string, string> { ["Enchantments"] = "Enchantments", ["Attachments"] = "Attachments" };
        }

        public void Show() { gameObject.SetActive(true); }
        public void Hide() { gameObject.SetActive(false); }
        public void SetAlpha(float a) { alpha = a; }

        private void ClearDescription()
        {
            titleTextShort.text = titleTextFull.text = flavorText.textComp.text = price.text = "";
            enchantmentHeader.text = localizedTextsCache["Enchantments"];
            attachmentHeader.text = localizedTextsCache["Attachments"];
            SetIcon(null);
        }

        private void SetScale(float scale) { transform.localScale = new Vector3(scale, scale, scale); }

        private void SetIcon(Sprite icon)
        {
            iconImage.sprite = icon;
            iconImage.gameObject.SetActive(icon != null);
        }
    }

    public class ItemDescriptionText : MonoBehaviour { public TextMeshProUGUI textComp; }
}

namespace PerfectRandom.Sulfur.Core.Items
{
    public class InventoryItem : MonoBehaviour
    {
        public Vector2Int gridPosition;
        public Vector2Int InventorySize = new Vector2Int(1, 1);
        public ItemGrid ContainingGrid;
        public PaperdollSlot paperdollSlot;
        private Image containerImage;

        private void Awake() { containerImage = GameScene.Part<Image>(transform, "Container"); }

        // A new item, width by height cells, in no grid or slot yet.
        public static InventoryItem Create(string name, int width, int height)
        {
            var item = new GameObject(name, typeof(RectTransform)).AddComponent<InventoryItem>();
            item.InventorySize = new Vector2Int(width, height);
            return item;
        }

        // Takes the item out of its grid or gear slot and destroys it.
        public void DestroyFromInventory()
        {
            if (ContainingGrid != null) ContainingGrid.Remove(this);
            if (paperdollSlot != null) paperdollSlot.Remove();
            Destroy(gameObject);
        }
    }

    public class GridSlot
    {
        public GridSlotVisual visual;
        public InventoryItem ItemInSlot;
    }

    // One cell of a grid as drawn.
    public class GridSlotVisual : MonoBehaviour
    {
        private Image borderImage, backgroundImage;
        private Color borderColor = new Color(0.4f, 0.4f, 0.4f, 0.3f);
        private static readonly Color Empty = new Color(0f, 0f, 0f, 0.2f), Used = new Color(0.25f, 0.25f, 0.25f, 0.6f);
        internal GridSlot slot;

        private void Awake()
        {
            borderImage = GameScene.Part<Image>(transform, "Border");
            backgroundImage = GameScene.Part<Image>(transform, "Background");
        }

        // Repaints from the cell's own state.
        public void UpdateColor()
        {
            borderImage.color = borderColor;
            backgroundImage.color = slot.ItemInSlot != null ? Used : Empty;
        }
    }

    public class SortItem
    {
        public InventoryItem Item;
        public Vector2Int position;
    }

    public enum SortDirection { Rows, Columns }

    public class ItemGrid : MonoBehaviour
    {
        public Vector2Int gridSize;
        public Vector2 tileSize = new Vector2(60f, 60f);
        private GridSlot[,] slots = new GridSlot[0, 0];
        private readonly List<InventoryItem> items = new List<InventoryItem>();
        private SortDirection currentSortDirection;

        // One cell per tile, row 0 drawn at the top.
        public void Build(int width, int height)
        {
            gridSize = new Vector2Int(width, height);
            ((RectTransform)transform).sizeDelta = new Vector2(width * tileSize.x, height * tileSize.y);
            slots = new GridSlot[width, height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    var go = new GameObject($"Slot {x},{y}", typeof(RectTransform));
                    go.transform.SetParent(transform, false);
                    Layout((RectTransform)go.transform, new Vector2Int(x, y), new Vector2Int(1, 1));
                    var slot = new GridSlot { visual = go.AddComponent<GridSlotVisual>() };
                    slot.visual.slot = slot;
                    slot.visual.UpdateColor();
                    slots[x, y] = slot;
                }
        }

        private void Layout(RectTransform r, Vector2Int pos, Vector2Int size)
        {
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(pos.x * tileSize.x, -pos.y * tileSize.y);
            r.sizeDelta = new Vector2(size.x * tileSize.x, size.y * tileSize.y);
        }

        public GridSlot GetSlotAt(int x, int y) =>
            x >= 0 && y >= 0 && x < gridSize.x && y < gridSize.y ? slots[x, y] : null;

        public List<GridSlot> GetUsedSlots()
        {
            var used = new List<GridSlot>();
            foreach (GridSlot s in slots) if (s.ItemInSlot != null) used.Add(s);
            return used;
        }

        // Puts the item with its top left cell at pos, when every cell it covers is free.
        public bool PlaceItem(InventoryItem item, Vector2Int pos)
        {
            for (int x = pos.x; x < pos.x + item.InventorySize.x; x++)
                for (int y = pos.y; y < pos.y + item.InventorySize.y; y++)
                    if (GetSlotAt(x, y) == null || GetSlotAt(x, y).ItemInSlot != null) return false;
            Put(item, pos);
            return true;
        }

        private void Put(InventoryItem item, Vector2Int pos)
        {
            item.ContainingGrid = this;
            item.gridPosition = pos;
            items.Add(item);
            item.transform.SetParent(transform, false);
            Layout((RectTransform)item.transform, pos, item.InventorySize);
            Fill(item, item);
        }

        internal void Remove(InventoryItem item)
        {
            Fill(item, null);
            items.Remove(item);
            item.ContainingGrid = null;
        }

        private void Fill(InventoryItem item, InventoryItem value)
        {
            for (int x = item.gridPosition.x; x < item.gridPosition.x + item.InventorySize.x; x++)
                for (int y = item.gridPosition.y; y < item.gridPosition.y + item.InventorySize.y; y++)
                {
                    slots[x, y].ItemInSlot = value;
                    slots[x, y].visual.UpdateColor();
                }
        }

        // Packs the items anew in the direction of currentSortDirection, from the top or the bottom,
        // and turns the direction for the next sort. When they don't fit, nothing moves.
        public bool TrySortInventory(bool sortFromTop)
        {
            List<SortItem> sortItems = CreateSortItems();
            bool ok = TryPackRecursive(0, new InventoryItem[gridSize.x, gridSize.y], sortItems, sortFromTop);
            if (ok)
            {
                foreach (SortItem s in sortItems) Remove(s.Item);
                foreach (SortItem s in sortItems) Put(s.Item, s.position);
            }
            currentSortDirection = currentSortDirection == SortDirection.Rows ? SortDirection.Columns : SortDirection.Rows;
            return ok;
        }

        // Every item in the grid, biggest first.
        public List<SortItem> CreateSortItems() =>
            items.OrderByDescending(i => i.InventorySize.x * i.InventorySize.y)
                 .Select(i => new SortItem { Item = i }).ToList();

        // Puts item itemIndex in the first free place of grid, then the rest; when the rest doesn't
        // fit, tries its next place.
        public bool TryPackRecursive(int itemIndex, InventoryItem[,] grid, List<SortItem> sortItems, bool sortFromTop)
        {
            if (itemIndex >= sortItems.Count) return true;
            SortItem s = sortItems[itemIndex];
            Vector2Int size = s.Item.InventorySize;
            int w = grid.GetLength(0), h = grid.GetLength(1);
            bool rows = currentSortDirection == SortDirection.Rows;
            for (int i = 0; i < w * h; i++)
            {
                int x = rows ? i % w : i / h, y = rows ? i / w : i % h;
                if (!sortFromTop) y = h - size.y - y;
                if (!Free(grid, x, y, size)) continue;
                Stamp(grid, x, y, size, s.Item);
                if (TryPackRecursive(itemIndex + 1, grid, sortItems, sortFromTop)) { s.position = new Vector2Int(x, y); return true; }
                Stamp(grid, x, y, size, null);
            }
            return false;
        }

        private static bool Free(InventoryItem[,] grid, int x, int y, Vector2Int size)
        {
            if (x < 0 || y < 0 || x + size.x > grid.GetLength(0) || y + size.y > grid.GetLength(1)) return false;
            for (int i = x; i < x + size.x; i++)
                for (int j = y; j < y + size.y; j++)
                    if (grid[i, j] != null) return false;
            return true;
        }

        private static void Stamp(InventoryItem[,] grid, int x, int y, Vector2Int size, InventoryItem item)
        {
            for (int i = x; i < x + size.x; i++)
                for (int j = y; j < y + size.y; j++)
                    grid[i, j] = item;
        }
    }
}

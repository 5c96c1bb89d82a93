/*
 * Builds a separate copy of the inventory's item description box and uses it as the Soul Pocket's
 * hover note. Create clones the prefab onto the UI canvas and hides it. Show then toggles it and
 * fills it only on the change from hidden to shown, reaching the box's private fields and methods
 * by name through Traverse. The shown flag is the only state kept between calls.
 */
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using PerfectRandom.Sulfur.Core.UI.ItemDescription;
using HarmonyLib;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace LorbeRa.SoulPockets
{
    // The hover text for the Soul Pocket, shown in a description box of its own, instantiated from the
    // inventory's item description prefab, so the game's own tooltip is never rewritten.
    internal class PocketNote
    {
        internal const string Title = "Soul Pocket";
        internal const string Text = "Items placed fully inside aren't lost when you die.";

        private ItemDescription tip;
        private bool shown;

        internal static PocketNote Create(InventoryUI ui)
        {
            ItemDescription prefab = Traverse.Create(ui).Field("itemDescriptionPrefab").GetValue<ItemDescription>();
            Canvas canvas = StaticInstance<UIManager>.Instance != null
                ? StaticInstance<UIManager>.Instance.Canvas : null;
            // Throwing leaves the caller to decide what happens without a note.
            if (prefab == null || canvas == null) { throw new Exception("tooltip prefab or canvas not found"); }

            ItemDescription d = UnityEngine.Object.Instantiate(prefab, canvas.transform);
            d.gameObject.name = "SoulPockets_Note";
            d.isPrimary = false;
            // Starts hidden; Show fills it on first use.
            d.Hide();
            return new PocketNote { tip = d };
        }

        internal void Show(bool on, Vector2 mouse)
        {
            if (tip == null) { return; }
            if (!on)
            {
                if (shown) { tip.Hide(); shown = false; }
                return;
            }
            // Repeated Show(true) calls while visible do nothing, so the box is filled once per
            // appearance.
            if (shown) { return; }
            // Set before the work, so after a failure the hidden box is not rebuilt until
            // Show(false) has cleared the flag.
            shown = true;
            try
            {
                // The localized texts are loaded once, the first time they are needed.
                if (Traverse.Create(typeof(ItemDescription)).Field("localizedTextsCache").GetValue() == null)
                {
                    ItemDescription.GetLocalizedTexts();
                }

                tip.Show();

                Traverse d = Traverse.Create(tip);
                d.Method("ClearDescription").GetValue();
                // ClearDescription leaves the header and the box's width alone; SetScale with the game's
                // own inventory text size resets both.
                float scale = StaticInstance<AsyncAssetLoading>.Instance
                    .GetSetting("A11y_TextSizeInventory").currentValue;
                d.Method("SetScale", new[] { typeof(float) }).GetValue(scale);

                // The sections left behind by a previous occupant (rank, attachment header) stay hidden; the
                // icon stays hidden because there is no item behind the note.
                foreach (string o in new[] { "rankObject" })
                {
                    d.Field(o).GetValue<GameObject>()?.SetActive(false);
                }
                foreach (string o in new[] { "enchantmentHeader", "attachmentHeader", "price" })
                {
                    (d.Field(o).GetValue() as Component)?.gameObject.SetActive(false);
                }
                // The null is wrapped in an array so it reaches SetIcon as the argument rather
                // than as the argument list.
                d.Method("SetIcon", new[] { typeof(Sprite) }).GetValue(new object[] { null });

                // Only the full title is shown.
                TMPro.TextMeshProUGUI shortT = d.Field("titleTextShort").GetValue<TMPro.TextMeshProUGUI>();
                TMPro.TextMeshProUGUI fullT = d.Field("titleTextFull").GetValue<TMPro.TextMeshProUGUI>();
                if (shortT != null) { shortT.gameObject.SetActive(false); }
                if (fullT != null) { fullT.gameObject.SetActive(true); fullT.text = Title; }

                // The body goes into the flavour text, placed where the icon would be.
                ItemDescriptionText body = d.Field("flavorText").GetValue<ItemDescriptionText>();
                Image iconImage = d.Field("iconImage").GetValue<Image>();
                if (body != null)
                {
                    // With the contrast setting on, the body uses the box's white colour instead
                    // of its flavour colour.
                    bool contrast = d.Field("contrastSettingActive").GetValue<bool>();
                    body.textComp.color = contrast ? d.Field("whiteColor").GetValue<Color>() : d.Field("flavorColor").GetValue<Color>();
                    body.textComp.text = Text;
                    body.gameObject.SetActive(true);
                    // Taking the icon's sibling index moves the body into the icon's place in the
                    // layout.
                    if (iconImage != null) { body.transform.SetSiblingIndex(iconImage.transform.GetSiblingIndex()); }
                }

                tip.SetAlpha(1f);
                tip.transform.SetAsLastSibling(); // over whatever the cursor is on
            }
            catch (Exception e)
            {
                // Logged once; hiding keeps a half-filled box off screen.
                Common.ModPlugin.WarnOnce("Soul Pocket tooltip failed", e);
                tip.Hide();
            }
        }
    }
}

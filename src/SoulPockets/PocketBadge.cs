/*
 * Keeps a flame badge on every backpack item that sits wholly inside the Soul Pocket. Update works
 * out the wanted set from the grid's used slots and hides the badge of any item that has dropped
 * out. It then has Place create or reuse each wanted item's badge child and move it to the item's
 * top right corner. The badged set records which items currently show a badge, and all badges
 * share one flame sprite built on first use.
 */
using PerfectRandom.Sulfur.Core.Items;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace LorbeRa.SoulPockets
{
    // The flame badge drawn on each item inside the Soul Pocket. The badge is a child object of the item,
    // with its own Image, placed on the top right corner of the item's container outline.
    internal static class PocketBadge
    {
        private const string Tag = "SoulPockets_Flame";
        private static readonly HashSet<InventoryItem> badged = new HashSet<InventoryItem>();
        private static readonly Vector3[] c = new Vector3[4];
        /// <summary>
        /// Resolved on the first Place; while it stays null, the item's own transform supplies the
        /// corners.
        /// </summary>
        private static AccessTools.FieldRef<InventoryItem, Image> container;
        private static Sprite flame;

        internal static void Update(ItemGrid grid)
        {
            // When the pocket is off or the grid is hidden this stays empty, so the loop below
            // hides every badge.
            HashSet<InventoryItem> want = new HashSet<InventoryItem>();
            if (Plugin.PocketEnabled.Value && grid != null && grid.gameObject.activeInHierarchy)
            {
                // Tile by tile, so each item may show up several times.
                foreach (GridSlot slot in grid.GetUsedSlots())
                {
                    InventoryItem it = slot?.ItemInSlot;
                    if (it != null && !want.Contains(it) && SoulPocketZone.IsInside(it)) { want.Add(it); }
                }
            }

            foreach (InventoryItem gone in new List<InventoryItem>(badged))
            {
                // A destroyed item compares equal to null under Unity's operator, so its entry is
                // dropped without touching its transform.
                if (gone == null || !want.Contains(gone))
                {
                    if (gone != null)
                    {
                        Transform old = gone.transform.Find(Tag);
                        // Deactivated rather than destroyed, so Place can switch the same child
                        // back on.
                        if (old != null) { old.gameObject.SetActive(false); }
                    }
                    badged.Remove(gone);
                }
            }

            foreach (InventoryItem it in want) { Place(it, grid); }
        }

        private static void Place(InventoryItem it, ItemGrid grid)
        {
            Transform t = it.transform.Find(Tag);
            if (t == null)
            {
                // Created with a RectTransform first; the Image is added straight after.
                GameObject go = new GameObject(Tag, typeof(RectTransform), typeof(Image));
                go.transform.SetParent(it.transform, false);
                Image im = go.GetComponent<Image>();
                im.sprite = Flame();
                im.raycastTarget = false;
                im.preserveAspect = true;
                t = go.transform;
            }

            RectTransform rect = (RectTransform)t;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(1f, 1f);              // its corner sits on the item's corner
            rect.localRotation = Quaternion.identity;      // parent often rotates on rotate-in-place items
            // Scale with the grid (the item can be displayed enlarged), but smaller than a cell so it reads as a badge.
            float cell = Mathf.Max(grid.tileSize.x, 16f);
            rect.sizeDelta = new Vector2(cell * 0.30f, cell * 0.30f);

            // containerImage is private in vanilla; the others are public. Try it, but never rely on it.
            try { if (container == null) { container = AccessTools.FieldRefAccess<InventoryItem, Image>("containerImage"); } }
            catch { }
            Image img = container != null ? container(it) : null;
            RectTransform corners = img != null ? img.rectTransform : (RectTransform)it.transform;
            corners.GetWorldCorners(c); // 0 BL, 1 TL, 2 TR, 3 BR
            // The largest x and y over all four corners are used because the item may be rotated,
            // which changes which corner index is the top right.
            float right = Mathf.Max(Mathf.Max(c[0].x, c[1].x), Mathf.Max(c[2].x, c[3].x));
            float topY = Mathf.Max(Mathf.Max(c[0].y, c[1].y), Mathf.Max(c[2].y, c[3].y));
            // The inset is 7% of the cell, scaled to world units: a 60-unit cell at scale 1 pulls
            // the badge 4.2 units in from each edge.
            float inset = cell * 0.07f * it.transform.lossyScale.x;
            rect.position = new Vector3(right - inset, topY - inset, it.transform.position.z);

            t.SetAsLastSibling(); // over the container outline

            if (!t.gameObject.activeSelf) { t.gameObject.SetActive(true); }
            badged.Add(it);
        }

        // The soul_badge.png artwork, decoded once and cached. Falls back to the drawn version below
        // if the file is missing or will not decode, so the badge can never disappear.
        private static Sprite Flame()
        {
            if (flame != null) { return flame; }
            Texture2D t = Art.Load("SoulPockets.soul_badge.png");
            if (t != null)
            {
                return flame = Sprite.Create(t, new Rect(0f, 0f, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
            }

            // Drawn teardrop, 3x supersampled, because Unity's bilinear upscale is all
            // the smoothing there is: a handful of texels mean a hard outline at badge size.
            int w = 56, h = 70, ss = 3;
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            Color[] px = new Color[w * h];
            Color bright = KeptLook.Cyan;                         // the Soul Pocket frame colour, screen colour
            Color dark = new Color(0.03f, 0.16f, 0.15f, 0.90f);   // dark teal behind it, screen colour
            for (int yy = 0; yy < h; yy++)
            {
                for (int xx = 0; xx < w; xx++)
                {
                    float fill = 0f, ring = 0f;
                    for (int sy = 0; sy < ss; sy++)
                    {
                        for (int sx = 0; sx < ss; sx++)
                        {
                            // Each texel is sampled on a 3x3 subgrid, and the samples are mapped
                            // into flame space, 14 units wide and 18 tall, with v running from
                            // about 18 at texture row 0 to about 0 at the last row.
                            float u = (xx + (sx + 0.5f) / ss) / w * 14f;
                            float v = (1f - (yy + (sy + 0.5f) / ss) / h) * 18f; // v grows upward
                            if (Inside(u, v, 0f)) { fill += 1f; }
                            // The second test grows the shape by 1.1 units, giving a band around
                            // it that becomes the dark outline.
                            if (Inside(u, v, 1.1f)) { ring += 1f; }
                        }
                    }
                    fill /= ss * ss;
                    ring /= ss * ss;
                    Color o = Color.Lerp(dark, bright, fill);
                    // Covered samples are fully opaque, the outline band alone gets at most 0.9
                    // alpha, and texels outside both stay clear: a texel half inside the band and
                    // not inside the shape gets the dark colour at 0.45 alpha.
                    o.a = Mathf.Max(fill, ring * dark.a);
                    px[yy * w + xx] = o;
                }
            }
            tex.SetPixels(px);
            tex.Apply();
            flame = Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), 100f);
            return flame;
        }

        // In flame space, v up. Round head on top, narrowing to a point at the bottom.
        private static bool Inside(float u, float v, float grow)
        {
            float cu = 7f, cv = 11.6f, r = 5.2f + grow;
            float a = u - cu, b = v - cv;
            if (a * a + b * b <= r * r) { return true; }
            // tip at v=1.4, u=7.8
            float bottom = 1.4f - grow;
            float tipU = 7.8f;
            // The tail runs from the tip up to the circle's centre height; outside that band, the
            // circle test above was the only way in.
            if (v < bottom || v > cv) { return false; }
            float f = (v - bottom) / (cv - bottom);
            // The tail's half-width rises from 0 at the tip to the full radius at the centre
            // height, following f to the power 0.75: at f 0.5 it is about 0.59 of the radius.
            float half = r * Mathf.Pow(f, 0.75f);
            float cen = Mathf.Lerp(tipU, cu, f);
            return Mathf.Abs(u - cen) <= half;
        }
    }
}

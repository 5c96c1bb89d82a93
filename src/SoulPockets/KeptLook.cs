/*
 * Draws the reserved backpack zone and the protected gear slots in a teal style, and keeps that
 * look in step with the game every frame. ApplyPatches binds private slot fields by reflection and
 * adds postfixes to both slot types' UpdateColor; those postfixes repaint any slot held in the
 * static Kept set. Ensure attaches one instance to an InventoryUI. Its LateUpdate works out which
 * slots should be marked, restores those that dropped out, recolours new ones, lays a per-cell
 * piece of a star drawing behind backpack items and drives the hover note. Star pieces are cut
 * from a texture drawn in code, or from a loaded image when Art.Load returns one.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using LorbeRa.Common;
using UnityEngine;
using UnityEngine.UI;

namespace LorbeRa.SoulPockets
{
    // Shows the Soul Pocket and kept gear.
    internal class KeptLook : MonoBehaviour
    {
        /// <summary>
        /// Name of the overlay child under each marked slot; SetMark and RemoveOldOverlay find it
        /// by this name, so it must stay unique among the slot's children.
        /// </summary>
        private const string Tag = "SoulPockets_Kept";
        private static KeptLook current;
        private static Sprite markSprite;
        /// <summary>
        /// The whole-zone drawing and the zone size in cells it was drawn for; Piece redraws it and
        /// empties pieces whenever that size changes.
        /// </summary>
        private static Texture2D blockTex;
        private static Vector2Int blockTexCells;
        private static AccessTools.FieldRef<GridSlotVisual, Image> gBorder, gBg;
        private static AccessTools.FieldRef<GridSlotVisual, Color> gBorderColor;
        private static AccessTools.FieldRef<PaperdollSlot, Image> pBorder, pBg;

        internal static readonly Color Cyan      = new Color(0.50f, 0.90f, 0.84f);
        internal static readonly Color TealFill  = new Color(0.078f, 0.275f, 0.247f);
        private static readonly Color Light      = new Color(0.624f, 0.914f, 0.863f);
        private static readonly Color Shadow     = new Color(0.024f, 0.125f, 0.114f);
        /// <summary>
        /// Per-tip offsets, as fractions of the radius, that DrawMark adds to the five star tips so
        /// the strokes look hand-drawn; five entries are required.
        /// </summary>
        private static readonly Vector2[] Wobble =
        {
            new Vector2(0.05f, -0.02f), new Vector2(-0.03f, 0.04f), new Vector2(0.04f, 0.03f),
            new Vector2(-0.05f, -0.01f), new Vector2(0.02f, -0.05f)
        };
        /// <summary>
        /// Cut sprites keyed by column and row-from-top within the current zone, valid only for the
        /// size in blockTexCells.
        /// </summary>
        private static readonly Dictionary<Vector2Int, Sprite> pieces = new Dictionary<Vector2Int, Sprite>();
        // Every slot that currently carries a kept border.
        internal static readonly HashSet<object> Kept = new HashSet<object>();
        // Each kept slot's real border, GridSlotVisual and PaperdollSlot alike, to put back.
        private static readonly Dictionary<object, Color> originalBorder = new Dictionary<object, Color>();

        /// <summary>
        /// If any field lookup throws, no patch is applied, so the postfixes never run with null
        /// accessors.
        /// </summary>
        internal static void ApplyPatches()
        {
            try
            {
                gBorder      = AccessTools.FieldRefAccess<GridSlotVisual, Image>("borderImage");
                gBg          = AccessTools.FieldRefAccess<GridSlotVisual, Image>("backgroundImage");
                gBorderColor = AccessTools.FieldRefAccess<GridSlotVisual, Color>("borderColor");
                pBorder      = AccessTools.FieldRefAccess<PaperdollSlot, Image>("borderImage");
                pBg          = AccessTools.FieldRefAccess<PaperdollSlot, Image>("backgroundImage");
            }
            catch (Exception e)
            {
                ModPlugin.Log.LogWarning("Kept look disabled, slot fields not found: " + e.Message);
                return;
            }
            // Priority 200 is below Harmony's default, so this postfix runs after default-priority
            // postfixes on UpdateColor.
            ModPlugin.Patch(typeof(KeptLook), typeof(GridSlotVisual), "UpdateColor", Type.EmptyTypes,
                null, "Grid_Postfix", null, 200);
            ModPlugin.Patch(typeof(KeptLook), typeof(PaperdollSlot), "UpdateColor", Type.EmptyTypes,
                null, "Doll_Postfix", null, 200);
        }

        private static void Grid_Postfix(GridSlotVisual __instance)
        {
            // Only slots in Kept are touched; every other slot keeps whatever the game painted.
            if (!Kept.Contains(__instance)) return;
            try { Paint(gBorder(__instance), gBg(__instance)); }
            catch (Exception e) { ModPlugin.WarnOnce("Kept look (backpack) failed", e); }
        }

        private static void Doll_Postfix(PaperdollSlot __instance)
        {
            if (!Kept.Contains(__instance)) return;
            try { Paint(pBorder(__instance), pBg(__instance)); }
            catch (Exception e) { ModPlugin.WarnOnce("Kept look (gear slot) failed", e); }
        }

        private static void Paint(Image border, Image bg)
        {
            if (border != null)
            {
                // The border takes the cyan hue but keeps its own alpha when that is higher than
                // 0.9, so alpha 0.3 becomes 0.9 and alpha 1.0 stays 1.0.
                Color c = Cyan; c.a = Mathf.Max(border.color.a, 0.9f);
                border.color = c;
            }
            if (bg != null)
            {
                // The background moves 60% of the way toward the teal fill, and its alpha is
                // raised to at least 0.5, so 0.2 becomes 0.5.
                Color b = bg.color; Color fill = Color.Lerp(b, TealFill, 0.6f);
                fill.a = Mathf.Max(b.a, 0.5f);
                bg.color = fill;
            }
        }

        internal static void Ensure(InventoryUI ui)
        {
            // One instance per InventoryUI: a repeat call for the same UI does nothing, while a
            // different UI gets a new child object that replaces current.
            if (ui == null || (current != null && current.ui == ui)) return;
            var go = new GameObject("SoulPockets_KeptLook");
            go.transform.SetParent(ui.transform, false);
            current = go.AddComponent<KeptLook>();
            current.ui = ui;
            ModPlugin.Log.LogInfo("Soul Pockets: kept look attached to the inventory.");
        }

        private InventoryUI ui;
        private PocketNote note;
        private bool noteFailed;
        private readonly HashSet<GameObject> marked = new HashSet<GameObject>();
        /// <summary>
        /// Clears current only when it still points here, so a newer instance made for another UI
        /// stays registered.
        /// </summary>
        private void OnDestroy() { if (current == this) current = null; }

        private void LateUpdate()
        {
            try { Refresh(); }
            catch (Exception e) { ModPlugin.WarnOnce("Kept look refresh failed", e); }
        }

        /// <summary>
        /// Builds the map of slots that should look kept, with each backpack cell mapped to its
        /// star piece and each protected gear slot to null. It then reconciles Kept and the
        /// overlays with that map, and the order of the passes below matters.
        /// </summary>
        private void Refresh()
        {
            ItemGrid grid = ui != null ? ui.PlayerBackpackGrid : null;

            // what should be marked right now
            var wanted = new Dictionary<object, Sprite>();

            // every cell of the pocket zone
            var cellsThisFrame = new List<GridSlot>();
            if (Plugin.PocketEnabled.Value && grid != null && grid.gameObject.activeInHierarchy)
            {
                SoulPocketZone.LearnOrientation(grid);
                RectInt r;
                if (SoulPocketZone.TryGetZone(grid, out r))
                {
                    // When the orientation is still unknown, row zero is treated as the top.
                    bool rowZeroIsTop = SoulPocketZone.RowZeroIsTop ?? true;
                    for (int x = r.xMin; x < r.xMax; x++)
                        for (int y = r.yMin; y < r.yMax; y++)
                        {
                            GridSlot s = grid.GetSlotAt(x, y);
                            GridSlotVisual v = s?.visual;
                            if (v == null) continue;
                            cellsThisFrame.Add(s);
                            // rowFromTop counts down from the zone's top edge however the grid
                            // numbers rows; for zone rows 2 to 4 with row zero at the bottom, y 4
                            // gives 0 and y 2 gives 2.
                            int col = x - r.xMin, rowFromTop = rowZeroIsTop ? y - r.yMin : r.yMax - 1 - y;
                            wanted[v] = Piece(r.width, r.height, col, rowFromTop);
                        }
                }
            }

            // the protected gear slots
            Paperdoll doll = ui != null ? ui.paperdoll : null;
            if (doll != null && doll.gameObject.activeInHierarchy)
            {
                foreach (InventorySlot slot in Enum.GetValues(typeof(InventorySlot)))
                {
                    string name = slot.ToString();
                    // Slots are picked by enum name: the melee slot, and every slot whose name
                    // starts with PassiveEnhancement, each only while its setting is on.
                    bool melee = name == "BasicMelee" && Plugin.KeepMelee.Value;
                    bool passive = name.StartsWith("PassiveEnhancement", StringComparison.Ordinal) && Plugin.KeepPassives.Value;
                    if (!melee && !passive) continue;
                    PaperdollSlot ps = null;
                    // A lookup that throws is treated as no slot.
                    try { ps = doll.GetSlot(slot); } catch { }
                    // Gear slots map to null because they get the border only, never a star piece.
                    if (ps != null) wanted[ps] = null;
                }
            }

            // drop destroyed slots, and give back the look of those no longer wanted
            foreach (object o in new List<object>(Kept))
            {
                // Destroyed Unity objects compare equal to null, so they are dropped without
                // Restore touching them.
                if (o == null || (o is UnityEngine.Object u && u == null)) { Kept.Remove(o); continue; }
                // The slot leaves Kept before Restore, so the UpdateColor postfix that Restore
                // triggers does not paint it teal again.
                if (!wanted.ContainsKey(o)) { Kept.Remove(o); Restore(o); }
            }

            // add / refresh
            foreach (var kv in wanted)
            {
                // Kept.Add comes first so the postfix fired by Recolor sees the slot, and Remember
                // runs before Recolor so it stores the colour from before the teal paint.
                if (Kept.Add(kv.Key)) { Remember(kv.Key); Recolor(kv.Key); }
                // Backpack cells get their piece; gear slots only have any old overlay hidden.
                if (kv.Key is GridSlotVisual gv) SetMark(gv.gameObject, kv.Value);
                else if (kv.Key is Component c) RemoveOldOverlay(c.gameObject);
            }

            // A cell can stop being part of the pocket, and one we marked can be destroyed, without
            // anything recolouring it -- so its mark is taken off here.
            foreach (GameObject go in new List<GameObject>(marked))
            {
                if (go == null) { marked.Remove(go); continue; }
                GridSlotVisual v = go.GetComponent<GridSlotVisual>();
                if (v == null || !wanted.ContainsKey(v)) { SetMark(go, null); marked.Remove(go); }
            }

            UpdateNote(cellsThisFrame);
            PocketBadge.Update(grid);
        }

        /// <summary>
        /// Anchors the rect to its parent with a fractional inset on every side and zero offsets,
        /// so it follows the parent's size; 0 fills it exactly, and 0.1 leaves a tenth of the
        /// parent on each edge.
        /// </summary>
        internal static void Stretch(RectTransform r, float inset)
        {
            r.anchorMin = new Vector2(inset, inset); r.anchorMax = new Vector2(1f - inset, 1f - inset);
            r.offsetMin = r.offsetMax = Vector2.zero;
            r.pivot = new Vector2(0.5f, 0.5f);
        }

        private static void Remember(object o)
        {
            // The first colour seen is kept, and later calls never overwrite it.
            if (originalBorder.ContainsKey(o)) return;
            // For backpack cells the stored value is the game's borderColor field rather than the
            // image's current colour.
            if (o is GridSlotVisual v && gBorder(v) != null) { originalBorder[o] = gBorderColor(v); return; }
            if (o is PaperdollSlot p && pBorder(p) != null) originalBorder[o] = pBorder(p).color;
        }

        private static void Recolor(object o)
        {
            if (o is GridSlotVisual v)
            {
                // UpdateColor makes the game repaint the slot, which in turn runs the postfix; any
                // exception it throws is swallowed.
                SafeUpdate(v.UpdateColor);
            }
            else if (o is PaperdollSlot p) SafeUpdate(p.UpdateColor);
        }

        private static void Restore(object o)
        {
            if (originalBorder.TryGetValue(o, out Color c))
            {
                // The saved border colour is written back first, and Recolor then lets the game
                // redraw the slot from its own state.
                if (o is GridSlotVisual v && gBorder(v) != null) gBorder(v).color = c;
                else if (o is PaperdollSlot p && pBorder(p) != null) pBorder(p).color = c;
            }
            Recolor(o);
        }

        private static void SafeUpdate(Action a) { try { a(); } catch { } }

        private static void RemoveOldOverlay(GameObject host)
        {
            Transform ov = host.transform.Find(Tag);
            // The overlay is only hidden, so a later SetMark can reuse it.
            if (ov != null && ov.gameObject.activeSelf) ov.gameObject.SetActive(false);
        }

        // The pocket mark: one piece of the zone's drawing per cell, behind the item icon.
        private void SetMark(GameObject host, Sprite piece)
        {
            Transform ov = host.transform.Find(Tag);
            // A null piece hides the overlay rather than destroying it.
            if (piece == null)
            {
                if (ov != null && ov.gameObject.activeSelf) ov.gameObject.SetActive(false);
                return;
            }

            if (ov == null)
            {
                var holder = new GameObject(Tag, typeof(RectTransform));
                holder.transform.SetParent(host.transform, false);
                Stretch((RectTransform)holder.transform, 0f);
                ov = holder.transform;
            }

            // earlier builds' layers, gone for good
            foreach (string name in new[] { "Sunk", "Edge" })
            {
                Transform t = ov.Find(name);
                if (t != null) t.gameObject.SetActive(false);
            }

            // The Mark image is created once and reused; sprite, colour and stretch are set again
            // on every call because the piece changes with the zone size.
            Transform mark = ov.Find("Mark");
            if (mark == null)
                mark = Add(ov, "Mark", piece, Image.Type.Simple, Color.white).transform;
            Image img = mark.GetComponent<Image>();
            img.sprite = piece;
            img.preserveAspect = false;
            // A loaded background image is shown nearly opaque, while the drawn fallback is kept
            // faint.
            img.color = new Color(1f, 1f, 1f, Art.Load("SoulPockets.pocket_bg.png") != null ? 0.9f : 0.32f);
            Stretch((RectTransform)mark, 0f);

            // Straight after the game's own border/background, behind the item icon.
            var gv = host.GetComponent<GridSlotVisual>();
            Transform border = gv != null && gBorder(gv) != null ? gBorder(gv).transform : null;
            Transform bg = gv != null && gBg(gv) != null ? gBg(gv).transform : null;
            // Sibling order sets draw order, so the overlay goes right after the border, or after the
            // background when that comes after the border, ahead of anything drawn later such as the
            // item icon.
            // Border at 1 and background at 2 give 3; if the overlay was at 0, moving it shifts
            // those down, so 2 is used.
            if (border != null && border.parent == host.transform)
            {
                int after = border.GetSiblingIndex() + 1;
                if (bg != null && bg.parent == host.transform && bg.GetSiblingIndex() >= after) after = bg.GetSiblingIndex() + 1;
                if (ov.GetSiblingIndex() < after) after--; // step past its own slot once out of the way
                ov.SetSiblingIndex(Mathf.Max(0, after));
            }
            else ov.SetAsLastSibling();

            if (!ov.gameObject.activeSelf) ov.gameObject.SetActive(true);
            // Recorded so Refresh can hide the mark once this cell leaves the zone.
            marked.Add(host);
        }

        private void UpdateNote(List<GridSlot> cells)
        {
            bool hovered = false;
            Vector2 pos = Vector2.zero;
            // Hover is checked only while nothing is being dragged; with no cells, hovered stays
            // false and an existing note is hidden below.
            if (cells.Count > 0 && ui != null && ui.draggingItem == null)
            {
                pos = UIManager.Instance != null ? UIManager.Instance.MousePosition : (Vector2)Input.mousePosition;
                var canvas = ui.GetComponentInParent<Canvas>();
                // A screen-space overlay canvas needs a null camera for the rectangle test; other
                // render modes use the canvas's world camera.
                Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                // The first cell under the pointer decides: the note shows only when that cell
                // holds no item.
                foreach (var c in cells)
                    if (c.visual != null && RectTransformUtility.RectangleContainsScreenPoint(
                            (RectTransform)c.visual.transform, pos, cam))
                    { hovered = c.ItemInSlot == null; break; }
            }
            // The note is created on first hover, and after one failure creation is never tried
            // again.
            if (hovered && note == null && !noteFailed)
            {
                try { note = PocketNote.Create(ui); }
                catch (Exception e) { noteFailed = true; ModPlugin.WarnOnce("Soul Pocket tooltip setup failed", e); }
            }
            if (note != null) note.Show(hovered, pos);
        }

        private static Image Add(Transform parent, string name, Sprite sprite, Image.Type type, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            Stretch((RectTransform)go.transform, 0f);
            Image img = go.GetComponent<Image>();
            img.sprite = sprite;
            img.type = type;
            img.color = color;
            // Not a raycast target, so the overlay does not catch clicks meant for the slot.
            img.raycastTarget = false;
            return img;
        }

        private static void MakeSprites()
        {
            if (markSprite != null) return;
            markSprite = Sprite.Create(DrawMark(128, 128, 0.400f, 0.035f, 0.42f),
                new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f));
        }

        // The mark is drawn for this backpack's actual zone, and each cell gets its own square of it.
        private static Sprite Piece(int cellsW, int cellsH, int col, int rowFromTop)
        {
            MakeSprites();
            // The block texture is redrawn at 96 pixels per cell only when the zone size changes,
            // and that also destroys the old texture and every cut piece.
            if (blockTex == null || blockTexCells != new Vector2Int(cellsW, cellsH))
            {
                blockTexCells = new Vector2Int(cellsW, cellsH);
                float ratio = (float)cellsH / cellsW;
                if (blockTex != null) Destroy(blockTex);
                blockTex = DrawMark(cellsW * 96, cellsH * 96, 0.430f, 0.080f, 0.42f, ratio);
                foreach (Sprite old in pieces.Values) Destroy(old);
                pieces.Clear();
            }
            var key = new Vector2Int(col, rowFromTop);
            if (!pieces.TryGetValue(key, out Sprite s))
            {
                Texture2D bg = Art.Load("SoulPockets.pocket_bg.png");
                if (bg != null)
                {
                    // The loaded image is divided evenly into cellsW by cellsH pieces.
                    float w = bg.width / (float)cellsW, h = bg.height / (float)cellsH;
                    s = Sprite.Create(bg, new Rect(col * w, (cellsH - 1 - rowFromTop) * h, w, h), new Vector2(0.5f, 0.5f));
                }
                else
                {
                    // Texture rows count from the bottom, so the row is flipped: in a 3 by 2 zone,
                    // rowFromTop 0 starts at y 96 and rowFromTop 1 at y 0.
                    int py = (cellsH - 1 - rowFromTop) * 96;
                    s = Sprite.Create(blockTex, new Rect(col * 96, py, 96, 96), new Vector2(0.5f, 0.5f));
                }
                pieces[key] = s;
            }
            return s;
        }

        // A hand-drawn looking five-point star with two dots beside it, light paint over a soft shadow.
        private static Texture2D DrawMark(int w, int h, float rScale, float yShiftOfR, float alpha, float ratio = 1f)
        {
            // Sizes scale with the shorter side: the radius is rScale of w, or of h when ratio (h
            // over w) is below 1, and the stroke is 12% of the radius but at least 3 pixels. The
            // centre sits 1% of w right of the middle and is shifted vertically by yShiftOfR radii.
            float radius = w * rScale * Mathf.Min(1f, ratio);
            float cx = w / 2f + w * 0.01f;
            float cy = h / 2f + radius * yShiftOfR;
            float stroke = Mathf.Max(3f, radius * 0.12f);

            var tips = new Vector2[5];
            for (int i = 0; i < 5; i++)
            {
                // Tips start at minus 90 degrees and step 72 degrees, so in the top-down pixel
                // space used below, tip 0 is the top point.
                float angle = -Mathf.PI / 2f + i * 2f * Mathf.PI / 5f;
                tips[i] = new Vector2(cx + radius * Mathf.Cos(angle) + Wobble[i].x * radius,
                                      cy + radius * Mathf.Sin(angle) + Wobble[i].y * radius);
            }

            // Visiting every second tip traces the five-point star as one continuous stroke.
            int[] order = { 0, 2, 4, 1, 3 };
            var pts = new List<Vector2>();
            foreach (int i in order) pts.Add(tips[i]);
            Vector2 last = tips[order[4]], first = tips[0];
            pts.Add(first + (first - last) * 0.07f); // close with a slight overshoot

            Vector2 dot1 = new Vector2(cx - radius * 0.72f, cy - radius * 0.78f);
            Vector2 dot2 = new Vector2(cx + radius * 0.62f, cy + radius * 0.98f);
            float dot1R = radius * 0.07f, dot2R = radius * 0.045f;
            float half = stroke / 2f;
            Vector2 shadowOffset = new Vector2(radius * 0.035f, radius * 0.04f);

            return Tex(w, h, (x, yUp) =>
            {
                // Texture row 0 is the bottom, so y is flipped into top-down space and sampled at
                // the pixel centre.
                Vector2 p = new Vector2(x + 0.5f, h - yUp - 0.5f);
                float lineDist = Dist(pts, p);
                float shadowDist = Dist(pts, p - shadowOffset);
                float dotDist = Mathf.Min(Vector2.Distance(p, dot1) - dot1R, Vector2.Distance(p, dot2) - dot2R);
                // Cover gives full paint inside the stroke or dot with a one-pixel soft edge, and
                // the result is then scaled by alpha.
                float paint = Mathf.Max(Cover(lineDist - half), Cover(dotDist)) * alpha;
                float shade = Cover(shadowDist - half) * 0.7f;
                // Paint is laid over the shadow: total is paint plus the part of the shadow paint
                // leaves uncovered, so paint 0.42 over shade 0.7 gives 0.42 + 0.7 × 0.58 = 0.826.
                // The colour is the weighted mix divided by that total.
                float total = paint + shade * (1f - paint);
                // Near-empty pixels come back fully transparent, which also keeps the division
                // below off zero.
                if (total <= 0.001f) return new Color(0f, 0f, 0f, 0f);
                Color col = (Light * paint + Shadow * shade * (1f - paint)) / total;
                col.a = total;
                return col;
            });
        }

        /// <summary>
        /// Maps signed distance to coverage: minus 0.5 or less gives 1, 0.5 or more gives 0, linear
        /// between.
        /// </summary>
        private static float Cover(float signedDist) { return Mathf.Clamp01(0.5f - signedDist); }

        // Distance from a point to an open polyline.
        private static float Dist(List<Vector2> poly, Vector2 p)
        {
            // A polyline with fewer than two points yields float.MaxValue.
            float best = float.MaxValue;
            for (int i = 0; i < poly.Count - 1; i++)
            {
                Vector2 a = poly[i], d = poly[i + 1] - a;
                // Projects p onto each segment and clamps to its ends; the floor on the squared
                // length stops a zero-length segment from dividing by zero.
                float t = Mathf.Clamp01(Vector2.Dot(p - a, d) / Mathf.Max(d.sqrMagnitude, 0.0001f));
                best = Mathf.Min(best, Vector2.Distance(p, a + d * t));
            }
            return best;
        }

        private static Texture2D Tex(int w, int h, Func<int, int, Color> f)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            var px = new Color[w * h];
            // Pixels are filled row by row at index y*w+x, the layout SetPixels reads with row 0
            // at the bottom.
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) px[y * w + x] = f(x, y);
            t.SetPixels(px); t.Apply();
            return t;
        }
    }
}

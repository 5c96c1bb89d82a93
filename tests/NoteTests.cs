/*
 * Checks the note shown when the mouse rests on an empty pocket cell. Hover puts the mouse at a
 * cell's center and runs a frame, and the note is then found by name under the canvas. The note
 * must hide over a filled cell, outside the pocket, or while an item is dragged.
 */
using HarmonyLib;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.UI.ItemDescription;
using TMPro;
using UnityEngine;
using Xunit;

namespace SoulPockets.Tests
{
    public class NoteTests : PluginTest
    {
        /// <summary>
        /// This is null until the note exists, which NoteShown allows for.
        /// </summary>
        private Transform Note => UIManager.Instance.Canvas.transform.Find("SoulPockets_Note");
        private bool NoteShown => Note != null && Note.gameObject.activeSelf;

        private void Hover(int x, int y)
        {
            var c = new Vector3[4];
            ((RectTransform)Cell(x, y)).GetWorldCorners(c);
            // The midpoint of corner 0 (bottom left) and corner 2 (top right) is the cell's
            // center.
            UIManager.Instance.MousePosition = new Vector2((c[0].x + c[2].x) / 2f, (c[0].y + c[2].y) / 2f);
            UnityEngine.Object.RunFrame();
        }

        [Fact]
        public void HoveringAnEmptyPocketCellShowsTheNote()
        {
            Put("Gem", 0, 7);
            Open();
            Hover(1, 7);
            Assert.True(NoteShown);
            Assert.Equal("Soul Pocket", Note.Find("TitleFull").GetComponent<TextMeshProUGUI>().text);
            Assert.Equal("Items placed fully inside aren't lost when you die.", Note.Find("Flavor").GetComponent<TextMeshProUGUI>().text);
            var prefab = Traverse.Create(Ui).Field("itemDescriptionPrefab").GetValue<ItemDescription>();
            // The item description prefab's title stays empty, so the note's text is not written
            // into the prefab.
            Assert.Equal("", Traverse.Create(prefab).Field("titleTextFull").GetValue<TextMeshProUGUI>().text);
            // Moving off hides it.
            Hover(3, 3);
            Assert.False(NoteShown);
        }

        [Fact]
        public void NoNoteOverAnOccupiedOrOutsideCellOrWhileDragging()
        {
            var gem = Put("Gem", 0, 7);
            Open();
            Hover(0, 7);
            Assert.False(NoteShown);
            Hover(3, 3);
            Assert.False(NoteShown);
            // Setting draggingItem directly makes the UI act as if the gem were being dragged.
            Ui.draggingItem = gem;
            Hover(1, 7);
            Assert.False(NoteShown);
        }
    }
}

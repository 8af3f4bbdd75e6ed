/*
 * Builds the five-field name dialog once and leaves it hidden. A full-screen dimming layer sits
 * under rootContainer and holds a centered panel with five title and input pairs followed by a
 * cancel and confirm row. OpenMultiNameEntryPanel later fills the titles and inputs, shows the
 * dialog and focuses the first field. CONFIRM sends the five texts to ConfirmMultiNameEntry, while
 * CANCEL drops the stored callback through HideMultiNameEntryPanel.
 */
#nullable enable

using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.UI;
namespace GarreLor
{
    internal sealed partial class SaveManagerPausePage : UIPage
    {
        private void BuildMultiNameEntryPanel()
        {
            this.multiNameEntryPanel = new GameObject("SaveMultiNameOverlay", new Type[]
            {
                typeof(RectTransform),
                typeof(Image),
                typeof(LayoutElement)
            });
            var panelRect = this.multiNameEntryPanel.GetComponent<RectTransform>();
            // Passing false keeps the local layout values, so the stretch anchors and zero offsets
            // below make the overlay cover rootContainer exactly.
            panelRect.SetParent(this.rootContainer, false);
            panelRect.anchorMin = Vector2.zero;
            panelRect.anchorMax = Vector2.one;
            panelRect.offsetMin = Vector2.zero;
            panelRect.offsetMax = Vector2.zero;
            // This takes the overlay out of rootContainer's layout group, which would otherwise
            // size and place it like any other child.
            this.multiNameEntryPanel.GetComponent<LayoutElement>().ignoreLayout = true;
            var layoutImage = this.multiNameEntryPanel.GetComponent<Image>();
            layoutImage.color = new Color(0f, 0f, 0f, 0.62f);
            // As a raycast target the dimming layer catches clicks outside the panel, so they
            // never reach the page underneath.
            layoutImage.raycastTarget = true;
            var rectTransform = new GameObject("SaveMultiNamePanel", new Type[]
            {
                typeof(RectTransform),
                typeof(Image),
                typeof(VerticalLayoutGroup)
            }).GetComponent<RectTransform>();
            rectTransform.SetParent(panelRect, false);
            rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            rectTransform.pivot = new Vector2(0.5f, 0.5f);
            // The size is fixed, so the content must fit: the five 38-unit titles and the 16 + 16
            // padding use 190 + 32 = 222 of the 720 units, and the inputs, spacing and button row
            // share the rest.
            rectTransform.sizeDelta = new Vector2(ConfirmPanelWidth, 720f);
            var innerImage = rectTransform.GetComponent<Image>();
            innerImage.color = new Color(0.49f, 0.44f, 0.33f, 0.74f);
            var vlGroup = rectTransform.GetComponent<VerticalLayoutGroup>();
            vlGroup.spacing = 20f;
            vlGroup.padding = new RectOffset(18, 18, 16, 16);
            // The group controls child heights without force-expanding them, so each child gets
            // its preferred height; this is why every title gets a LayoutElement.
            vlGroup.childControlHeight = true;
            vlGroup.childControlWidth = true;
            vlGroup.childForceExpandHeight = false;
            vlGroup.childForceExpandWidth = true;
            // OpenMultiNameEntryPanel overwrites this text on every open and uses "NAME SAVE" when
            // the caller's title is blank.
            this.nameEntryTitle1 = CreateLabel(rectTransform, "Multi NAME SAVE", 32f, TextAlignmentOptions.Center, 24);
            var element1 = this.nameEntryTitle1.gameObject.AddComponent<LayoutElement>();
            this.nameEntryTitle1.color = new Color(0.44f, 0.67f, 0.40f, 1f);
            // Equal minimum and preferred heights keep the title at 38 units whatever its text
            // measures.
            element1.preferredHeight = 38f;
            element1.minHeight = 38f;
            // The input order here matches the argument order that ConfirmMultiNameEntry passes to
            // the callback, input 1 first.
            this.nameEntryInput1 = CreateInput(rectTransform);
            this.nameEntryTitle2 = CreateLabel(rectTransform, "Multi NAME SAVE 2", 32f, TextAlignmentOptions.Center, 24);
            this.nameEntryTitle2.color = new Color(0.44f, 0.67f, 0.40f, 1f);
            var title2 = this.nameEntryTitle2;
            title2.fontSizeMin = 48f;
            title2.outlineColor = Color.black;
            title2.outlineWidth = 0.025f;
            var element2 = this.nameEntryTitle2.gameObject.AddComponent<LayoutElement>();
            element2.preferredHeight = 38f;
            element2.minHeight = 38f;
            this.nameEntryInput2 = CreateInput(rectTransform);
            this.nameEntryTitle3 = CreateLabel(rectTransform, "Multi NAME SAVE 3", 32f, TextAlignmentOptions.Center, 24);
            this.nameEntryTitle3.color = new Color(0.44f, 0.67f, 0.40f, 1f);
            var element3 = this.nameEntryTitle3.gameObject.AddComponent<LayoutElement>();
            element3.preferredHeight = 38f;
            element3.minHeight = 38f;
            this.nameEntryInput3 = CreateInput(rectTransform);
            this.nameEntryTitle4 = CreateLabel(rectTransform, "Multi NAME SAVE 4", 32f, TextAlignmentOptions.Center, 24);
            this.nameEntryTitle4.color = new Color(0.44f, 0.67f, 0.40f, 1f);
            var element4 = this.nameEntryTitle4.gameObject.AddComponent<LayoutElement>();
            element4.preferredHeight = 38f;
            element4.minHeight = 38f;
            this.nameEntryInput4 = CreateInput(rectTransform);
            this.nameEntryTitle5 = CreateLabel(rectTransform, "Multi NAME SAVE 5", 32f, TextAlignmentOptions.Center, 24);
            this.nameEntryTitle5.color = new Color(0.44f, 0.67f, 0.40f, 1f);
            var element5 = this.nameEntryTitle5.gameObject.AddComponent<LayoutElement>();
            element5.preferredHeight = 38f;
            element5.minHeight = 38f;
            this.nameEntryInput5 = CreateInput(rectTransform);
            var buttonRow = CreateRow(rectTransform, 20f);
            var hlGroup = buttonRow.GetComponent<HorizontalLayoutGroup>();
            // Alignment and spacing are set only when the row comes back with a
            // HorizontalLayoutGroup.
            if (hlGroup != null)
            {
                hlGroup.childAlignment = TextAnchor.MiddleCenter;
                hlGroup.spacing = SettingsButtonRowGap;
            }
            // Cancel clears the stored five-field callback without calling it.
            CreateButton(buttonRow, "CANCEL", new Action(HideMultiNameEntryPanel), 146f, ButtonVisualStyle.Reds);
            CreateButton(buttonRow, "CONFIRM", new Action(ConfirmMultiNameEntry), 146f, ButtonVisualStyle.Greens);
            // The panel stays hidden until OpenMultiNameEntryPanel activates it and moves it to
            // the last sibling.
            this.multiNameEntryPanel.SetActive(false);
        }
    }
}

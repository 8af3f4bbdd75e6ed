/*
 * Builds four modal overlays (slot actions, info, confirmation and name entry) plus the info icon
 * that opens one of them, all parented to rootContainer, so it must already exist when these run.
 * Each overlay follows one pattern: a dimmed backdrop that stretches over the root and stays out
 * of its layout flow, a centered panel with a sliced rounded sprite and rim, a vertical stack of
 * labels and button rows, and a final SetActive(false). Fields such as slotActionLabel,
 * confirmLabel, confirmYesButton and nameEntryInput hold the parts that other handlers change
 * later. Only the info overlay is shown and hidden here, through ShowInfoPanel and HideInfoPanel.
 */
using System;
using System.IO.Compression;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.Networking;
using Steamworks;
using Zorro.Core;
using Zorro.UI;

namespace GarreLor
{
    internal sealed partial class SaveManagerPausePage : UIPage
    {
        /// <summary>
        /// The CANCEL button is not kept in a field, but LOAD, OVERWRITE, DELETE and the message
        /// label are, so they can be relabelled or toggled per slot. With no ContentSizeFitter the
        /// panel keeps its fixed 700x250 size.
        /// </summary>
        private void BuildSlotActionPanel()
        {
            slotActionPanel = new GameObject("SlotActionOverlay", typeof(RectTransform), typeof(Image), typeof(LayoutElement));

            var overlayRect = slotActionPanel.GetComponent<RectTransform>();
            overlayRect.SetParent(rootContainer, false);
            overlayRect.anchorMin = Vector2.zero;
            overlayRect.anchorMax = Vector2.one;
            overlayRect.offsetMin = Vector2.zero;
            overlayRect.offsetMax = Vector2.zero;
            // Without ignoreLayout the root's VerticalLayoutGroup would stack the overlay as
            // another row and overwrite its stretch anchors.
            slotActionPanel.GetComponent<LayoutElement>().ignoreLayout = true;

            var overlayImage = slotActionPanel.GetComponent<Image>();
            overlayImage.color = new Color(0f, 0f, 0f, 0.62f);
            // A raycast target on the dim layer catches clicks anywhere outside the panel, so the
            // rows behind the overlay cannot be pressed while it is open.
            overlayImage.raycastTarget = true;

            var panel = new GameObject("SlotActionPanel", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup));
            var panelRect = panel.GetComponent<RectTransform>();
            panelRect.SetParent(overlayRect, false);
            panelRect.anchorMin = new Vector2(0.5f, 0.5f);
            panelRect.anchorMax = new Vector2(0.5f, 0.5f);
            panelRect.pivot = new Vector2(0.5f, 0.5f);
            // Center anchors and pivot with a fixed size keep the panel centered at 700x250
            // whatever the root's size.
            panelRect.sizeDelta = new Vector2(700f, 250f);

            var panelImage = panel.GetComponent<Image>();
            panelImage.color = new Color(0.49f, 0.44f, 0.33f, 0.74f);
            panelImage.sprite = GetRoundedRectSprite(NameEntryCornerRadius);
            // Sliced drawing keeps the corner radius fixed while the middle of the sprite
            // stretches to the panel size.
            panelImage.type = Image.Type.Sliced;
            panelImage.fillCenter = true;
            // The rim uses the same corner radius as the sprite, so its outline follows the
            // rounded edges.
            AddRoundedRim(panelRect, NameEntryCornerRadius, 3, SettingsPanelBorderColor, true, true);

            var vertical = panel.GetComponent<VerticalLayoutGroup>();
            vertical.spacing = 10f;
            // If each child takes the height passed to CreateLabel and CreateRow, the stack needs
            // 16+40+10+54+10+44+10+40+16 = 240, which fits inside 250; rows stretch to 700-36 =
            // 664 wide.
            vertical.padding = new RectOffset(18, 18, 16, 16);
            vertical.childControlHeight = true;
            vertical.childControlWidth = true;
            vertical.childForceExpandHeight = false;
            vertical.childForceExpandWidth = true;

            CreateLabel(panelRect, "LOAD EXPEDITION", 40f, TextAlignmentOptions.Center, 24);
            slotActionLabel = CreateLabel(panelRect, "Select an action.", 54f, TextAlignmentOptions.Center, 18);
            // Normal wrapping with Overflow lets a long slot message wrap onto more lines and
            // spill past the label's box instead of being cut off.
            slotActionLabel.textWrappingMode = TextWrappingModes.Normal;
            slotActionLabel.overflowMode = TextOverflowModes.Overflow;

            var actionRow = CreateRow(panelRect, 44f);
            var actionGroup = actionRow.GetComponent<HorizontalLayoutGroup>();
            // The spacing and centering are applied only when the row has a HorizontalLayoutGroup;
            // otherwise the buttons keep the row's defaults.
            if (actionGroup != null)
            {
                actionGroup.childAlignment = TextAnchor.MiddleCenter;
                actionGroup.spacing = SettingsButtonRowGap;
            }
            loadSelectedButton = CreateButton(actionRow, "LOAD", LoadSelectedClicked, 168f, ButtonVisualStyle.Greens);
            overwriteSelectedButton = CreateButton(actionRow, "OVERWRITE", OverwriteSelectedClicked, 180f, ButtonVisualStyle.Blues);
            deleteSelectedButton = CreateButton(actionRow, "DELETE", DeleteSelectedClicked, 138f, ButtonVisualStyle.Reds);

            var exitRow = CreateRow(panelRect, 40f);
            var exitGroup = exitRow.GetComponent<HorizontalLayoutGroup>();
            if (exitGroup != null)
            {
                exitGroup.childAlignment = TextAnchor.MiddleCenter;
                exitGroup.spacing = 0f;
            }
            CreateButton(exitRow, "CANCEL", HideSlotActionPanel, 160f, ButtonVisualStyle.Grays);

            // The overlay starts hidden; it appears only when another handler activates it.
            slotActionPanel.SetActive(false);
        }

        /// <summary>
        /// Places a 40x40 button just left of the centered title text, measured from the text's
        /// preferred width. It assumes the title hangs centered from the top of the same parent, as
        /// BuildUi sets it.
        /// </summary>
        private void BuildInfoIconButton(Transform parent, TMP_Text title)
        {
            float titleWidth = title != null ? title.GetPreferredValues().x : 0f;
            // A null title or a measured width under 100 falls back to 420. A 500px title gives x
            // = -(250+14) = -264; with the right-edge pivot the icon ends 14px left of the text.
            if (titleWidth < 100f)
            {
                titleWidth = 420f;
            }

            var iconObject = new GameObject("InfoIconButton", typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            var iconRect = iconObject.GetComponent<RectTransform>();
            iconRect.SetParent(parent, false);
            iconRect.anchorMin = new Vector2(0.5f, 1f);
            iconRect.anchorMax = new Vector2(0.5f, 1f);
            iconRect.pivot = new Vector2(1f, 1f);
            iconRect.sizeDelta = new Vector2(40f, 40f);
            iconRect.anchoredPosition = new Vector2(-(titleWidth * 0.5f + 14f), -16f);

            var iconLayout = iconObject.GetComponent<LayoutElement>();
            // The icon ignores layout so the parent's group does not move it away from the title.
            iconLayout.ignoreLayout = true;

            var iconImage = iconObject.GetComponent<Image>();
            iconImage.preserveAspect = true;
            var infoSprite = LoadEmbeddedSprite("GarreLor.info-icon.png");
            // When the embedded sprite cannot be loaded, the button falls back to a tinted square
            // with a black "i" drawn in it.
            if (infoSprite != null)
            {
                iconImage.sprite = infoSprite;
                iconImage.color = Color.white;
            }
            else
            {
                iconImage.color = new Color(0.72f, 0.59f, 0.33f, 0.9f);
                var glyph = CreateTextElement(iconRect, "InfoGlyph");
                glyph.text = "i";
                glyph.alignment = TextAlignmentOptions.Center;
                glyph.fontSize = 28f;
                glyph.color = Color.black;
                // The glyph takes no raycasts, so a click on it lands on the icon's image and
                // reaches the button.
                glyph.raycastTarget = false;
            }

            var button = iconObject.GetComponent<Button>();
            // targetGraphic lets the button tint the icon image for its hover and press states.
            button.targetGraphic = iconImage;
            button.onClick.AddListener(ShowInfoPanel);
        }

        /// <summary>
        /// Returns a centered, single-line label with raycasts off, so the info text never blocks
        /// clicks on the links or buttons near it.
        /// </summary>
        private TextMeshProUGUI CreateInfoLine(Transform parent, string text, float height, int fontSize, Color color)
        {
            var label = CreateLabel(parent, text, height, TextAlignmentOptions.Center, fontSize);
            label.overflowMode = TextOverflowModes.Overflow;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.color = color;
            label.raycastTarget = false;
            return label;
        }

        private void CreateInfoLink(Transform parent, string url)
        {
            // The <u> rich-text tags underline the visible text, while the click handler is given
            // the bare address.
            var label = CreateInfoLine(parent, "<u>" + url + "</u>", 30f, 20, new Color(0.45f, 0.75f, 1f, 1f));
            // Raycasts are turned back on because a UI graphic needs them to receive the pointer
            // events the click handler relies on.
            label.raycastTarget = true;
            label.gameObject.AddComponent<UrlClickHandler>().Url = url;
        }

        /// <summary>
        /// Unlike the other overlays this panel is fully opaque, and its height follows its content
        /// rather than the 400 set in sizeDelta.
        /// </summary>
        private void BuildInfoPanel()
        {
            infoPanel = new GameObject("InfoOverlay", typeof(RectTransform), typeof(Image), typeof(LayoutElement));

            var overlayRectInfo = infoPanel.GetComponent<RectTransform>();
            overlayRectInfo.SetParent(rootContainer, false);
            overlayRectInfo.anchorMin = Vector2.zero;
            overlayRectInfo.anchorMax = Vector2.one;
            overlayRectInfo.offsetMin = Vector2.zero;
            overlayRectInfo.offsetMax = Vector2.zero;
            infoPanel.GetComponent<LayoutElement>().ignoreLayout = true;

            var overlayImage = infoPanel.GetComponent<Image>();
            overlayImage.color = new Color(0f, 0f, 0f, 0.62f);
            overlayImage.raycastTarget = true;

            var panel = new GameObject("InfoPanel", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup));
            var panelRect = panel.GetComponent<RectTransform>();
            panelRect.SetParent(overlayRectInfo, false);
            panelRect.anchorMin = new Vector2(0.5f, 0.5f);
            panelRect.anchorMax = new Vector2(0.5f, 0.5f);
            panelRect.pivot = new Vector2(0.5f, 0.5f);
            panelRect.sizeDelta = new Vector2(760f, 400f);

            var panelImage = panel.GetComponent<Image>();
            panelImage.color = new Color(0.49f, 0.44f, 0.33f, 1f);
            panelImage.sprite = GetRoundedRectSprite(NameEntryCornerRadius);
            panelImage.type = Image.Type.Sliced;
            panelImage.fillCenter = true;
            AddRoundedRim(panelRect, NameEntryCornerRadius, 3, SettingsPanelBorderColor, true, true);

            var infoVertical = panel.GetComponent<VerticalLayoutGroup>();
            infoVertical.spacing = 0f;
            infoVertical.padding = new RectOffset(24, 24, 20, 20);
            infoVertical.childControlHeight = true;
            infoVertical.childControlWidth = true;
            infoVertical.childForceExpandHeight = false;
            infoVertical.childForceExpandWidth = true;

            var panelSizer = panel.AddComponent<ContentSizeFitter>();
            panelSizer.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            // With PreferredSize vertical fit, height becomes the stacked rows plus padding: if
            // each line and spacer takes its passed height,
            // 40+14+30+30+30+30+16+30+30+16+30+30+20+42 plus 40 padding = 428. Width stays 760.
            panelSizer.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var infoWhite = Color.white;
            var infoAccent = new Color(0.95f, 0.85f, 0.55f, 1f);
            var p = panelRect;

            CreateInfoLine(p, "Expedition Save Manager and Timeout", 40f, 28, infoAccent);
            CreateConfirmSpacer(p, 14f);
            CreateInfoLine(p, "If you like the ESM mod for Peak,", 30f, 20, infoWhite);
            CreateInfoLine(p, "how about contributing $1 or $2 for coffee relief", 30f, 20, infoWhite);
            CreateInfoLine(p, "it would be greatly appreciated!", 30f, 20, infoWhite);
            CreateInfoLink(p, InfoCoffeeUrl);
            CreateConfirmSpacer(p, 16f);
            CreateInfoLine(p, "Report any bugs at", 30f, 20, infoWhite);
            CreateInfoLink(p, InfoIssuesUrl);
            CreateConfirmSpacer(p, 16f);
            CreateInfoLine(p, "Any comments or suggestions", 30f, 20, infoWhite);
            CreateInfoLink(p, InfoDiscussionsUrl);

            CreateConfirmSpacer(p, 20f);
            var infoBtnRow = CreateRow(p, 42f);
            var infoBtnGroup = infoBtnRow.GetComponent<HorizontalLayoutGroup>();
            if (infoBtnGroup != null)
            {
                infoBtnGroup.childAlignment = TextAnchor.MiddleCenter;
            }
            CreateButton(infoBtnRow, "CLOSE", HideInfoPanel, 146f, ButtonVisualStyle.Greens);

            // The logo is optional: when the embedded sprite is missing, the panel is built
            // without it.
            var infoIconSprite = LoadEmbeddedSprite("GarreLor.ESM-icon.png");
            if (infoIconSprite != null)
            {
                var esmIconObj = new GameObject("InfoEsmIcon", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
                var esmIconRect = esmIconObj.GetComponent<RectTransform>();
                esmIconRect.SetParent(p, false);
                // Ignoring layout lets the logo sit at a fixed spot in the panel's top-left
                // corner, 14px in and 20px down, overlapping the rows instead of adding one.
                esmIconObj.GetComponent<LayoutElement>().ignoreLayout = true;
                esmIconRect.anchorMin = new Vector2(0f, 1f);
                esmIconRect.anchorMax = new Vector2(0f, 1f);
                esmIconRect.pivot = new Vector2(0f, 1f);
                esmIconRect.sizeDelta = new Vector2(120f, 120f);
                esmIconRect.anchoredPosition = new Vector2(14f, -20f);
                var esmIconImg = esmIconObj.GetComponent<Image>();
                esmIconImg.sprite = infoIconSprite;
                esmIconImg.preserveAspect = true;
                // Raycasts are off so the logo never intercepts clicks on the text beneath it.
                esmIconImg.raycastTarget = false;
            }

            infoPanel.SetActive(false);
        }

        private void ShowInfoPanel()
        {
            // The null guard makes a click before BuildInfoPanel has run do nothing.
            if (infoPanel == null) return;
            infoPanel.SetActive(true);
            // Moving the overlay to the end of rootContainer draws it above the rows, the
            // top-right buttons and any overlay built after it, so it also gets the clicks first.
            infoPanel.transform.SetAsLastSibling();
        }

        private void HideInfoPanel()
        {
            // Hiding only deactivates the overlay; its sibling position is left as ShowInfoPanel
            // put it.
            if (infoPanel != null)
            {
                infoPanel.SetActive(false);
            }
        }

        /// <summary>
        /// A general dialog whose message starts empty; callers fill confirmLabel and choose
        /// whether the ALT button shows. Width is ConfirmPanelWidth and height follows the wrapped
        /// message.
        /// </summary>
        private void BuildConfirmationPanel()
        {
            confirmPanel = new GameObject("ConfirmOverlay", typeof(RectTransform), typeof(Image), typeof(LayoutElement));

            var overlayRect = confirmPanel.GetComponent<RectTransform>();
            overlayRect.SetParent(rootContainer, false);
            overlayRect.anchorMin = Vector2.zero;
            overlayRect.anchorMax = Vector2.one;
            overlayRect.offsetMin = Vector2.zero;
            overlayRect.offsetMax = Vector2.zero;
            confirmPanel.GetComponent<LayoutElement>().ignoreLayout = true;

            var overlayImage = confirmPanel.GetComponent<Image>();
            overlayImage.color = new Color(0f, 0f, 0f, 0.62f);
            overlayImage.raycastTarget = true;

            var panel = new GameObject("ConfirmPanel", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup));
            var panelRect = panel.GetComponent<RectTransform>();
            panelRect.SetParent(overlayRect, false);
            panelRect.anchorMin = new Vector2(0.5f, 0.5f);
            panelRect.anchorMax = new Vector2(0.5f, 0.5f);
            panelRect.pivot = new Vector2(0.5f, 0.5f);
            panelRect.sizeDelta = new Vector2(ConfirmPanelWidth, 250f);

            var panelImage = panel.GetComponent<Image>();
            panelImage.color = new Color(0.49f, 0.44f, 0.33f, 0.85f);
            panelImage.sprite = GetRoundedRectSprite(NameEntryCornerRadius);
            panelImage.type = Image.Type.Sliced;
            panelImage.fillCenter = true;
            AddRoundedRim(panelRect, NameEntryCornerRadius, 3, SettingsPanelBorderColor, true, true);

            var vertical = panel.GetComponent<VerticalLayoutGroup>();
            vertical.spacing = 0f;
            vertical.padding = new RectOffset(18, 18, 16, 16);
            vertical.childControlHeight = true;
            vertical.childControlWidth = true;
            vertical.childForceExpandHeight = false;
            vertical.childForceExpandWidth = true;

            CreateConfirmSpacer(panelRect, 8f);
            // Top alignment keeps the first message line under the 8px spacer however many lines
            // the text wraps to.
            confirmLabel = CreateLabel(panelRect, string.Empty, 40f, TextAlignmentOptions.Top, ConfirmMessageFontSize);
            confirmLabel.textWrappingMode = TextWrappingModes.Normal;
            confirmLabel.overflowMode = TextOverflowModes.Overflow;
            CreateConfirmSpacer(panelRect, ConfirmGapBelowMessage);

            // Because the vertical fit is PreferredSize, the panel grows by each extra wrapped
            // message line and the buttons stay below it.
            var confirmSizer = panel.AddComponent<ContentSizeFitter>();
            confirmSizer.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            confirmSizer.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var buttonRow = CreateRow(panelRect, 42f);
            var buttonGroup = buttonRow.GetComponent<HorizontalLayoutGroup>();
            if (buttonGroup != null)
            {
                buttonGroup.childAlignment = TextAnchor.MiddleCenter;
                buttonGroup.spacing = SettingsButtonRowGap;
            }
            // Left to right the row reads CANCEL, ALT, CONFIRM; CANCEL closes through
            // HideConfirmation.
            CreateButton(buttonRow, "CANCEL", HideConfirmation, 146f, ButtonVisualStyle.Reds);
            confirmAltButton = CreateButton(buttonRow, "ALT", ConfirmAltClicked, 146f, ButtonVisualStyle.Blues);
            // ALT starts inactive, and the horizontal group skips inactive children, so by default
            // CANCEL and CONFIRM sit centered as a pair.
            confirmAltButton.gameObject.SetActive(false);
            confirmYesButton = CreateButton(buttonRow, "CONFIRM", ConfirmActionClicked, 146f, ButtonVisualStyle.Greens);

            confirmPanel.SetActive(false);
        }

        /// <summary>
        /// Builds the save-name dialog at a fixed ConfirmPanelWidth by 200, with no size fitter;
        /// the title and input are kept in fields so callers can change the heading and read the
        /// entered name.
        /// </summary>
        private void BuildNameEntryPanel()
        {
            nameEntryPanel = new GameObject("SaveNameOverlay", typeof(RectTransform), typeof(Image), typeof(LayoutElement));

            var overlayRect = nameEntryPanel.GetComponent<RectTransform>();
            overlayRect.SetParent(rootContainer, false);
            overlayRect.anchorMin = Vector2.zero;
            overlayRect.anchorMax = Vector2.one;
            overlayRect.offsetMin = Vector2.zero;
            overlayRect.offsetMax = Vector2.zero;
            nameEntryPanel.GetComponent<LayoutElement>().ignoreLayout = true;

            var overlayImage = nameEntryPanel.GetComponent<Image>();
            overlayImage.color = new Color(0f, 0f, 0f, 0.62f);
            overlayImage.raycastTarget = true;

            var panel = new GameObject("SaveNamePanel", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup));
            var panelRect = panel.GetComponent<RectTransform>();
            panelRect.SetParent(overlayRect, false);
            panelRect.anchorMin = new Vector2(0.5f, 0.5f);
            panelRect.anchorMax = new Vector2(0.5f, 0.5f);
            panelRect.pivot = new Vector2(0.5f, 0.5f);
            panelRect.sizeDelta = new Vector2(ConfirmPanelWidth, 200f);

            var panelImage = panel.GetComponent<Image>();
            panelImage.color = new Color(0.49f, 0.44f, 0.33f, 0.74f);
            panelImage.sprite = GetRoundedRectSprite(NameEntryCornerRadius);
            panelImage.type = Image.Type.Sliced;
            panelImage.fillCenter = true;
            AddRoundedRim(panelRect, NameEntryCornerRadius, 3, SettingsPanelBorderColor, true, true);

            var vertical = panel.GetComponent<VerticalLayoutGroup>();
            vertical.spacing = 10f;
            vertical.spacing = 20f;
            vertical.padding = new RectOffset(18, 18, 16, 16);
            vertical.childControlHeight = true;
            vertical.childControlWidth = true;
            vertical.childForceExpandHeight = false;
            vertical.childForceExpandWidth = true;

            nameEntryTitle = CreateLabel(panelRect, "NAME SAVE", 32f, TextAlignmentOptions.Center, 24);
            // The title's LayoutElement holds it at 38px minimum and preferred height, so the
            // group cannot squeeze it when the panel is tight.
            var nameTitleLayout = nameEntryTitle.gameObject.AddComponent<LayoutElement>();
            nameTitleLayout.preferredHeight = 38f;
            nameTitleLayout.minHeight = 38f;

            // CreateInput's return value is kept in nameEntryInput, which ConfirmNameEntry can
            // read when CONFIRM is pressed.
            nameEntryInput = CreateInput(panelRect);

            var row = CreateRow(panelRect, 42f);
            var rowGroup = row.GetComponent<HorizontalLayoutGroup>();
            if (rowGroup != null)
            {
                rowGroup.childAlignment = TextAnchor.MiddleCenter;
                rowGroup.spacing = SettingsButtonRowGap;
            }
            CreateButton(row, "CANCEL", HideNameEntryPanel, 146f, ButtonVisualStyle.Reds);
            CreateButton(row, "CONFIRM", ConfirmNameEntry, 146f, ButtonVisualStyle.Greens);

            // The dialog starts hidden like the other overlays.
            nameEntryPanel.SetActive(false);
        }
    }
}

/*
 * Builds the pause page's whole interface in code, once, under a translucent root panel anchored
 * inside the page's own rect. The title and two inactive notice labels are pinned at the top, and
 * a two-column grid of absolutely-positioned buttons sits at the top-right. Below them runs a
 * vertical flow of navigation, save, quit-decision, header, status and scrollable save-list rows.
 * BuildUi fills the fields (rootContainer, buttons, labels, saveListContent) that the rest of the
 * partial class reads, then calls the builders for the remaining panels. A coroutine can log the
 * title label's laid-out geometry and its siblings for layout debugging.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Zorro.UI;
using UnityEngine.EventSystems;
using Zorro.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarreLor
{
    internal sealed partial class SaveManagerPausePage : UIPage
    {
        /// <summary>
        /// uiBuilt is set before anything else, so it is true even when the page transform is not a
        /// RectTransform and nothing at all gets created.
        /// </summary>
        private void BuildUi()
        {
            this.uiBuilt = true;
            Transform parentTransform = base.transform;
            RectTransform rectTransform = parentTransform as RectTransform;
            if (!(rectTransform == null))
            {
                // Passing the component types to the constructor adds them at creation, which is
                // what lets the GetComponent calls below find them.
                GameObject gameObject = new GameObject("ExpeditionSaveManagerRoot", new Type[]
                {
                    typeof(RectTransform),
                    typeof(Image),
                    typeof(VerticalLayoutGroup),
                    typeof(ContentSizeFitter)
                });
                this.rootContainer = gameObject.GetComponent<RectTransform>();
                this.rootContainer.SetParent(rectTransform, false);
                // With zero offsets the root fills the middle 82% of the page's width and 86% of
                // its height; on a 1920x1080 page that is about 1574x929.
                this.rootContainer.anchorMin = new Vector2(0.09f, 0.07f);
                this.rootContainer.anchorMax = new Vector2(0.91f, 0.93f);
                this.rootContainer.offsetMin = Vector2.zero;
                this.rootContainer.offsetMax = Vector2.zero;
                // A black backdrop at 0.22 alpha dims the page behind the manager without hiding
                // it.
                gameObject.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.22f);
                VerticalLayoutGroup verticalLayoutGroup = gameObject.GetComponent<VerticalLayoutGroup>();
                verticalLayoutGroup.spacing = 8f;
                verticalLayoutGroup.padding = new RectOffset(16, 16, 14, 14);
                // The group sets each flow child's height from its preferred height and stretches
                // its width across the root, less 16px padding on each side.
                verticalLayoutGroup.childControlHeight = true;
                verticalLayoutGroup.childControlWidth = true;
                verticalLayoutGroup.childForceExpandHeight = false;
                verticalLayoutGroup.childForceExpandWidth = true;
                ContentSizeFitter contentSizeFitter = gameObject.GetComponent<ContentSizeFitter>();
                // Both fit modes are unconstrained, so this fitter never resizes the root; its
                // size comes only from the anchors above.
                contentSizeFitter.verticalFit = ContentSizeFitter.FitMode.Unconstrained;
                contentSizeFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

                TMP_Text titleLabel = CreateLabel(rootContainer, "Expedition Save Manager - 2.4.14", 40f,
                    TextAlignmentOptions.Center, 36);
                // Overflow lets the title draw past its box instead of wrapping or truncating.
                titleLabel.overflowMode = TextOverflowModes.Overflow;
                titleLabel.fontStyle = FontStyles.UpperCase;

                titleLabel.color = new Color(0.72f, 0.59f, 0.33f, 1f);
                RectTransform titleRT = titleLabel.rectTransform;
                // The title must be taken out of the VerticalLayoutGroup, or the group would
                // overwrite the anchors and position set below; this only works when CreateLabel
                // attached a LayoutElement.
                LayoutElement titleLayout = titleLabel.GetComponent<LayoutElement>();
                if (titleLayout != null)
                {
                    titleLayout.ignoreLayout = true; // remove from the VerticalLayoutGroup
                }

                // The anchor and pivot are at top-center, so the 600x44 box hangs 14px below the
                // root's top edge, matching the top padding, and spans y -14 to -58.
                titleRT.anchorMin = new Vector2(0.5f, 1f);
                titleRT.anchorMax = new Vector2(0.5f, 1f);
                titleRT.pivot = new Vector2(0.5f, 1f);
                titleRT.sizeDelta = new Vector2(600f, 44f);
                titleRT.anchoredPosition = new Vector2(0f, -14f);
                // The info icon is placed relative to the title label, so the title's rect must be
                // set first.
                BuildInfoIconButton(this.rootContainer, titleLabel);

                // ── Update notice label ───────────────────────────────────────────
                updateNoticeLabel = CreateLabel(rootContainer, string.Empty, 26f,
                    TextAlignmentOptions.Center, 22);
                // The update notice starts empty and inactive, so it neither shows nor takes space
                // until text is assigned and it is activated.
                updateNoticeLabel.fontStyle = FontStyles.Normal;
                updateNoticeLabel.overflowMode = TextOverflowModes.Overflow;
                updateNoticeLabel.color = new Color(1f, 0.25f, 0.25f, 1f);
                // With raycasts off, the label cannot swallow clicks meant for the buttons drawn
                // near it.
                updateNoticeLabel.raycastTarget = false;
                LayoutElement noticeLayout = updateNoticeLabel.GetComponent<LayoutElement>();
                if (noticeLayout != null)
                {
                    noticeLayout.ignoreLayout = true;
                }

                RectTransform noticeRT = updateNoticeLabel.rectTransform;
                noticeRT.anchorMin = new Vector2(0.5f, 1f);
                noticeRT.anchorMax = new Vector2(0.5f, 1f);
                noticeRT.pivot = new Vector2(0.5f, 1f);
                noticeRT.sizeDelta = new Vector2(600f, 36f);
                // The notice's top at -56 sits right where the title's box ends at -58.
                noticeRT.anchoredPosition = new Vector2(0f, -56f);
                updateNoticeLabel.gameObject.SetActive(false);
                tfaDetectedLabel = CreateLabel(rootContainer, "TFA detected", 26f,
                    TextAlignmentOptions.Center, 22);
                tfaDetectedLabel.fontStyle = FontStyles.Normal;
                tfaDetectedLabel.overflowMode = TextOverflowModes.Overflow;
                tfaDetectedLabel.color = new Color(0.72f, 0.55f, 1f, 1f);
                tfaDetectedLabel.raycastTarget = false;
                LayoutElement tfaLayout = tfaDetectedLabel.GetComponent<LayoutElement>();
                // This uses the same detach-from-layout step as the title, so the manual placement
                // below is kept.
                if (tfaLayout != null) tfaLayout.ignoreLayout = true;
                RectTransform tfaRT = tfaDetectedLabel.rectTransform;
                tfaRT.anchorMin = new Vector2(0.5f, 1f);
                tfaRT.anchorMax = new Vector2(0.5f, 1f);
                tfaRT.pivot = new Vector2(0.5f, 1f);
                tfaRT.sizeDelta = new Vector2(600f, 30f);
                // It shares the update notice's slot at y -56, so the two labels overlap whenever
                // both are active.
                tfaRT.anchoredPosition = new Vector2(0f, -56f);
                tfaDetectedLabel.gameObject.SetActive(false);
                // ── Autosave slots button (top-right corner) ──────────────────────────
                // Placed outside the title row as an absolutely-positioned element
                // anchored to the top-right of rootContainer, level with the label.
                this.autosaveSlotsButton = this.CreateButton(
                    this.rootContainer, "xxxAutosaves: 10",
                    new Action(this.OpenAutosaveSlotsPanelClicked), 140f,
                    ButtonVisualStyle.Greens);

                // Detach from layout flow and pin top-right
                RectTransform autoBtnRT = this.autosaveSlotsButton.GetComponent<RectTransform>();
                // Each top-right button is detached from the flow like the title. Otherwise the
                // group would stack it among the rows and ignore the anchors set after.
                LayoutElement autoLE = this.autosaveSlotsButton.GetComponent<LayoutElement>();
                if (autoLE != null)
                    autoLE.ignoreLayout = true;

                // Top-right anchor and pivot make anchoredPosition measure from the root's
                // top-right corner; x -16 matches the right padding.
                autoBtnRT.anchorMin = new Vector2(1f, 1f);
                autoBtnRT.anchorMax = new Vector2(1f, 1f);
                autoBtnRT.pivot = new Vector2(1f, 1f);
                Vector2 autoBtnSize = autoBtnRT.sizeDelta;
                // btnH keeps whatever height CreateButton gave the button and falls back to 40
                // when that is zero or less; every top-right button reuses it.
                float btnH = autoBtnSize.y > 0f ? autoBtnSize.y : 40f;
                // Wide enough that "Autosaves: 10" fits comfortably
                autoBtnRT.sizeDelta = new Vector2(240f, btnH);
                // Vertically center with title (title y ≈ -14, pivot is top so shift down half height)
                autoBtnRT.anchoredPosition = new Vector2(-16f, -18f);

                // ── PauseEverything toggle — third absolutely-positioned top-right button ──
                this.pauseToggleButton = this.CreateButton(
                    this.rootContainer, "TIMEOUT",
                    new Action(this.TogglePauseClicked),
                    240f,
                    ButtonVisualStyle.Greens);

                // The buttons form a grid with columns at x -16 and -266, leaving a 10px gap
                // between 240px buttons. Rows sit at y -18, -70 and -122, 52 apart, so a 40px
                // height leaves 12px between them. This one is the bottom of the right column.
                RectTransform pauseToggleBtnRT = this.pauseToggleButton.GetComponent<RectTransform>();
                LayoutElement pauseToggleLE = this.pauseToggleButton.GetComponent<LayoutElement>();
                if (pauseToggleLE != null)
                    pauseToggleLE.ignoreLayout = true;

                pauseToggleBtnRT.anchorMin = new Vector2(1f, 1f);
                pauseToggleBtnRT.anchorMax = new Vector2(1f, 1f);
                pauseToggleBtnRT.pivot = new Vector2(1f, 1f);
                pauseToggleBtnRT.sizeDelta = new Vector2(240f, btnH);
                pauseToggleBtnRT.anchoredPosition = new Vector2(-16f, -122f);

                this.playerSwapButton = this.CreateButton(
                    this.rootContainer, "PLAYER SWAP",
                    new Action(this.OpenPlayerSwapPanel),
                    240f,
                    ButtonVisualStyle.Blues);

                // Player swap takes the bottom cell of the left column and starts inactive.
                RectTransform playerSwapBtnRT = this.playerSwapButton.GetComponent<RectTransform>();
                LayoutElement playerSwapLE = this.playerSwapButton.GetComponent<LayoutElement>();
                if (playerSwapLE != null)
                    playerSwapLE.ignoreLayout = true;

                playerSwapBtnRT.anchorMin = new Vector2(1f, 1f);
                playerSwapBtnRT.anchorMax = new Vector2(1f, 1f);
                playerSwapBtnRT.pivot = new Vector2(1f, 1f);
                playerSwapBtnRT.sizeDelta = new Vector2(240f, btnH);
                playerSwapBtnRT.anchoredPosition = new Vector2(-266f, -122f);
                this.playerSwapButton.gameObject.SetActive(false);

                // ── Return to Airport button ──────────────────────────────────────────
                this.returnToAirportButton = this.CreateButton(
                    this.rootContainer, "RETURN TO AIRPORT",
                    new Action(this.ReturnToAirportClicked),
                    180f,
                    ButtonVisualStyle.Blues);

                // Return to airport fills the middle cell of the right column, between the
                // autosave and TIMEOUT buttons.
                RectTransform rtaBtnRT = this.returnToAirportButton.GetComponent<RectTransform>();
                LayoutElement rtaLE = this.returnToAirportButton.GetComponent<LayoutElement>();
                if (rtaLE != null) rtaLE.ignoreLayout = true;

                rtaBtnRT.anchorMin = new Vector2(1f, 1f);
                rtaBtnRT.anchorMax = new Vector2(1f, 1f);
                rtaBtnRT.pivot = new Vector2(1f, 1f);
                rtaBtnRT.sizeDelta = new Vector2(240f, btnH);
// Sits one row below the autosave button.
                rtaBtnRT.anchoredPosition = new Vector2(-16f, -70f);

// ── TFA View button ───────────────────────────────────────────
                this.tfaViewButton = this.CreateButton(
                    this.rootContainer, "TFA EXPEDITIONS",
                    new Action(this.TfaViewClicked),
                    240f, ButtonVisualStyle.Purple);

                // The TFA view button takes the top cell of the left column, beside the autosave
                // button.
                RectTransform tfaViewBtnRT = this.tfaViewButton.GetComponent<RectTransform>();
                LayoutElement tfaViewLE = this.tfaViewButton.GetComponent<LayoutElement>();
                if (tfaViewLE != null) tfaViewLE.ignoreLayout = true;
                tfaViewBtnRT.anchorMin = new Vector2(1f, 1f);
                tfaViewBtnRT.anchorMax = new Vector2(1f, 1f);
                tfaViewBtnRT.pivot = new Vector2(1f, 1f);
                tfaViewBtnRT.sizeDelta = new Vector2(240f, btnH);
                tfaViewBtnRT.anchoredPosition = new Vector2(-266f, -18f);
                this.tfaViewButton.gameObject.SetActive(false);    // hidden until TFA detected

                // The title, labels and top-right buttons all ignore layout, so this navigation
                // row is the first child the vertical group actually stacks.
                RectTransform navRow = this.CreateRow(this.rootContainer, 44f);
                this.CreateButton(navRow, "BACK TO PEAK", new Action(this.GoBack), 156f,
                    ButtonVisualStyle.Reds);
                // The expeditions menu button starts inactive, so at first BACK TO PEAK is the
                // only visible navigation entry.
                this.mainButton = this.CreateButton(navRow, "EXPEDITIONS MENU",
                    new Action(this.GoToExpeditionList), 186f, ButtonVisualStyle.ExpeditionKhaki);
                this.mainButton.gameObject.SetActive(false);

                this.standardSaveRow = this.CreateRow(this.rootContainer, 40f);
                this.quickSaveButton = this.CreateButton(this.standardSaveRow, "QUICK SAVE",
                    new Action(this.QuickSaveClicked), 150f, ButtonVisualStyle.Blues);
                this.saveButton = this.CreateButton(this.standardSaveRow, "SAVE", new Action(this.SaveClicked),
                    120f, ButtonVisualStyle.Greens);
                // REFRESH is not kept in a field, so its label and visibility cannot be changed
                // later through this class.
                CreateButton(this.standardSaveRow, "REFRESH", new Action(this.RefreshFromSource),
                    114f, ButtonVisualStyle.Grays);

                // The quit decision row wraps a button row in its own vertical group and reserves
                // 44px. Because it starts inactive, the parent group skips it until it is
                // activated.
                GameObject quitDecisionRowObject = new GameObject("QuitDecisionRow", new Type[]
                {
                    typeof(RectTransform),
                    typeof(VerticalLayoutGroup),
                    typeof(LayoutElement)
                });
                this.quitDecisionRow = quitDecisionRowObject.GetComponent<RectTransform>();
                this.quitDecisionRow.SetParent(this.rootContainer, false);
                VerticalLayoutGroup quitDecisionRowLayout = quitDecisionRowObject.GetComponent<VerticalLayoutGroup>();
                quitDecisionRowLayout.spacing = 6f;
                quitDecisionRowLayout.padding = new RectOffset(0, 0, 0, 0);
                quitDecisionRowLayout.childControlHeight = true;
                quitDecisionRowLayout.childControlWidth = true;
                quitDecisionRowLayout.childForceExpandHeight = false;
                quitDecisionRowLayout.childForceExpandWidth = true;
                LayoutElement quitDecisionRowElement = quitDecisionRowObject.GetComponent<LayoutElement>();
                quitDecisionRowElement.minHeight = 44f;
                quitDecisionRowElement.preferredHeight = 44f;
                RectTransform parent = this.CreateRow(this.quitDecisionRow, 42f);
                this.CreateButton(parent, "SAVE & QUIT", new Action(this.SaveAndQuitClicked), 176f,
                    ButtonVisualStyle.Blues);
                this.CreateButton(parent, "CANCEL QUIT", new Action(this.CancelQuitClicked), 156f,
                    ButtonVisualStyle.Grays);
                this.quitDecisionRow.gameObject.SetActive(false);
                // The section header is the next flow row after the save row, or after the quit
                // row when that one is active.
                sectionHeaderLabel = CreateLabel(rootContainer, "Expeditions:", 60f,
                    TextAlignmentOptions.Left, 36);
                sectionHeaderLabel.fontStyle = FontStyles.UpperCase;

                sectionHeaderLabel.color = new Color(0.3f, 0.55f, 1f, 1f);

                headerIconImage = AddHeaderIcon();

// ── TFA SAVED MAPS button ─────────────────────────────────────
                this.tfaMapsButton = this.CreateButton(
                    this.rootContainer, "TFA SAVED MAPS",
                    new Action(this.TfaMapsClicked),
                    240f, ButtonVisualStyle.Purple);

                // TFA saved maps fills the middle cell of the left column and starts inactive like
                // the other TFA button.
                RectTransform tfaMapsBtnRT = this.tfaMapsButton.GetComponent<RectTransform>();
                LayoutElement tfaMapsLE = this.tfaMapsButton.GetComponent<LayoutElement>();
                if (tfaMapsLE != null) tfaMapsLE.ignoreLayout = true;
                tfaMapsBtnRT.anchorMin = new Vector2(1f, 1f);
                tfaMapsBtnRT.anchorMax = new Vector2(1f, 1f);
                tfaMapsBtnRT.pivot = new Vector2(1f, 1f);
                tfaMapsBtnRT.sizeDelta = new Vector2(240f, btnH);
                tfaMapsBtnRT.anchoredPosition = new Vector2(-266f, -70f);
                this.tfaMapsButton.gameObject.SetActive(false);

                // The status row lays its children out left to right without stretching them, so
                // the label and note banner keep their own preferred widths.
                GameObject statusRow = new GameObject("StatusRow", new Type[]
                {
                    typeof(RectTransform),
                    typeof(HorizontalLayoutGroup),
                    typeof(LayoutElement)
                });
                RectTransform statusRowRect = statusRow.GetComponent<RectTransform>();
                statusRowRect.SetParent(this.rootContainer, false);
                HorizontalLayoutGroup statusRowLayout = statusRow.GetComponent<HorizontalLayoutGroup>();
                statusRowLayout.spacing = 10f;
                statusRowLayout.childAlignment = TextAnchor.MiddleLeft;
                statusRowLayout.childControlWidth = true;
                statusRowLayout.childControlHeight = true;
                statusRowLayout.childForceExpandWidth = false;
                statusRowLayout.childForceExpandHeight = false;
                this.statusRowElement = statusRow.GetComponent<LayoutElement>();

                // The row is fixed at 58px with zero flexible height, so any spare vertical space
                // goes to the save list (flexibleHeight 1) and not here.
                this.statusRowElement.minHeight = 58f;
                this.statusRowElement.preferredHeight = 58f;
                this.statusRowElement.flexibleHeight = 0f;
                this.statusLabel = this.CreateLabel(statusRowRect, string.Empty, 26f, TextAlignmentOptions.Left,
                    16);
                // The label copies templateButtonText's color when one is available, so it matches
                // the game's button text; otherwise it uses a light grey.
                this.statusLabel.color = templateButtonText != null ? templateButtonText.color : new Color(0.9f, 0.9f, 0.9f, 0.95f);
                // The expedition note banner is added to the same row, so it sits to the right of
                // the status text.
                this.BuildExpeditionNoteBanner(statusRowRect);
                GameObject saveListContainer = new GameObject("SaveListContainer", new Type[]
                {
                    typeof(RectTransform),
                    typeof(Image),
                    typeof(LayoutElement)
                });
                RectTransform saveListContainerRect = saveListContainer.GetComponent<RectTransform>();
                saveListContainerRect.SetParent(this.rootContainer, false);
                Image image = saveListContainer.GetComponent<Image>();
                image.color = new Color(0f, 0f, 0f, 0.35f);
                // The container's sliced rounded sprite uses the main list's corner radius.
                image.sprite = GetRoundedRectSprite(MainListCornerRadius);
                image.type = UnityEngine.UI.Image.Type.Sliced;
                image.fillCenter = true;
                LayoutElement saveListContainerElement = saveListContainer.GetComponent<LayoutElement>();
                // The list asks for 488px and never gets less than 360px. As the only flexible row
                // it absorbs whatever height is left in the root.
                saveListContainerElement.preferredHeight = 488f;
                saveListContainerElement.minHeight = 360f;
                saveListContainerElement.flexibleHeight = 1f;
                // The ScrollRect is added after creation, not in the constructor list; its
                // viewport and content are wired up further down, once both exist.
                ScrollRect scrollRect = saveListContainer.AddComponent<ScrollRect>();
                scrollRect.horizontal = false;
                scrollRect.vertical = true;
                scrollRect.movementType = ScrollRect.MovementType.Clamped;
                // One wheel step moves the list by 32 units.
                scrollRect.scrollSensitivity = 32f;
                GameObject viewportObject = new GameObject("Viewport", new Type[]
                {
                    typeof(RectTransform),
                    typeof(Image),
                    typeof(Mask)
                });
                // The viewport is inset 10px on the left, top and bottom and 28px on the right,
                // which leaves room for the scrollbar beside it.
                RectTransform viewportRect = viewportObject.GetComponent<RectTransform>();
                viewportRect.SetParent(saveListContainerRect, false);
                viewportRect.anchorMin = Vector2.zero;
                viewportRect.anchorMax = Vector2.one;
                viewportRect.offsetMin = new Vector2(10f, 10f);
                viewportRect.offsetMax = new Vector2(-28f, -10f);
                viewportObject.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.12f);
                // The mask still clips the list to the viewport even though its own graphic is not
                // drawn.
                viewportObject.GetComponent<Mask>().showMaskGraphic = false;
                GameObject contentObject = new GameObject("Content", new Type[]
                {
                    typeof(RectTransform),
                    typeof(VerticalLayoutGroup),
                    typeof(ContentSizeFitter)
                });
                this.saveListContent = contentObject.GetComponent<RectTransform>();
                this.saveListContent.SetParent(viewportRect, false);
                // Content is pinned to the top, stretches across the width and pivots at the top,
                // so it grows downward as entries are added.
                this.saveListContent.anchorMin = new Vector2(0f, 1f);
                this.saveListContent.anchorMax = new Vector2(1f, 1f);
                this.saveListContent.pivot = new Vector2(0.5f, 1f);
                this.saveListContent.offsetMin = new Vector2(2f, 0f);
                this.saveListContent.offsetMax = new Vector2(-2f, 0f);
                // Together with the PreferredSize fitter, content height becomes the sum of its
                // entries plus spacing and padding. Three 60px entries give 2+60+8+60+8+60+2 =
                // 200.
                VerticalLayoutGroup contentLayout = contentObject.GetComponent<VerticalLayoutGroup>();
                contentLayout.spacing = 8f;
                contentLayout.padding = new RectOffset(2, 2, 2, 2);
                contentLayout.childControlHeight = true;
                contentLayout.childControlWidth = true;
                contentLayout.childForceExpandHeight = false;
                contentLayout.childForceExpandWidth = true;
                ContentSizeFitter contentFitter = contentObject.GetComponent<ContentSizeFitter>();
                contentFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
                contentFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
                // The scrollbar is created in the container, not in the viewport, so the mask does
                // not clip it.
                Scrollbar scrollbar = this.CreateVerticalScrollbar(saveListContainerRect);
                // All three references must be set, or the ScrollRect cannot clip, scroll or drive
                // the scrollbar.
                scrollRect.viewport = viewportRect;
                scrollRect.content = this.saveListContent;
                scrollRect.verticalScrollbar = scrollbar;
                scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
                // Rim is added here, after all children exist, so it renders on top of
                // everything — including the scrollbar handle which otherwise draws over
                // the bottom-right sibling corner border.
                AddRoundedRim(saveListContainerRect, 12, 2, LevelPickerBorderColor, false, false);

                // Re-parent absolutely-positioned top-right buttons to the very end of
                // rootContainer so they render above the save list (which is a sibling
                // that would otherwise paint over them).
                if (this.autosaveSlotsButton != null)
                    this.autosaveSlotsButton.GetComponent<RectTransform>().SetAsLastSibling();
                // Each SetAsLastSibling call moves its button to the end in turn, so the final
                // order ends with the player swap button drawn topmost. These buttons ignore
                // layout, so reordering them leaves the flow rows unchanged.
                if (this.returnToAirportButton != null)
                    this.returnToAirportButton.GetComponent<RectTransform>().SetAsLastSibling();
                if (this.tfaViewButton != null)
                    this.tfaViewButton.GetComponent<RectTransform>().SetAsLastSibling();
                if (this.tfaMapsButton != null)
                    this.tfaMapsButton.GetComponent<RectTransform>().SetAsLastSibling();
                if (this.pauseToggleButton != null)
                    this.pauseToggleButton.GetComponent<RectTransform>().SetAsLastSibling();
                if (this.playerSwapButton != null)
                    this.playerSwapButton.GetComponent<RectTransform>().SetAsLastSibling();

                // The panel builders are called last, once every field assigned above holds its
                // object.
                this.BuildSlotActionPanel();
                this.BuildNameEntryPanel();
                this.BuildMultiNameEntryPanel();
                this.BuildMultiEntryPanel();
                this.BuildConfirmationPanel();
                this.BuildReplacementPickerPanel();
                this.BuildInfoPanel();
                this.BuildPlayerSwapPanel();
            }
        }

        /// <summary>
        /// Waits two frames before reading anything, so the rect sizes it logs reflect a finished
        /// layout pass rather than the values from build time.
        /// </summary>
        private IEnumerator LogTitleLabelDiagnostics(TMP_Text titleLabel)
        {
            yield return null;
            yield return null;
            // Only the label itself is checked for null; the code below assumes the label still
            // has a parent transform.
            if (titleLabel == null) { Debug.Log("[TitleDebug] titleLabel is null."); yield break; }

            RectTransform rt = titleLabel.GetComponent<RectTransform>();
            RectTransform parentRow = rt.parent as RectTransform;
            UnityEngine.UI.Graphic g = titleLabel;
            string fontName = titleLabel.font != null ? titleLabel.font.name : "NULL";
            // Parent sizes read N/A when the parent is not a RectTransform.
            string parentWidth = parentRow != null ? parentRow.rect.width.ToString() : "N/A";
            string parentHeight = parentRow != null ? parentRow.rect.height.ToString() : "N/A";
            Debug.Log($"[TitleDebug] text='{titleLabel.text}' activeInHierarchy={titleLabel.gameObject.activeInHierarchy} " +
                      $"rectSize={rt.rect.width}x{rt.rect.height} anchoredPos={rt.anchoredPosition} " +
                      $"color={g.color} fontSize={titleLabel.fontSize} font={fontName} " +
                      $"parentRowSize={parentWidth}x{parentHeight} " +
                      $"siblingIndex={rt.GetSiblingIndex()} siblingCount={rt.parent.childCount}");
            // Every sibling under the label's parent is logged with its name, active flag and
            // size, with "?" for a sibling that is not a RectTransform, to show what shares space
            // with the title.
            for (int i = 0; i < rt.parent.childCount; i++)
            {
                Transform sib = rt.parent.GetChild(i);
                RectTransform sibRt = sib as RectTransform;
                string sibWidth = sibRt != null ? sibRt.rect.width.ToString() : "?";
                string sibHeight = sibRt != null ? sibRt.rect.height.ToString() : "?";
                Debug.Log($"[TitleDebug]   sibling[{i}] name={sib.name} active={sib.gameObject.activeSelf} " +
                          $"size={sibWidth}x{sibHeight}");
            }
        }
    }
}

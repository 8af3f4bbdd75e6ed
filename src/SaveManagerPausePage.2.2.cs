/*
 * Builds the save-manager interface of the pause page in code, under the page's own RectTransform.
 * It makes a tinted root panel whose vertical layout stacks rows of buttons, a status row and a
 * scrolling save list. A title, two notice labels and a grid of buttons in the top-right corner
 * are placed by hand on top of that layout. The labels, buttons, rows and list content are stored
 * in fields for the rest of the partial class to fill, show and hide, and the secondary panels are
 * built at the end. A coroutine waits two frames, then logs the title label's layout and its
 * siblings.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.UI;

namespace GarreLor
{
    // === SaveManagerPausePage ===

    internal sealed partial class SaveManagerPausePage : UIPage
    {
        private void BuildUi()
        {
            // The flag is set before the RectTransform check, so it is already true even when the
            // method returns without building anything.
            uiBuilt = true;

            Transform transform = base.transform;
            RectTransform rootRect = transform as RectTransform;
            if (rootRect == null)
            {
                return;
            }

            rootContainer = new GameObject(
                "ExpeditionSaveManagerRoot",
                typeof(RectTransform),
                typeof(Image),
                typeof(VerticalLayoutGroup),
                typeof(ContentSizeFitter)).GetComponent<RectTransform>();

            rootContainer.SetParent(rootRect, false);
            // These anchors span 82% of the page's width and 86% of its height, centred. With both
            // offsets at zero, the panel's edges sit exactly on those anchors.
            rootContainer.anchorMin = new Vector2(0.09f, 0.07f);
            rootContainer.anchorMax = new Vector2(0.91f, 0.93f);
            rootContainer.offsetMin = Vector2.zero;
            rootContainer.offsetMax = Vector2.zero;

            Image rootImage = rootContainer.GetComponent<Image>();
            rootImage.color = new Color(0f, 0f, 0f, 0.22f);

            VerticalLayoutGroup rootLayout = rootContainer.GetComponent<VerticalLayoutGroup>();
            rootLayout.spacing = 8f;
            rootLayout.padding = new RectOffset(16, 16, 14, 14);
            rootLayout.childControlHeight = true;
            rootLayout.childControlWidth = true;
            rootLayout.childForceExpandHeight = false;
            rootLayout.childForceExpandWidth = true;

            ContentSizeFitter fitter = rootContainer.GetComponent<ContentSizeFitter>();
            // Both fit modes are Unconstrained, so the fitter never resizes the root, and its size
            // comes only from the anchors above.
            fitter.verticalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

            TMP_Text titleLabel = CreateLabel(rootContainer, "Expedition Save Manager - 2.2.0", 40f, TextAlignmentOptions.Center, 36);
            titleLabel.overflowMode = TextOverflowModes.Overflow;
            titleLabel.fontStyle = FontStyles.UpperCase;
            titleLabel.color = new Color(0.72f, 0.59f, 0.33f, 1f);
            RectTransform titleRt = titleLabel.rectTransform;
            LayoutElement titleLe = titleLabel.GetComponent<LayoutElement>();
            // Ignoring layout takes the title out of the root's vertical flow, so the anchor,
            // pivot and position set below place it. The null check covers a label that has no
            // LayoutElement.
            if (titleLe != null) titleLe.ignoreLayout = true;
            titleRt.anchorMin = new Vector2(0.5f, 1f);
            titleRt.anchorMax = new Vector2(0.5f, 1f);
            titleRt.pivot = new Vector2(0.5f, 1f);
            titleRt.sizeDelta = new Vector2(600f, 44f);
            // Top-centre anchor and pivot with a -14 offset: the 600x44 box starts 14 units below
            // the panel's top edge, matching the layout's top padding, and ends at -58.
            titleRt.anchoredPosition = new Vector2(0f, -14f);

            BuildInfoIconButton(rootContainer, titleLabel);

            updateNoticeLabel = CreateLabel(rootContainer, string.Empty, 26f, TextAlignmentOptions.Center, 22);
            updateNoticeLabel.fontStyle = FontStyles.Normal;
            updateNoticeLabel.overflowMode = TextOverflowModes.Overflow;
            updateNoticeLabel.color = new Color(1f, 0.25f, 0.25f, 1f);
            updateNoticeLabel.raycastTarget = false;
            LayoutElement unLe = updateNoticeLabel.GetComponent<LayoutElement>();
            if (unLe != null) unLe.ignoreLayout = true;
            RectTransform unRt = updateNoticeLabel.rectTransform;
            unRt.anchorMin = new Vector2(0.5f, 1f);
            unRt.anchorMax = new Vector2(0.5f, 1f);
            unRt.pivot = new Vector2(0.5f, 1f);
            unRt.sizeDelta = new Vector2(600f, 36f);
            // Placed at -56, just under the title's bottom edge at -58, and hidden until something
            // activates it.
            unRt.anchoredPosition = new Vector2(0f, -56f);
            updateNoticeLabel.gameObject.SetActive(false);

            tfaDetectedLabel = CreateLabel(rootContainer, "TFA detected", 26f, TextAlignmentOptions.Center, 22);
            tfaDetectedLabel.fontStyle = FontStyles.Normal;
            tfaDetectedLabel.overflowMode = TextOverflowModes.Overflow;
            tfaDetectedLabel.color = new Color(0.72f, 0.55f, 1f, 1f);
            tfaDetectedLabel.raycastTarget = false;
            LayoutElement tfaDetLe = tfaDetectedLabel.GetComponent<LayoutElement>();
            if (tfaDetLe != null) tfaDetLe.ignoreLayout = true;
            RectTransform tfaDetRt = tfaDetectedLabel.rectTransform;
            tfaDetRt.anchorMin = new Vector2(0.5f, 1f);
            tfaDetRt.anchorMax = new Vector2(0.5f, 1f);
            tfaDetRt.pivot = new Vector2(0.5f, 1f);
            tfaDetRt.sizeDelta = new Vector2(600f, 30f);
            // Uses the same spot and size as the update notice above it, and it also starts
            // hidden.
            tfaDetRt.anchoredPosition = new Vector2(0f, -56f);
            tfaDetectedLabel.gameObject.SetActive(false);

            autosaveSlotsButton = CreateButton(rootContainer.transform, "xxxAutosaves: 10", OpenAutosaveSlotsPanelClicked, 140f, ButtonVisualStyle.Greens);
            RectTransform autosaveButtonRect = autosaveSlotsButton.GetComponent<RectTransform>();
            LayoutElement autosaveBtnLayout = autosaveSlotsButton.GetComponent<LayoutElement>();
            if (autosaveBtnLayout != null)
            {
                autosaveBtnLayout.ignoreLayout = true;
            }
            autosaveButtonRect.anchorMin = new Vector2(1f, 1f);
            autosaveButtonRect.anchorMax = new Vector2(1f, 1f);
            autosaveButtonRect.pivot = new Vector2(1f, 1f);
            Vector2 autosaveButtonSize = autosaveButtonRect.sizeDelta;
            // Keeps the height the created button already has if it is positive, otherwise 40.
            // This height is reused for every corner button below, so they all match.
            float autosaveButtonHeight = autosaveButtonSize.y > 0f ? autosaveButtonSize.y : 40f;
            // The width of 240 replaces the 140 passed to CreateButton, so all corner buttons end
            // up the same width.
            autosaveButtonRect.sizeDelta = new Vector2(240f, autosaveButtonHeight);
            // Top-right anchor and pivot: the button's right edge sits 16 in from the panel's
            // right edge, which matches the padding, and its top edge 18 down. This starts the
            // right-hand column of corner buttons.
            autosaveButtonRect.anchoredPosition = new Vector2(-16f, -18f);

            pauseToggleButton = CreateButton(rootContainer.transform, "TIMEOUT", TogglePauseClicked, 240f, ButtonVisualStyle.Greens);
            RectTransform pauseToggleRect = pauseToggleButton.GetComponent<RectTransform>();
            LayoutElement pauseToggleLayout = pauseToggleButton.GetComponent<LayoutElement>();
            if (pauseToggleLayout != null)
            {
                pauseToggleLayout.ignoreLayout = true;
            }
            pauseToggleRect.anchorMin = new Vector2(1f, 1f);
            pauseToggleRect.anchorMax = new Vector2(1f, 1f);
            pauseToggleRect.pivot = new Vector2(1f, 1f);
            pauseToggleRect.sizeDelta = new Vector2(240f, autosaveButtonHeight);
            // Third slot of the right column. With a 40-unit height, the tops at -18, -70 and -122
            // are 52 apart, which leaves a 12-unit gap between buttons.
            pauseToggleRect.anchoredPosition = new Vector2(-16f, -122f);

            returnToAirportButton = CreateButton(rootContainer.transform, "RETURN TO AIRPORT", ReturnToAirportClicked, 180f, ButtonVisualStyle.Blues);
            RectTransform returnToAirportRect = returnToAirportButton.GetComponent<RectTransform>();
            LayoutElement returnToAirportLayout = returnToAirportButton.GetComponent<LayoutElement>();
            if (returnToAirportLayout != null)
            {
                returnToAirportLayout.ignoreLayout = true;
            }
            returnToAirportRect.anchorMin = new Vector2(1f, 1f);
            returnToAirportRect.anchorMax = new Vector2(1f, 1f);
            returnToAirportRect.pivot = new Vector2(1f, 1f);
            returnToAirportRect.sizeDelta = new Vector2(240f, autosaveButtonHeight);
            // Second slot of the right column, between the autosave button at -18 and the pause
            // toggle at -122.
            returnToAirportRect.anchoredPosition = new Vector2(-16f, -70f);

            tfaViewButton = CreateButton(rootContainer.transform, "TFA EXPEDITIONS", TfaViewClicked, 240f, ButtonVisualStyle.Purple);
            RectTransform tfaViewRect = tfaViewButton.GetComponent<RectTransform>();
            LayoutElement tfaViewLayout = tfaViewButton.GetComponent<LayoutElement>();
            if (tfaViewLayout != null)
            {
                tfaViewLayout.ignoreLayout = true;
            }
            tfaViewRect.anchorMin = new Vector2(1f, 1f);
            tfaViewRect.anchorMax = new Vector2(1f, 1f);
            tfaViewRect.pivot = new Vector2(1f, 1f);
            tfaViewRect.sizeDelta = new Vector2(240f, autosaveButtonHeight);
            // An x of -266 is the 240 width plus the 16 margin plus a 10 gap, so this starts a
            // second column just left of the first. It starts hidden.
            tfaViewRect.anchoredPosition = new Vector2(-266f, -18f);
            tfaViewButton.gameObject.SetActive(false);

            RectTransform topRow = CreateRow(rootContainer, 44f);
            CreateButton(topRow, "BACK TO PEAK", GoBack, 156f, ButtonVisualStyle.Reds);
            mainButton = CreateButton(topRow, "EXPEDITIONS MENU", GoToExpeditionList, 186f, ButtonVisualStyle.ExpeditionKhaki);
            // The button is kept in a field and hidden at build time, so only BACK TO PEAK shows
            // in this row at first.
            mainButton.gameObject.SetActive(false);

            standardSaveRow = CreateRow(rootContainer, 40f);
            quickSaveButton = CreateButton(standardSaveRow, "QUICK SAVE", QuickSaveClicked, 150f, ButtonVisualStyle.Blues);
            saveButton = CreateButton(standardSaveRow, "SAVE", SaveClicked, 120f, ButtonVisualStyle.Greens);
            CreateButton(standardSaveRow, "REFRESH", RefreshFromSource, 114f, ButtonVisualStyle.Grays);

            // A vertical group with its own LayoutElement wraps the quit buttons, so the whole
            // block can be shown or hidden as one child of the root layout.
            GameObject quitDecisionObject = new GameObject(
                "QuitDecisionRow",
                typeof(RectTransform),
                typeof(VerticalLayoutGroup),
                typeof(LayoutElement));
            quitDecisionRow = quitDecisionObject.GetComponent<RectTransform>();
            quitDecisionRow.SetParent(rootContainer, false);

            VerticalLayoutGroup quitLayout = quitDecisionObject.GetComponent<VerticalLayoutGroup>();
            quitLayout.spacing = 6f;
            quitLayout.padding = new RectOffset(0, 0, 0, 0);
            quitLayout.childControlHeight = true;
            quitLayout.childControlWidth = true;
            quitLayout.childForceExpandHeight = false;
            quitLayout.childForceExpandWidth = true;

            LayoutElement quitLayout2 = quitDecisionObject.GetComponent<LayoutElement>();
            quitLayout2.minHeight = 44f;
            // A minimum and preferred height of 44 is enough for the 42-unit button row inside,
            // since this group has no padding.
            quitLayout2.preferredHeight = 44f;

            RectTransform quitButtonRow = CreateRow(quitDecisionRow, 42f);
            CreateButton(quitButtonRow, "SAVE & QUIT", SaveAndQuitClicked, 176f, ButtonVisualStyle.Blues);
            CreateButton(quitButtonRow, "CANCEL QUIT", CancelQuitClicked, 156f, ButtonVisualStyle.Grays);

            // A layout group skips inactive children, so while this object is hidden the root
            // layout closes the gap where it would sit.
            quitDecisionObject.SetActive(false);

            sectionHeaderLabel = CreateLabel(rootContainer, "Expeditions:", 60f, TextAlignmentOptions.Left, 36);
            sectionHeaderLabel.fontStyle = FontStyles.UpperCase;
            sectionHeaderLabel.color = new Color(0.3f, 0.55f, 1f, 1f);
            headerIconImage = AddHeaderIcon();

            // Created after the layout rows but placed like the other corner buttons. It sits
            // under the TFA EXPEDITIONS button in the second column, at the same -70 as RETURN TO
            // AIRPORT.
            tfaMapsButton = CreateButton(rootContainer.transform, "TFA SAVED MAPS", TfaMapsClicked, 240f, ButtonVisualStyle.Purple);
            RectTransform tfaMapsRect = tfaMapsButton.GetComponent<RectTransform>();
            LayoutElement tfaMapsLayout = tfaMapsButton.GetComponent<LayoutElement>();
            if (tfaMapsLayout != null)
            {
                tfaMapsLayout.ignoreLayout = true;
            }
            tfaMapsRect.anchorMin = new Vector2(1f, 1f);
            tfaMapsRect.anchorMax = new Vector2(1f, 1f);
            tfaMapsRect.pivot = new Vector2(1f, 1f);
            tfaMapsRect.sizeDelta = new Vector2(240f, autosaveButtonHeight);
            tfaMapsRect.anchoredPosition = new Vector2(-266f, -70f);
            tfaMapsButton.gameObject.SetActive(false);

            GameObject statusRowObject = new GameObject(
                "StatusRow",
                typeof(RectTransform),
                typeof(HorizontalLayoutGroup),
                typeof(LayoutElement));
            RectTransform statusRow = statusRowObject.GetComponent<RectTransform>();
            statusRow.SetParent(rootContainer, false);

            HorizontalLayoutGroup statusLayout = statusRowObject.GetComponent<HorizontalLayoutGroup>();
            statusLayout.spacing = 10f;
            statusLayout.childAlignment = TextAnchor.MiddleLeft;
            statusLayout.childControlWidth = true;
            statusLayout.childControlHeight = true;
            statusLayout.childForceExpandWidth = false;
            statusLayout.childForceExpandHeight = false;
            statusRowElement = statusRowObject.GetComponent<LayoutElement>();
            statusRowElement.minHeight = 58f;
            statusRowElement.preferredHeight = 58f;
            // A fixed 58-unit height with zero flexible height keeps this row from taking any
            // leftover vertical space in the root layout.
            statusRowElement.flexibleHeight = 0f;

            statusLabel = CreateLabel(statusRow, string.Empty, 26f, TextAlignmentOptions.Left, 16);
            // Takes the colour of templateButtonText when that exists, otherwise a near-white
            // default.
            statusLabel.color = (templateButtonText != null) ? templateButtonText.color : new Color(0.9f, 0.9f, 0.9f, 0.95f);
            BuildExpeditionNoteBanner(statusRow);

            GameObject scrollContainerObject = new GameObject(
                "SaveListContainer",
                typeof(RectTransform),
                typeof(Image),
                typeof(LayoutElement));
            RectTransform scrollContainer = scrollContainerObject.GetComponent<RectTransform>();
            scrollContainer.SetParent(rootContainer, false);

            Image scrollBg = scrollContainerObject.GetComponent<Image>();
            scrollBg.color = new Color(0f, 0f, 0f, 0.35f);
            scrollBg.sprite = GetRoundedRectSprite(12);
            scrollBg.type = Image.Type.Sliced;
            scrollBg.fillCenter = true;

            LayoutElement scrollLayout = scrollContainerObject.GetComponent<LayoutElement>();
            scrollLayout.preferredHeight = 488f;
            scrollLayout.minHeight = 360f;
            // Unlike the status row, this container has a flexible height of 1, so it takes a
            // share of the root's leftover height. It is never given less than 360.
            scrollLayout.flexibleHeight = 1f;

            ScrollRect scrollRect = scrollContainerObject.AddComponent<ScrollRect>();
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            // Vertical scrolling only. Clamped movement stops the list at its ends with no elastic
            // overshoot.
            scrollRect.scrollSensitivity = 32f;

            GameObject viewportObject = new GameObject(
                "Viewport",
                typeof(RectTransform),
                typeof(Image),
                typeof(Mask));
            RectTransform viewport = viewportObject.GetComponent<RectTransform>();
            viewport.SetParent(scrollContainer, false);
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.offsetMin = new Vector2(10f, 10f);
            // The inset is 10 on the left, top and bottom but 28 on the right, which leaves a
            // strip on the right side of the container outside the masked viewport.
            viewport.offsetMax = new Vector2(-28f, -10f);

            Image viewportImage = viewportObject.GetComponent<Image>();
            viewportImage.color = new Color(0f, 0f, 0f, 0.12f);
            Mask mask = viewportObject.GetComponent<Mask>();
            // With the mask graphic hidden, the viewport image only sets the clipping area and is
            // not drawn.
            mask.showMaskGraphic = false;

            GameObject contentObject = new GameObject(
                "Content",
                typeof(RectTransform),
                typeof(VerticalLayoutGroup),
                typeof(ContentSizeFitter));
            saveListContent = contentObject.GetComponent<RectTransform>();
            saveListContent.SetParent(viewport, false);
            saveListContent.anchorMin = new Vector2(0f, 1f);
            saveListContent.anchorMax = new Vector2(1f, 1f);
            // Anchored across the top with a top pivot, so when the fitter below grows the content
            // to its preferred height, it extends downward from the viewport's top edge.
            saveListContent.pivot = new Vector2(0.5f, 1f);
            saveListContent.offsetMin = new Vector2(2f, 0f);
            saveListContent.offsetMax = new Vector2(-2f, 0f);

            VerticalLayoutGroup listLayout = contentObject.GetComponent<VerticalLayoutGroup>();
            listLayout.spacing = 8f;
            listLayout.padding = new RectOffset(2, 2, 2, 2);
            listLayout.childControlHeight = true;
            listLayout.childControlWidth = true;
            listLayout.childForceExpandHeight = false;
            listLayout.childForceExpandWidth = true;

            ContentSizeFitter listFitter = contentObject.GetComponent<ContentSizeFitter>();
            // Preferred-size vertical fit makes the content as tall as its stacked entries, which
            // gives the ScrollRect something to scroll once the entries overflow the viewport.
            listFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            listFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

            Scrollbar scrollbar = CreateVerticalScrollbar(scrollContainer);
            scrollRect.viewport = viewport;
            scrollRect.content = saveListContent;
            scrollRect.verticalScrollbar = scrollbar;
            // Permanent visibility keeps the scrollbar shown even when the list fits without
            // scrolling.
            scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            AddRoundedRim(scrollContainer, 12, 2, LevelPickerBorderColor, false, false);

            // Moving the corner buttons to the end of the root's children makes them draw over the
            // rows and the save list created before them. Because they ignore layout, this reorder
            // does not change the layout's flow. The pause toggle is moved last, so it ends as the
            // final sibling.
            if (autosaveSlotsButton != null)
            {
                autosaveSlotsButton.GetComponent<RectTransform>().SetAsLastSibling();
            }

            if (returnToAirportButton != null)
            {
                returnToAirportButton.GetComponent<RectTransform>().SetAsLastSibling();
            }

            if (tfaViewButton != null)
            {
                tfaViewButton.GetComponent<RectTransform>().SetAsLastSibling();
            }

            if (tfaMapsButton != null)
            {
                tfaMapsButton.GetComponent<RectTransform>().SetAsLastSibling();
            }

            if (pauseToggleButton != null)
            {
                pauseToggleButton.GetComponent<RectTransform>().SetAsLastSibling();
            }

            BuildSlotActionPanel();
            BuildNameEntryPanel();
            BuildMultiNameEntryPanel();
            BuildMultiEntryPanel();
            BuildConfirmationPanel();
            BuildReplacementPickerPanel();
            BuildInfoPanel();
        }

        /// <summary>
        /// Both frames are waited out so the canvas has had a chance to run its layout pass. Only
        /// then do the rect sizes logged below reflect the computed layout rather than the values
        /// set at creation.
        /// </summary>
        private IEnumerator LogTitleLabelDiagnostics(TMP_Text titleLabel)
        {
            yield return null;
            yield return null;

            if (titleLabel == null)
            {
                Debug.Log("[TitleDebug] titleLabel is null.");
                yield break;
            }

            // The parent is cast to RectTransform, and when the cast fails the parent row's size
            // is logged as N/A. The sibling index and count still come from rt.parent directly.
            RectTransform rt = titleLabel.GetComponent<RectTransform>();
            RectTransform parentRow = rt.parent as RectTransform;

            UnityEngine.UI.Graphic g = titleLabel;
            Debug.Log(string.Format(
                "[TitleDebug] text='{0}' activeInHierarchy={1} rectSize={2}x{3} anchoredPos={4} color={5} fontSize={6} font={7} parentRowSize={8}x{9} siblingIndex={10} siblingCount={11}",
                titleLabel.text,
                titleLabel.gameObject.activeInHierarchy,
                rt.rect.width, rt.rect.height,
                rt.anchoredPosition,
                g.color,
                titleLabel.fontSize,
                titleLabel.font != null ? titleLabel.font.name : "NULL",
                parentRow != null ? parentRow.rect.width.ToString() : "N/A",
                parentRow != null ? parentRow.rect.height.ToString() : "N/A",
                rt.GetSiblingIndex(),
                rt.parent.childCount));

            // Logs every child of the title's parent: its index, its name, whether it is active,
            // and its size. The size is "?" for any child that is not a RectTransform.
            for (int i = 0; i < rt.parent.childCount; i++)
            {
                Transform sib = rt.parent.GetChild(i);
                RectTransform sibRt = sib as RectTransform;
                Debug.Log(string.Format(
                    "[TitleDebug]   sibling[{0}] name={1} active={2} size={3}x{4}",
                    i, sib.name, sib.gameObject.activeSelf,
                    sibRt != null ? sibRt.rect.width.ToString() : "?",
                    sibRt != null ? sibRt.rect.height.ToString() : "?"));
            }
        }
    }
}

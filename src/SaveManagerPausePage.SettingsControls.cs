/*
 * Builds the settings and statistics parts of the pause page: labelled toggle and number-input
 * rows, dividers, stat labels, rounded buttons, and the colour-preset buttons with their crayon
 * preview. Rounded shapes come from small 64-pixel textures drawn once per radius (and thickness)
 * and reused through the static sprite caches, so many buttons share one sprite. Rows are created
 * first and stored in fields; the refresh methods later push the pending setting values and the
 * plugin's counters into those fields, skipping any that were never created. Note and timer
 * colours are stored as text that is either a preset name or a hex code, and one shared lookup
 * turns both into a colour.
 */
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using Zorro.UI;

namespace GarreLor
{
    internal sealed partial class SaveManagerPausePage : UIPage
    {
        /// <summary>
        /// Adds a row holding a fixed 90-wide number box followed by its label, and returns the
        /// input so the caller can configure and read it. The input is created before the label, so
        /// the horizontal layout places it on the left.
        /// </summary>
        private TMP_InputField CreateMultiEntryInputRow(Transform parent, string labelText, Color labelColor, float rowHeight = 40f)
        {
            RectTransform row = CreateRow(parent, rowHeight);
            HorizontalLayoutGroup rowLayout = row.GetComponent<HorizontalLayoutGroup>();
            if (rowLayout != null)
            {
                rowLayout.childAlignment = TextAnchor.MiddleLeft;
                rowLayout.spacing = 14f;
            }

            // The LayoutElement sizes keep the box exactly 90 wide and as tall as a toggle button,
            // so input rows line up with toggle rows.
            TMP_InputField input = CreateInput(row);
            LayoutElement inputLayout = input.GetComponent<LayoutElement>();
            if (inputLayout != null)
            {
                inputLayout.minWidth = 90f;
                inputLayout.preferredWidth = 90f;
                inputLayout.flexibleWidth = 0f;
                inputLayout.minHeight = ToggleButtonHeight;
                inputLayout.preferredHeight = ToggleButtonHeight;
            }

            TMP_Text inputText = input.textComponent;
            if (inputText != null)
            {
                inputText.alignment = TextAlignmentOptions.Center;
                inputText.enableAutoSizing = false;
                inputText.fontSize = 18f;

                // The text's parent rect is the area the text lives in; insetting it 8 on each
                // side and 2 top and bottom keeps typed digits off the rounded edge.
                RectTransform inputTextRect = inputText.transform.parent as RectTransform;
                if (inputTextRect != null)
                {
                    inputTextRect.offsetMin = new Vector2(8f, 2f);
                    inputTextRect.offsetMax = new Vector2(-8f, -2f);
                }
            }

            TMP_Text placeholder = input.placeholder as TMP_Text;
            if (placeholder != null)
            {
                placeholder.alignment = TextAlignmentOptions.Center;
                // The placeholder auto-sizes between 10 and 20 so longer hint text still fits the
                // narrow box, while typed text stays at a fixed 18.
                placeholder.enableAutoSizing = true;
                placeholder.fontSizeMin = 10f;
                placeholder.fontSizeMax = 20f;
                placeholder.overflowMode = TextOverflowModes.Overflow;
            }

            TextMeshProUGUI label = CreateLabel(row, labelText, rowHeight, TextAlignmentOptions.Left, 22);
            TMP_Text labelTmp = label;
            labelTmp.color = labelColor;
            labelTmp.enableAutoSizing = true;
            labelTmp.fontSizeMin = 14f;
            labelTmp.fontSizeMax = 22f;
            labelTmp.overflowMode = TextOverflowModes.Overflow;
            // The label ignores raycasts so clicks on the row never land on text.
            label.raycastTarget = false;
            return input;
        }
        /// <summary>
        /// Overlays a rounded outline that stretches to fill target. With ignoreLayout set, a
        /// layout group on target leaves the rim alone instead of treating it as a child to place.
        /// The rim never blocks clicks.
        /// </summary>
        private static void AddRoundedRim(RectTransform target, int radius, int thickness, Color color, bool ignoreLayout, bool drawBehindChildren)
        {
            GameObject rim = new GameObject("Rim", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            RectTransform rimRect = rim.GetComponent<RectTransform>();
            rimRect.SetParent(target, false);
            LayoutElement rimLayout = rim.GetComponent<LayoutElement>();
            rimLayout.ignoreLayout = ignoreLayout;
            rimRect.anchorMin = Vector2.zero;
            rimRect.anchorMax = Vector2.one;
            rimRect.offsetMin = Vector2.zero;
            rimRect.offsetMax = Vector2.zero;
            Image rimImage = rim.GetComponent<Image>();
            rimImage.sprite = GetRoundedBorderSprite(radius, thickness);
            rimImage.type = Image.Type.Sliced;
            rimImage.fillCenter = true;
            rimImage.color = color;
            rimImage.raycastTarget = false;
            // UI draws siblings in hierarchy order, so moving the rim to the first slot draws it
            // under the other children rather than on top of them.
            if (drawBehindChildren)
            {
                rim.transform.SetAsFirstSibling();
            }
        }

        /// <summary>
        /// Returns a white rounded-outline sprite, tinted by the Image colour, drawing and caching
        /// it on the first request for each radius and thickness pair.
        /// </summary>
        private static Sprite GetRoundedBorderSprite(int radius, int thickness)
        {
            // Radius is kept in 3..30 and thickness in 1..radius-1, so the ring always has a hole
            // and never vanishes; for example radius 40 and thickness 0 become 30 and 1.
            int safeRadius = Mathf.Clamp(radius, 3, 30);
            int safeThickness = Mathf.Clamp(thickness, 1, safeRadius - 1);
            // Thickness is at most 29, below 100, so the key never collides: radius 16 and
            // thickness 2 give 1602.
            int key = (safeRadius * 100) + safeThickness;

            Sprite cached;
            // The null check also rebuilds when a cached sprite has been destroyed, since a
            // destroyed Unity object compares equal to null.
            if (roundedBorderSprites.TryGetValue(key, out cached) && cached != null)
            {
                return cached;
            }

            const int size = 64;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;

            Color32[] pixels = new Color32[size * size];
            float innerRadius = safeRadius - safeThickness;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Each pixel is sampled at its centre. The nearest point of the inner square,
                    // which runs from radius to size-radius on both axes, gives a distance of zero
                    // inside that square. Near a corner it gives the distance to that corner's arc
                    // centre.
                    float px = x + 0.5f;
                    float py = y + 0.5f;
                    float cx = Mathf.Clamp(px, safeRadius, size - safeRadius);
                    float cy = Mathf.Clamp(py, safeRadius, size - safeRadius);
                    float distance = Mathf.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy));
                    // The +0.5 gives a one-pixel fade at each edge for smoothing. With radius 16
                    // and thickness 2, pixel (0,32) sits 15.5 from its centre, so outer is 1 and
                    // inner is 0. That makes it fully opaque ring. Pixel (20,32) has distance 0,
                    // so inner is 1 and the pixel is transparent.
                    float outer = Mathf.Clamp01((safeRadius - distance) + 0.5f);
                    float inner = Mathf.Clamp01((innerRadius - distance) + 0.5f);
                    // Multiplying by 1-inner cuts out everything inside innerRadius, so only the
                    // band between the two radii stays visible.
                    float border = outer * (1f - inner);
                    pixels[(y * size) + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(border * 255f));
                }
            }

            texture.SetPixels32(pixels);
            texture.Apply();

            // A nine-slice border of radius+1 on every side keeps the curved corners at fixed size
            // while the edges stretch. At the largest radius, 30, the borders total 62 of the 64
            // pixels, so the slices never overlap.
            float margin = safeRadius + 1f;
            Sprite sprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, size, size),
                new Vector2(0.5f, 0.5f),
                100f,
                0u,
                SpriteMeshType.FullRect,
                new Vector4(margin, margin, margin, margin));
            sprite.name = "GarreLorRoundedBorder" + key;
            roundedBorderSprites[key] = sprite;
            return sprite;
        }

        /// <summary>
        /// Same drawing as the outline sprite but filled, so alpha depends only on the outer edge.
        /// The radius is clamped to 2..30 and the cache is keyed by that clamped radius alone.
        /// </summary>
        private static Sprite GetRoundedRectSprite(int radius = 16)
        {
            int safeRadius = Mathf.Clamp(radius, 2, 30);

            Sprite cached;
            if (roundedRectSprites.TryGetValue(safeRadius, out cached) && cached != null)
            {
                return cached;
            }

            const int size = 64;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;

            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float px = x + 0.5f;
                    float py = y + 0.5f;
                    float cx = Mathf.Clamp(px, safeRadius, size - safeRadius);
                    float cy = Mathf.Clamp(py, safeRadius, size - safeRadius);
                    float distance = Mathf.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy));
                    // Pixels inside the rounded shape get alpha 1, those more than half a pixel
                    // outside get 0, and the band between them fades for smoothing.
                    float alpha = Mathf.Clamp01((safeRadius - distance) + 0.5f);
                    pixels[(y * size) + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
                }
            }

            texture.SetPixels32(pixels);
            texture.Apply();

            float margin = safeRadius + 1f;
            Sprite sprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, size, size),
                new Vector2(0.5f, 0.5f),
                100f,
                0u,
                SpriteMeshType.FullRect,
                new Vector4(margin, margin, margin, margin));
            sprite.name = "GarreLorRoundedRect" + safeRadius;
            roundedRectSprites[safeRadius] = sprite;
            return sprite;
        }

        /// <summary>
        /// Builds a fixed-size rounded button. It applies the colour style, then sets the label,
        /// then applies the label style, then changes the font limits on every text child. When
        /// clicked it runs action after clearing selection and playing feedback.
        /// </summary>
        private Button CreatePlainRoundedButton(Transform parent, string label, System.Action action, float width, float height, ButtonVisualStyle style, int cornerRadius = RoundedRectRadius, float maxFontSize = 18f, float textPadding = 0f, bool fixedFontSize = false)
        {
            GameObject buttonObject = new GameObject("RoundedButton", typeof(RectTransform), typeof(Image), typeof(Button));
            RectTransform buttonRect = buttonObject.GetComponent<RectTransform>();
            buttonRect.SetParent(parent, false);

            Image image = buttonObject.GetComponent<Image>();
            image.sprite = GetRoundedRectSprite(cornerRadius);
            image.type = Image.Type.Sliced;
            image.fillCenter = true;
            image.color = Color.white;

            Button button = buttonObject.GetComponent<Button>();
            button.targetGraphic = image;
            Navigation navigation = button.navigation;
            // With navigation off, keyboard or controller movement never selects this button.
            navigation.mode = Navigation.Mode.None;
            button.navigation = navigation;

            LayoutElement layout = buttonObject.AddComponent<LayoutElement>();
            layout.minWidth = width;
            layout.preferredWidth = width;
            layout.flexibleWidth = 0f;
            layout.minHeight = height;
            layout.preferredHeight = height;

            ApplyButtonVisualStyle(button, style);
            SetButtonText(buttonObject, label);
            ApplyButtonLabelStyle(buttonObject, style);
            // The true argument includes inactive text children. Taking the lower of 11 and
            // maxFontSize keeps the minimum from going above the maximum: with a max of 9, both
            // become 9.
            foreach (TMP_Text text in buttonObject.GetComponentsInChildren<TMP_Text>(true))
            {
                text.raycastTarget = false;
                text.fontSizeMax = maxFontSize;
                text.fontSizeMin = Mathf.Min(11f, maxFontSize);

                // A fixed size turns auto-sizing off, so the text stays at maxFontSize however
                // long the label is.
                if (fixedFontSize)
                {
                    text.enableAutoSizing = false;
                    text.fontSize = maxFontSize;
                }

                if (textPadding > 0f)
                {
                    // The padding applies only to the left and right margins, leaving vertical
                    // centring unchanged.
                    text.margin = new Vector4(textPadding, 0f, textPadding, 0f);
                }
            }

            // Existing listeners are cleared so the button only ever has the single handler added
            // below.
            button.onClick.RemoveAllListeners();
            if (action != null)
            {
                RectTransform capturedRect = buttonObject.transform as RectTransform;
                button.onClick.AddListener(() =>
                {
                    // Clearing the selected object stops the button from staying in its selected
                    // look after a mouse click.
                    if (UnityEngine.EventSystems.EventSystem.current != null)
                    {
                        UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
                    }

                    PlayButtonFeedback(capturedRect);
                    action();
                });
            }

            AttachButtonTextColorState(buttonObject, button);
            return button;
        }

        /// <summary>
        /// Adds a row with a 90-wide toggle button, shown as a red "OFF" button to start, and a
        /// left-aligned label, and returns the button.
        /// </summary>
        private Button CreateMultiEntryToggleRow(Transform parent, string labelText, Color labelColor, System.Action onClick)
        {
            RectTransform row = CreateRow(parent, 40f);
            HorizontalLayoutGroup rowLayout = row.GetComponent<HorizontalLayoutGroup>();
            if (rowLayout != null)
            {
                rowLayout.childAlignment = TextAnchor.MiddleLeft;
                rowLayout.spacing = 14f;
            }

            Button button = CreatePlainRoundedButton(row, "OFF", onClick, 90f, ToggleButtonHeight, ButtonVisualStyle.Reds);
            // The row starts 40 tall but its LayoutElement is then set to the toggle-button
            // height, so that height is what the parent layout uses.
            float rowHeight = ToggleButtonHeight;
            LayoutElement rowLayoutElement = row.GetComponent<LayoutElement>();
            if (rowLayoutElement != null)
            {
                rowLayoutElement.minHeight = rowHeight;
                rowLayoutElement.preferredHeight = rowHeight;
            }

            TextMeshProUGUI label = CreateLabel(row, labelText, rowHeight, TextAlignmentOptions.Left, 22);
            TMP_Text labelTmp = label;
            labelTmp.color = labelColor;
            labelTmp.enableAutoSizing = true;
            labelTmp.fontSizeMin = 14f;
            labelTmp.fontSizeMax = 22f;
            labelTmp.overflowMode = TextOverflowModes.Overflow;
            label.raycastTarget = false;
            return button;
        }

        /// <summary>
        /// Adds a full-width 2-pixel line wrapped in a vertical layout whose 6 top and 4 bottom
        /// padding gives it space from the rows above and below.
        /// </summary>
        private void CreateSettingsDivider(Transform parent, string objectName)
        {
            GameObject divider = new GameObject(objectName, typeof(RectTransform), typeof(VerticalLayoutGroup));
            divider.transform.SetParent(parent, false);

            VerticalLayoutGroup dividerLayout = divider.GetComponent<VerticalLayoutGroup>();
            dividerLayout.padding = new RectOffset(0, 0, 6, 4);
            dividerLayout.childControlWidth = true;
            dividerLayout.childControlHeight = true;
            // Force-expanding the width together with a flexible width of 1 makes the line span
            // the whole width of the parent.
            dividerLayout.childForceExpandWidth = true;
            dividerLayout.childForceExpandHeight = false;

            GameObject dividerLine = new GameObject(objectName + "Line", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            dividerLine.transform.SetParent(divider.transform, false);
            dividerLine.GetComponent<Image>().color = new Color(0.72f, 0.59f, 0.33f, 0.85f);
            dividerLine.GetComponent<Image>().raycastTarget = false;
            LayoutElement dividerLineLayout = dividerLine.GetComponent<LayoutElement>();
            dividerLineLayout.minHeight = 2f;
            dividerLineLayout.preferredHeight = 2f;
            dividerLineLayout.flexibleWidth = 1f;
        }

        /// <summary>
        /// Creates an empty stat line whose text is filled in later by RefreshStatLabels. It uses a
        /// 22 maximum font on a 28-tall row and is left-aligned, overriding the centred default.
        /// </summary>
        private TextMeshProUGUI CreateStatLabel(Transform parent, Color color)
        {
            TextMeshProUGUI label = CreateMultiEntryLabel(parent, "", color, 22f, 28f);
            label.alignment = TextAlignmentOptions.Left;
            return label;
        }

        /// <summary>
        /// Rewrites every stat label from the plugin's current counters. A null plugin leaves the
        /// old text unchanged, and each label is checked on its own so missing ones are skipped.
        /// </summary>
        private void RefreshStatLabels()
        {
            if (plugin == null)
            {
                return;
            }

            // Formatting with the invariant culture keeps the numbers the same whatever the system
            // locale is.
            if (statOpenedLabel != null) statOpenedLabel.text = "ESM Opened: " + plugin.UiGetStatOpened().ToString(CultureInfo.InvariantCulture);
            if (statAutosavedLabel != null) statAutosavedLabel.text = "Autosaved: " + plugin.UiGetStatAutosaved().ToString(CultureInfo.InvariantCulture);
            if (statManualSavedLabel != null) statManualSavedLabel.text = "Manual Saved: " + plugin.UiGetStatManualSaved().ToString(CultureInfo.InvariantCulture);
            if (statSavedLabel != null) statSavedLabel.text = "Total Saved: " + plugin.UiGetStatSaved().ToString(CultureInfo.InvariantCulture);
            if (statLoadedLabel != null) statLoadedLabel.text = "Loaded Expeditions: " + plugin.UiGetStatLoaded().ToString(CultureInfo.InvariantCulture);
            if (statTimeoutLabel != null) statTimeoutLabel.text = "Timeout: " + plugin.UiGetStatTimeout().ToString(CultureInfo.InvariantCulture);
            if (statAirportLabel != null) statAirportLabel.text = "Return to Airport: " + plugin.UiGetStatAirport().ToString(CultureInfo.InvariantCulture);
            if (statApocalypseOpenedLabel != null) statApocalypseOpenedLabel.text = "Apocalypse Opened: " + plugin.UiGetStatApocalypseOpened().ToString(CultureInfo.InvariantCulture);
            if (statApocalypseSavedLabel != null) statApocalypseSavedLabel.text = "Apocalypse Saved: " + plugin.UiGetStatApocalypseSaved().ToString(CultureInfo.InvariantCulture);
            if (statTfaOpenedLabel != null) statTfaOpenedLabel.text = "TFA Opened: " + plugin.UiGetStatTfaOpened().ToString(CultureInfo.InvariantCulture);
            if (statTfaSavedLabel != null) statTfaSavedLabel.text = "TFA Saved: " + plugin.UiGetStatTfaSaved().ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Makes a centred, auto-sizing label (14 up to maxFontSize) with a fixed row height and
        /// flexible width, so it fills whatever width its row leaves.
        /// </summary>
        private TextMeshProUGUI CreateMultiEntryLabel(Transform parent, string text, Color color, float maxFontSize = 24f, float rowHeight = 34f)
        {
            TextMeshProUGUI label = CreateLabel(parent, text, rowHeight, TextAlignmentOptions.Center, (int)maxFontSize);
            TMP_Text labelTmp = label;
            labelTmp.color = color;
            labelTmp.text = text;
            labelTmp.enableAutoSizing = true;
            labelTmp.fontSizeMin = 14f;
            labelTmp.fontSizeMax = maxFontSize;
            labelTmp.overflowMode = TextOverflowModes.Overflow;
            label.raycastTarget = false;
            // The row height is applied through the LayoutElement only when one is present, so if
            // it is missing the label keeps the height CreateLabel gave it.
            LayoutElement layoutElement = label.GetComponent<LayoutElement>();
            if (layoutElement != null)
            {
                layoutElement.minHeight = rowHeight;
                layoutElement.preferredHeight = rowHeight;
                layoutElement.flexibleWidth = 1f;
            }

            return label;
        }
        /// <summary>
        /// Limits an input to whole numbers of at most 4 characters, so up to "9999", or "-999"
        /// with a sign, and sets its hint text. A null input is ignored.
        /// </summary>
        private void ConfigureNumberInput(TMP_InputField input, string placeholderText)
        {
            if (input == null)
            {
                return;
            }

            input.contentType = TMP_InputField.ContentType.IntegerNumber;
            input.characterLimit = 4;

            TMP_Text placeholder = input.placeholder as TMP_Text;
            if (placeholder != null)
            {
                placeholder.text = placeholderText;
            }
        }

        /// <summary>
        /// Pushes all the pending settings into their buttons. Each label or key update follows the
        /// toggle it depends on, and the colour buttons are refreshed last.
        /// </summary>
        private void RefreshMultiEntryToggles()
        {
            SetMultiEntryToggle(multiEntryAutosaveButton, pendingAutosaveEnabled);
            SetMultiEntryToggle(multiEntryLogsButton, pendingLogsEnabled);
            SetMultiEntryToggle(multiEntryFastLoadButton, pendingFastLoadEnabled);
            UpdateFastLoadLabel();
            SetMultiEntryToggle(multiEntryCorrectionButton, pendingCorrectionEnabled);
            SetMultiEntryToggle(multiEntryPickupBlockButton, pendingPickupBlockEnabled);
            SetMultiEntryToggle(multiEntryFlareRingButton, pendingFlareRingEnabled);
            SetMultiEntryToggle(multiEntryFlareContinuousButton, pendingFlareContinuous);
            SetMultiEntryToggle(multiEntryFanfareButton, pendingFanfareEnabled);
            SetMultiEntryToggle(multiEntryTimeoutTextButton, pendingTimeoutText);
            SetMultiEntryToggle(multiEntryTimeoutTimerButton, pendingTimeoutTimer);
            SetMultiEntryToggle(multiEntryNonSavedButton, pendingNonSavedTransport);
            UpdateNonSavedLabel();
            // This button is driven by the opposite of pendingAskReplacement, so it shows as on
            // when asking is turned off.
            SetMultiEntryToggle(multiEntryAskReplacementButton, !pendingAskReplacement);
            UpdateAskReplacementLabel();
            RefreshContinueKeyButton();
            SetMultiEntryToggle(multiEntryManualQuickButton, pendingManualQuick);
            SetMultiEntryToggle(multiEntryRunTimerButton, pendingRunTimer);
            RefreshManualKeyButton();
            RefreshTimeoutKeyButton();
            SetFlareSoundToggle(multiEntryFlareSoundButton, pendingFlareSoundEnabled);
            RefreshFlareColorButton();
            RefreshNoteColorButton();
            RefreshTimeoutTextColorButton();
            RefreshRunTimerColorButton();
        }

        /// <summary>
        /// Shows the run-timer colour's preset name, or "Custom" when the stored text is not a note
        /// preset. For custom colours FlareColorStyle receives null.
        /// </summary>
        private void RefreshRunTimerColorButton()
        {
            if (multiEntryRunTimerColorButton == null)
            {
                return;
            }

            string name = FindNoteColorName(pendingRunTimerColor);
            SetButtonText(multiEntryRunTimerColorButton.gameObject, name ?? "Custom");
            ApplyButtonVisualStyle(multiEntryRunTimerColorButton, FlareColorStyle(name));
        }

        private void RefreshTimeoutTextColorButton()
        {
            if (multiEntryTimeoutTextColorButton == null)
            {
                return;
            }

            string name = FindNoteColorName(pendingTimeoutTextColor);
            SetButtonText(multiEntryTimeoutTextColorButton.gameObject, name ?? "Custom");
            ApplyButtonVisualStyle(multiEntryTimeoutTextColorButton, FlareColorStyle(name));
        }

        /// <summary>
        /// Matches stored against the flare presets, ignoring case and surrounding spaces, and
        /// returns the list's own spelling, so " red " becomes "Red" if "Red" is a preset. Null and
        /// unknown values give null.
        /// </summary>
        private static string FindFlareColorName(string stored)
        {
            foreach (string name in FlareColorNames)
            {
                if (string.Equals(name, (stored ?? string.Empty).Trim(), System.StringComparison.OrdinalIgnoreCase))
                {
                    return name;
                }
            }

            return null;
        }

        /// <summary>
        /// Maps a preset name to its hex code. The match is exact and case-sensitive, so callers
        /// pass the spelling returned by FindNoteColorName; any other text gives null.
        /// </summary>
        private static string NoteColorHex(string presetName)
        {
            switch (presetName)
            {
                case "Red":    return "#FF6B6B";
                case "Orange": return "#FFA64D";
                case "Yellow": return "#FFE066";
                case "Lime":   return "#B5FF4D";
                case "Green":  return "#6BFF8A";
                case "Cyan":   return "#6BF0FF";
                case "Blue":   return "#6BA8FF";
                case "Purple": return "#C08CFF";
                case "Pink":   return "#FF9ED8";
                case "White":  return "#FFFFFF";
                default:       return null;
            }
        }

        /// <summary>
        /// Same matching as FindFlareColorName, but against the note colour presets. Null and
        /// unknown values give null.
        /// </summary>
        private static string FindNoteColorName(string stored)
        {
            foreach (string name in NoteColorNames)
            {
                if (string.Equals(name, (stored ?? string.Empty).Trim(), System.StringComparison.OrdinalIgnoreCase))
                {
                    return name;
                }
            }

            return null;
        }

        /// <summary>
        /// Works out the note colour from the plugin setting, using "Pink" when there is no plugin.
        /// A preset name becomes its hex code; otherwise the trimmed text is tried as is, then with
        /// "#" added. If neither parses, the default colour is used.
        /// </summary>
        private Color GetExpeditionNoteColor()
        {
            string configured = plugin != null ? plugin.UiGetExpeditionNoteColor() : "Pink";
            string presetName = FindNoteColorName(configured);
            string source = presetName != null ? NoteColorHex(presetName) : (configured ?? string.Empty).Trim();
            Color parsed;
            // The second attempt lets a bare code like "6BA8FF" work: on its own it is not a
            // colour name, but "#6BA8FF" parses.
            if (!string.IsNullOrEmpty(source)
                && (ColorUtility.TryParseHtmlString(source, out parsed)
                    || ColorUtility.TryParseHtmlString("#" + source, out parsed)))
            {
                // Alpha is forced to 1, so a code that includes transparency still gives a fully
                // opaque note colour.
                return new Color(parsed.r, parsed.g, parsed.b, 1f);
            }

            return ExpeditionNoteDefaultColor;
        }

        private string GetExpeditionNoteColorHex()
        {
            Color color = GetExpeditionNoteColor();
            // The result has six hex digits with no "#" and no alpha, for example "FF9ED8" for the
            // Pink preset.
            return ColorUtility.ToHtmlStringRGB(color);
        }

        /// <summary>
        /// Updates the note colour button's name and style, then tints the preview using the
        /// pending value rather than the saved one.
        /// </summary>
        private void RefreshNoteColorButton()
        {
            if (multiEntryNoteColorButton == null)
            {
                return;
            }

            string presetName = FindNoteColorName(pendingNoteColor);
            SetButtonText(multiEntryNoteColorButton.gameObject, presetName ?? "Custom");
            ApplyButtonVisualStyle(multiEntryNoteColorButton, FlareColorStyle(presetName));

            if (multiEntryNoteColorPreview != null)
            {
                Color color = ParseNoteColor(pendingNoteColor);
                // The image is tinted only when it holds the crayon sprite. In the fallback case
                // it stays clear and only the glyph shows the colour.
                if (multiEntryNoteColorPreview.sprite != null)
                {
                    multiEntryNoteColorPreview.color = color;
                }

                if (multiEntryNoteColorPreviewGlyph != null)
                {
                    multiEntryNoteColorPreviewGlyph.color = color;
                }
            }
        }

        /// <summary>
        /// Adds a square preview, as tall as a toggle button, showing a crayon tinted with the note
        /// colour. If the embedded crayon image can't be loaded, it shows a text pencil glyph
        /// instead.
        /// </summary>
        private Image CreateCrayonPreview(Transform row)
        {
            GameObject preview = new GameObject("CrayonPreview", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            preview.GetComponent<RectTransform>().SetParent(row, false);
            LayoutElement layout = preview.GetComponent<LayoutElement>();
            layout.minWidth = ToggleButtonHeight;
            layout.preferredWidth = ToggleButtonHeight;
            layout.minHeight = ToggleButtonHeight;
            layout.preferredHeight = ToggleButtonHeight;
            layout.flexibleWidth = 0f;
            Image image = preview.GetComponent<Image>();
            image.raycastTarget = false;

            Sprite crayonSprite = LoadEmbeddedSprite("GarreLor.purplecrayon.png");
            if (crayonSprite != null)
            {
                // Simple mode with preserveAspect fits the crayon inside the square without
                // stretching it, and the tint multiplies the image's own colours.
                image.sprite = crayonSprite;
                image.type = Image.Type.Simple;
                image.preserveAspect = true;
                image.color = ExpeditionNoteDefaultColor;
            }
            else
            {
                // The glyph is saved in a field so RefreshNoteColorButton can recolour it later.
                // It stays null whenever the crayon sprite did load.
                image.color = Color.clear;
                multiEntryNoteColorPreviewGlyph = CreateTextElement(preview.GetComponent<RectTransform>(), "CrayonGlyph");
                multiEntryNoteColorPreviewGlyph.text = "✎";
                multiEntryNoteColorPreviewGlyph.alignment = TextAlignmentOptions.Center;
                multiEntryNoteColorPreviewGlyph.fontSize = 26f;
                multiEntryNoteColorPreviewGlyph.color = ExpeditionNoteDefaultColor;
                multiEntryNoteColorPreviewGlyph.raycastTarget = false;
            }

            return image;
        }

        /// <summary>
        /// Applies the same preset or hex lookup as GetExpeditionNoteColor to a given string, such
        /// as the pending value. Anything that can't be parsed gives the default colour, for
        /// example "cyan" becomes "#6BF0FF".
        /// </summary>
        private Color ParseNoteColor(string stored)
        {
            string presetName = FindNoteColorName(stored);
            string source = presetName != null ? NoteColorHex(presetName) : (stored ?? string.Empty).Trim();
            Color parsed;
            if (!string.IsNullOrEmpty(source)
                && (ColorUtility.TryParseHtmlString(source, out parsed)
                    || ColorUtility.TryParseHtmlString("#" + source, out parsed)))
            {
                return new Color(parsed.r, parsed.g, parsed.b, 1f);
            }

            return ExpeditionNoteDefaultColor;
        }
    }
}

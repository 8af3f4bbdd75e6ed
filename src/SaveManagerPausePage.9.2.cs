/*
 * Builds parts of the pause page's save and expedition browser: one clickable card per save, the
 * delete and note buttons on expedition cards, the note banner shown while an expedition is
 * selected, and an optional apocalypse icon beside a card title. Icon art comes from embedded PNG
 * resources through a static per-name cache, and each button falls back to a text glyph when its
 * sprite cannot be loaded. Apocalypse icons get a rough position when created and are queued in
 * two parallel lists; PositionApocalypseIcons later moves them using real glyph data and then
 * empties both lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zorro.Core;
using Zorro.UI;

namespace GarreLor
{
    internal sealed partial class SaveManagerPausePage : UIPage
    {
        /// <summary>
        /// Adds a 32x32 icon as a child of the title label and queues it for exact placement later.
        /// It returns before creating anything when there is no sprite or no label, so nothing is
        /// queued in that case.
        /// </summary>
        private void AddApocalypseTitleIcon(TextMeshProUGUI label, string textBeforeIcon)
        {
            var sprite = TfaBridge.GetApocalypseIcon(); // TFA-only icon; null without TFA
            if (sprite == null || label == null)
                return;

            // Measure the title text rendered so far ("Date   seed   [icon]"),
            // so the icon stacks on after the barcode with a small margin.
            float textWidth = label.GetPreferredValues(textBeforeIcon).x;

            var iconObject = new GameObject("ApocalypseTitleIcon", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            var rect = iconObject.GetComponent<RectTransform>();
            rect.SetParent(label.transform, false);
            // Anchoring and pivoting at the label's left-middle makes anchoredPosition.x the
            // distance from the label's left edge. For example, a measured width of 200 puts the
            // icon's left side at 208.
            rect.anchorMin = new Vector2(0f, 0.5f);
            rect.anchorMax = new Vector2(0f, 0.5f);
            rect.pivot = new Vector2(0f, 0.5f);
            rect.sizeDelta = new Vector2(32f, 32f);
            rect.anchoredPosition = new Vector2(textWidth + 8f, 0f);

            // ignoreLayout stops any layout group on the label from moving or resizing the icon,
            // so only the positions set here and in PositionApocalypseIcons apply.
            iconObject.GetComponent<LayoutElement>().ignoreLayout = true;

            var image = iconObject.GetComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            // The icon takes no raycasts, so clicks on it pass through to whatever lies beneath.
            image.raycastTarget = false;

            // The barcode TextMeshProUGUI runs layout rebuilds, so the
            // preferred-width measurement above is only final after layout;
            // PositionApocalypseIcons repositions from real glyph data once
            // TMP has generated its quad geometry.
            var visibleText = Regex.Replace(textBeforeIcon, "<[^>]+>", string.Empty);
            // These two lists are parallel: index i pairs a label and icon with the visible
            // character count of the text before the icon. Rich-text tags are stripped first
            // because TMP's characterCount does not include them.
            pendingApocalypseIcons.Add(new KeyValuePair<TextMeshProUGUI, RectTransform>(label, rect));
            pendingApocalypseIconCharCounts.Add(visibleText.Length);
        }

        /// <summary>
        /// Moves each queued icon to just after the last visible character of its text, using
        /// geometry TMP has just generated. It must run after the labels have their final text, or
        /// the character lookup will miss.
        /// </summary>
        private void PositionApocalypseIcons()
        {
            for (int i = 0; i < pendingApocalypseIcons.Count; i++)
            {
                var label = pendingApocalypseIcons[i].Key;
                var rect = pendingApocalypseIcons[i].Value;
                if (label == null || rect == null)
                    continue;

                // Forcing a mesh update makes textInfo reflect the label's current text and size
                // before any character data is read.
                label.ForceMeshUpdate();
                var textInfo = label.textInfo;
                // last is the index of the final character before the icon. For example, a visible
                // text of "abc" gives index 2. A count of zero gives -1, and any index past
                // characterCount is skipped. Skipped entries are still removed by the clear below.
                int last = pendingApocalypseIconCharCounts[i] - 1;
                if (textInfo == null || last < 0 || last >= textInfo.characterCount)
                    continue;

                var ch = textInfo.characterInfo[last];
                var pivot = label.rectTransform.pivot;
                // TMP character metrics are in the label's local space, measured from its pivot.
                // Anchoring the icon at that same pivot lets those coordinates be used directly as
                // anchoredPosition.
                rect.anchorMin = pivot;
                rect.anchorMax = pivot;
                rect.pivot = new Vector2(0f, 0.5f);
                // xAdvance is the pen position after the last glyph, and the 8 adds a gap. The y
                // value is the midpoint of ascender and descender, which centres the icon on the
                // text line.
                rect.anchoredPosition = new Vector2(ch.xAdvance + 8f, (ch.ascender + ch.descender) * 0.5f);
            }

            // Both lists are cleared together so they stay aligned. Each queued icon is positioned
            // at most once, and a rebuilt card must queue its icon again.
            pendingApocalypseIcons.Clear();
            pendingApocalypseIconCharCounts.Clear();
        }

        /// <summary>
        /// Creates a 52x52 delete button pinned 6 units in from the top-left corner of slotParent,
        /// shown as the trash-can sprite or, failing that, a red cross glyph on a faint background.
        /// </summary>
        private void CreateExpeditionDeleteButton(RectTransform slotParent, Action onClick)
        {
            var buttonObject = new GameObject("ExpeditionDeleteButton", typeof(RectTransform), typeof(Image), typeof(Button));
            var buttonRect = buttonObject.GetComponent<RectTransform>();
            buttonRect.SetParent(slotParent, false);
            buttonRect.anchorMin = new Vector2(0f, 1f);
            buttonRect.anchorMax = new Vector2(0f, 1f);
            buttonRect.pivot = new Vector2(0f, 1f);
            buttonRect.sizeDelta = new Vector2(52f, 52f);
            buttonRect.anchoredPosition = new Vector2(6f, -6f);
            var layout = buttonObject.AddComponent<LayoutElement>();
            // ignoreLayout keeps the button out of slotParent's layout group, so it overlays the
            // card instead of taking a row in it.
            layout.ignoreLayout = true;

            var image = buttonObject.GetComponent<Image>();
            var trashSprite = LoadEmbeddedSprite("GarreLor.trashcan.png");
            if (trashSprite != null)
            {
                image.sprite = trashSprite;
                image.type = Image.Type.Simple;
                image.preserveAspect = true;
                image.color = Color.white;
            }
            else
            {
                // Without the sprite, the Image only serves as a barely visible hit area behind
                // the text glyph.
                image.color = new Color(1f, 1f, 1f, 0.08f);
                var icon = CreateTextElement(buttonRect, "DeleteIcon");
                icon.text = "✖";
                icon.alignment = TextAlignmentOptions.Center;
                icon.fontSize = 16f;
                icon.color = new Color(1f, 0.45f, 0.45f, 0.9f);
            }

            var button = buttonObject.GetComponent<Button>();
            var nav = button.navigation;
            // Setting navigation to None leaves the button out of keyboard and gamepad navigation
            // between selectables.
            nav.mode = Navigation.Mode.None;
            button.navigation = nav;
            // onClick is checked at click time, so passing null gives a button that does nothing.
            button.onClick.AddListener(() => onClick?.Invoke());
        }

        /// <summary>
        /// Asks for confirmation before deleting every save under the given expedition prefix. It
        /// does nothing without a plugin or with an empty prefix.
        /// </summary>
        private void ConfirmDeleteExpedition(string prefix, int fileCount)
        {
            if (plugin == null || string.IsNullOrEmpty(prefix))
                return;

            // Chooses the singular word only when fileCount is exactly 1, so zero also reads
            // "files".
            string fileWord = fileCount == 1 ? "file" : "files";
            ShowConfirmation(
                string.Format("Delete this entire expedition ({0} save {1}) permanently?\nThis cannot be undone.", fileCount, fileWord),
                () =>
                {
                    // Deletion happens only inside the confirm callback, so declining the dialog
                    // leaves all files in place.
                    plugin.UiDeleteExpedition(prefix);
                    // Deselect if the deleted expedition was the selected one.
                    if (string.Equals(selectedExpeditionPrefix, prefix, StringComparison.OrdinalIgnoreCase))
                        selectedExpeditionPrefix = null;
                    // The selection is cleared before refreshing, so the rebuilt view no longer
                    // points at a prefix whose saves are gone.
                    RefreshFromSource();
                });
        }

        /// <summary>
        /// Opens the name-entry panel preloaded with the expedition's current note (empty when the
        /// plugin returns null) and writes the edited text back through the plugin.
        /// </summary>
        private void OpenExpeditionNoteEditor(string prefix)
        {
            if (plugin == null || string.IsNullOrEmpty(prefix))
                return;

            var currentNote = plugin.UiGetExpeditionNote(prefix) ?? string.Empty;
            OpenNameEntryPanel("EXPEDITION NOTE", currentNote, (newNote) =>
            {
                // The length is clamped again here, on top of the limit passed to the panel, so no
                // stored note exceeds ExpeditionNoteBannerMaxChars. A null result is passed
                // through unchanged.
                if (newNote != null && newNote.Length > ExpeditionNoteBannerMaxChars)
                    newNote = newNote.Substring(0, ExpeditionNoteBannerMaxChars);
                plugin.UiSetExpeditionNote(prefix, newNote);
            }, ExpeditionNoteBannerMaxChars);
        }

        /// <summary>
        /// Creates the crayon note button in slotParent's right edge and returns its Image so
        /// callers can recolor it. By default it is 52 square and 6 units in from the top-right
        /// corner; with centerVertically it sits at mid-height.
        /// </summary>
        private Image CreateExpeditionNoteButton(RectTransform slotParent, Action onClick, float size = 52f, float inset = 6f, bool centerVertically = false)
        {
            var buttonObject = new GameObject("NoteEditButton", typeof(RectTransform), typeof(Image), typeof(Button));
            var buttonRect = buttonObject.GetComponent<RectTransform>();
            buttonRect.SetParent(slotParent, false);
            // Sit in the parent's top-right corner,
            // or center the compact crayon against the wider note banner.
            float verticalAnchor = centerVertically ? 0.5f : 1f;
            buttonRect.anchorMin = new Vector2(1f, verticalAnchor);
            buttonRect.anchorMax = new Vector2(1f, verticalAnchor);
            buttonRect.pivot = new Vector2(1f, verticalAnchor);
            buttonRect.sizeDelta = new Vector2(size, size);
            // For example, the banner's call (size 58, inset 4, centred) ends up 4 units in from
            // the right edge with no vertical offset.
            buttonRect.anchoredPosition = new Vector2(-inset, centerVertically ? 0f : -inset);
            var layout = buttonObject.AddComponent<LayoutElement>();
            layout.ignoreLayout = true;

            var image = buttonObject.GetComponent<Image>();
            var crayonSprite = LoadEmbeddedSprite("GarreLor.purplecrayon.png");
            if (crayonSprite != null)
            {
                image.sprite = crayonSprite;
                image.type = Image.Type.Simple;
                image.preserveAspect = true;
                // The sprite is tinted with the note accent color. In the fallback, only the glyph
                // carries that color, at 85% alpha.
                image.color = GetExpeditionNoteColor();
            }
            else
            {
                image.color = new Color(1f, 1f, 1f, 0.08f);
                var icon = CreateTextElement(buttonRect, "NoteIcon");
                icon.text = "✎";
                icon.alignment = TextAlignmentOptions.Center;
                icon.fontSize = 16f;
                var c = GetExpeditionNoteColor();
                icon.color = new Color(c.r, c.g, c.b, 0.85f);
            }

            var button = buttonObject.GetComponent<Button>();
            var nav = button.navigation;
            nav.mode = Navigation.Mode.None;
            button.navigation = nav;
            button.onClick.AddListener(() => onClick?.Invoke());
            // Callers tint the returned Image with the accent color only when it has a sprite,
            // which keeps the faint fallback background from being recolored.
            return image;
        }

        /// <summary>
        /// Loads a PNG embedded in this assembly as a centre-pivot sprite at 100 pixels per unit,
        /// caching the result by resource name.
        /// </summary>
        private static Sprite LoadEmbeddedSprite(string resourceName)
        {
            // The cache also holds null results, so a missing or broken resource is looked up and
            // warned about only once.
            if (embeddedSpriteCache.TryGetValue(resourceName, out var cached))
                return cached;

            Sprite sprite = null;
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        // The warning lists every resource name in the assembly, which makes a
                        // mistyped name easy to spot.
                        UnityEngine.Debug.LogWarning("[GarreLor] Embedded resource not found: " + resourceName + ". Available: " + string.Join(", ", assembly.GetManifestResourceNames()));
                    }
                    else
                    {
                        byte[] bytes;
                        using (var ms = new System.IO.MemoryStream())
                        {
                            stream.CopyTo(ms);
                            bytes = ms.ToArray();
                        }
                        // The 2x2 texture is only a starting size. LoadImage replaces it with the
                        // decoded image's real dimensions, which the sprite rect then reads.
                        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        if (ImageConversion.LoadImage(texture, bytes))
                        {
                            texture.filterMode = FilterMode.Bilinear;
                            sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and leaves sprite null, so callers fall back to their
                // text glyphs.
                UnityEngine.Debug.LogWarning("[GarreLor] Failed to load embedded sprite '" + resourceName + "': " + ex.Message);
            }

            embeddedSpriteCache[resourceName] = sprite;
            return sprite;
        }

        /// <summary>
        /// Builds the hidden rounded note bar used when an expedition is selected, and stores its
        /// root, label and crayon in fields for UpdateExpeditionNoteBanner.
        /// </summary>
        private void BuildExpeditionNoteBanner(Transform parent)
        {
            var rect = new GameObject("ExpeditionNoteBanner", typeof(RectTransform), typeof(Image), typeof(HorizontalLayoutGroup), typeof(LayoutElement)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);

            var bgImage = rect.GetComponent<Image>();
            bgImage.color = new Color(0f, 0f, 0f, 0.92f);
            // A sliced sprite with a 12-unit corner radius keeps the corners round at any bar
            // width.
            bgImage.sprite = GetRoundedRectSprite(12);
            bgImage.type = Image.Type.Sliced;
            bgImage.fillCenter = true;

            var layout = rect.GetComponent<LayoutElement>();
            // Zero flexible size keeps the pill at its preferred width and height inside the
            // parent layout.
            layout.flexibleWidth = 0f;
            layout.minWidth = 200f;
            layout.preferredWidth = ExpeditionNotePillWidth;
            layout.minHeight = ExpeditionNotePillHeight;
            layout.preferredHeight = ExpeditionNotePillHeight;
            layout.flexibleHeight = 0f;

            // A rounded bar backing a text slot that spans the whole bar,
            // with the crayon seated on its right like the expedition save
            // card's note button. Quotes hug the text, a ... truncates long notes.
            var layoutGroup = rect.GetComponent<HorizontalLayoutGroup>();
            // The 72-unit right padding reserves space for the 58-unit crayon placed 4 units in
            // from the right. FitNoteToPill subtracts the same 14 and 72 when measuring the width
            // available to text.
            layoutGroup.padding = new RectOffset(14, 72, 0, 0);
            layoutGroup.childAlignment = TextAnchor.MiddleRight;
            layoutGroup.childControlWidth = true;
            layoutGroup.childControlHeight = true;
            layoutGroup.childForceExpandWidth = false;
            layoutGroup.childForceExpandHeight = true;

            expeditionNoteBannerLabel = CreateLabel(rect, string.Empty, 56f, TextAlignmentOptions.Right, ExpeditionNotePillFontSize);
            var labelLayout = expeditionNoteBannerLabel.GetComponent<LayoutElement>();
            labelLayout.flexibleWidth = 1f;
            labelLayout.minHeight = 0f;
            labelLayout.preferredHeight = ExpeditionNotePillHeight;
            // Overflow is used because FitNoteToPill shortens the text itself, so TMP is not asked
            // to wrap or truncate.
            expeditionNoteBannerLabel.overflowMode = TextOverflowModes.Overflow;
            // The label takes raycasts so that right-clicks over the text also land on the bar.
            expeditionNoteBannerLabel.raycastTarget = true;

            // Right-clicking anywhere on the bar reopens the editor.
            var rightClick = rect.gameObject.AddComponent<ExpeditionRowRightClickHandler>();
            // Both handlers read selectedExpeditionPrefix when clicked, not when the banner is
            // built. OpenExpeditionNoteEditor ignores a null prefix.
            rightClick.OnRightClick = () => OpenExpeditionNoteEditor(selectedExpeditionPrefix);

            expeditionNoteBannerCrayon = CreateExpeditionNoteButton(rect, () => OpenExpeditionNoteEditor(selectedExpeditionPrefix), 58f, 4f, true);

            // Same frame color as the popup picker cards and the main
            // expedition/save menus, so secondary screens match.
            AddRoundedRim(rect, 12, 2, LevelPickerBorderColor, true, false);

            expeditionNoteBanner = rect;
            // The banner starts inactive. UpdateExpeditionNoteBanner decides whether to show it.
            rect.gameObject.SetActive(false);
        }

        /// <summary>
        /// Syncs the banner with the current selection: visibility, the status row's height, the
        /// crayon tint, and either a placeholder or the quoted note. It does nothing until
        /// BuildExpeditionNoteBanner has run.
        /// </summary>
        private void UpdateExpeditionNoteBanner()
        {
            if (expeditionNoteBanner == null)
                return;

            // Only show with an expedition selected - saves don't have notes.
            bool show = selectedExpeditionPrefix != null && plugin != null;
            expeditionNoteBanner.gameObject.SetActive(show);

            // Grow the status row while the editor is showing so the pill fits;
            // when hidden the row collapses back to the Time Travel Saves-sized band.
            if (statusRowElement != null)
            {
                // For example, with an expedition selected the row takes the pill height;
                // otherwise it returns to the fixed 58.
                float rowHeight = show ? ExpeditionNotePillHeight : 58f;
                statusRowElement.minHeight = rowHeight;
                statusRowElement.preferredHeight = rowHeight;
            }

            var accent = GetExpeditionNoteColor();
            // The crayon is recolored before the early return below, so its tint stays current
            // even while the banner is hidden.
            if (expeditionNoteBannerCrayon != null && expeditionNoteBannerCrayon.sprite != null)
                expeditionNoteBannerCrayon.color = accent;

            if (!show || expeditionNoteBannerLabel == null)
                return;

            var note = plugin.UiGetExpeditionNote(selectedExpeditionPrefix);
            if (string.IsNullOrWhiteSpace(note))
            {
                expeditionNoteBannerLabel.text = "Add an expedition note…";
                expeditionNoteBannerLabel.fontStyle = FontStyles.Italic;
                // The placeholder uses the accent color at 55% alpha and italic text to set it
                // apart from a real note.
                expeditionNoteBannerLabel.color = new Color(accent.r, accent.g, accent.b, 0.55f);
            }
            else
            {
                // noparse makes TMP show characters such as angle brackets in a user's note as
                // plain text, not as rich-text tags.
                expeditionNoteBannerLabel.text = "<noparse>" + FitNoteToPill(note) + "</noparse>";
                expeditionNoteBannerLabel.fontStyle = FontStyles.Normal;
                expeditionNoteBannerLabel.color = accent;
            }
        }

        // Pill content is non-wrapping single-font text, so longer notes get
        // quotes hugging the text and a ... once the text outgrows the pill's
        // usable width (text area past the crayon reserve) - the pill itself
        // never grows. Anything past 96 chars is truncated for sure.
        private string FitNoteToPill(string note)
        {
            // Line breaks become spaces because the pill shows a single line.
            var text = note.Replace("\r", " ").Replace("\n", " ").Trim();
            // The usable width is the pill width minus the layout group's 14 left and 72 right
            // padding.
            const float availableWidth = ExpeditionNotePillWidth - 14f - 72f;

            var label = expeditionNoteBannerLabel;
            var candidate = "\"" + text + "\"";
            if (label.GetPreferredValues(candidate).x <= availableWidth)
                return candidate;

            // The loop tries at most 96 characters, then one fewer each time, until the quoted,
            // ellipsed text fits. For example, a 120-character note is first tried cut to 96
            // characters plus "…".
            int maxChars = Mathf.Min(text.Length, 96);
            while (maxChars > 1)
            {
                // TrimEnd stops a space from landing just before the ellipsis.
                candidate = "\"" + text.Substring(0, maxChars).TrimEnd() + "…\"";
                if (label.GetPreferredValues(candidate).x <= availableWidth)
                    break;
                maxChars--;
            }
            // If no length fits, the loop ends at maxChars 2, so the two-character version is
            // returned. A one-character note skips the loop and is returned quoted with no
            // ellipsis.
            return candidate;
        }


        /// <summary>
        /// Trims the note, then cuts it so the result including the ellipsis is exactly maxLength
        /// characters. For example, "abcdefgh" with maxLength 5 gives "abcd…". Null or empty input
        /// is returned unchanged.
        /// </summary>
        private static string TruncateNote(string note, int maxLength)
        {
            if (string.IsNullOrEmpty(note))
                return note;
            note = note.Trim();
            if (note.Length <= maxLength)
                return note;
            return note.Substring(0, maxLength - 1) + "…";
        }

        // Expedition prefix is "yyyyMMddhhmmxM" — for the expedition dropdown
        // show just the calendar date and the time of day with its am/pm suffix.
        private static string FormatExpeditionLabel(string prefix)
        {
            try
            {
                // Prefixes under 8 characters cannot hold the date part and are shown as given,
                // with "Unknown" for null.
                if (string.IsNullOrEmpty(prefix) || prefix.Length < 8)
                    return prefix ?? "Unknown";

                string datePart = prefix.Substring(0, 8);
                string rest = prefix.Substring(8);
                // The first "AM" is looked for before any "PM", case-insensitively, in the text
                // after the date.
                int amPmIndex = rest.IndexOf("AM", StringComparison.OrdinalIgnoreCase);
                if (amPmIndex < 0)
                    amPmIndex = rest.IndexOf("PM", StringComparison.OrdinalIgnoreCase);
                // At least three characters must come before the suffix; otherwise the prefix is
                // shown unchanged.
                if (amPmIndex < 3)
                    return prefix;

                string hhmm = rest.Substring(0, amPmIndex);
                string ampm = rest.Substring(amPmIndex, 2).ToLowerInvariant();
                // The last two characters before the suffix become seed and the rest become time.
                // For example, a rest of "0930PM" gives time "09", seed "30" and "pm".
                string seed = hhmm.Substring(hhmm.Length - 2);
                string time = hhmm.Substring(0, hhmm.Length - 2);

                if (!DateTime.TryParseExact(datePart, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                    return prefix;

                string dateDisplay = parsed.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);

                // Continuing that example, the label is the date as MM/dd/yyyy, three spaces, then
                // "09:30pm".
                return dateDisplay + "   " + time + ":" + seed + ampm;
            }
            catch
            {
                // Any exception from the substring work falls back to the raw prefix.
                return prefix ?? "Unknown";
            }
        }

        // A whole save/expedition card is one clickable button: every label
        // takes the template button's text color, so a whole-card click reads identically.
        private void BuildSaveSlot(int slotIndex, SaveListEntry entry)
        {
            // Builds one card: a title row with a saved-time badge, then level and run lines,
            // optional player-name and fog lines, and a warning strip for incompatible saves. The
            // whole card is the button.
            var slot = new GameObject("SaveSlot", typeof(RectTransform), typeof(Image), typeof(Button), typeof(Outline), typeof(VerticalLayoutGroup), typeof(LayoutElement)).GetComponent<RectTransform>();
            slot.SetParent(saveListContent, false);

            var slotImage = slot.GetComponent<Image>();
            var slotOutline = slot.GetComponent<Outline>();
            // A 1-unit outline offset down and right, whose alpha follows the card Image.
            slotOutline.effectDistance = new Vector2(1f, -1f);
            slotOutline.useGraphicAlpha = true;

            var slotLayout = slot.GetComponent<LayoutElement>();
            bool hasPlayerNamesLine = !string.IsNullOrEmpty(SaveManagerPlugin.FormatPlayerNamesLine(entry));
            bool hasFogProgressLine = !string.IsNullOrEmpty(SaveManagerPlugin.FormatFogProgressLine(entry.metadata));
            // Incompatible cards start 20 units taller to fit the warning strip, and each optional
            // line adds 22. For example, a compatible save with both optional lines is 128 + 22 +
            // 22 = 172.
            float slotHeight = (entry.isCompatible ? 128f : 148f) + (hasPlayerNamesLine ? 22f : 0f) + (hasFogProgressLine ? 22f : 0f);
            slotLayout.minHeight = slotHeight;
            slotLayout.preferredHeight = slotHeight;

            var slotLayoutGroup = slot.GetComponent<VerticalLayoutGroup>();
            slotLayoutGroup.spacing = 3f;
            slotLayoutGroup.padding = new RectOffset(12, 12, 9, 8);
            slotLayoutGroup.childControlHeight = true;
            slotLayoutGroup.childControlWidth = true;
            slotLayoutGroup.childForceExpandHeight = false;
            slotLayoutGroup.childForceExpandWidth = true;

            var slotButton = slot.GetComponent<Button>();
            slotButton.transition = Selectable.Transition.ColorTint;
            // The tint stays white except when pressed, where it darkens slightly for 0.08
            // seconds.
            slotButton.colors = new ColorBlock
            {
                normalColor = Color.white,
                highlightedColor = new Color(1f, 1f, 1f, 1f),
                pressedColor = new Color(0.92f, 0.92f, 0.92f, 1f),
                selectedColor = new Color(1f, 1f, 1f, 1f),
                disabledColor = Color.white,
                colorMultiplier = 1f,
                fadeDuration = 0.08f
            };
            var slotNav = slotButton.navigation;
            slotNav.mode = Navigation.Mode.None;
            slotButton.navigation = slotNav;
            slotButton.onClick.RemoveAllListeners();
            // The lambda captures slotIndex, so each card selects its own index after playing the
            // press feedback.
            slotButton.onClick.AddListener(() => { PlayButtonFeedback(slot); SelectSave(slotIndex); });

            var titleRow = CreateRow(slot, 28f);
            var titleRowLayout = titleRow.GetComponent<HorizontalLayoutGroup>();
            titleRowLayout.spacing = 8f;
            titleRowLayout.childForceExpandWidth = false;
            titleRowLayout.childControlWidth = true;
            titleRowLayout.childControlHeight = true;

            string titleText = GetDisplaySaveName(entry);
            var titleTextLabel = CreateLabel(titleRow, titleText, 28f, TextAlignmentOptions.Left, 19);
            titleTextLabel.fontStyle = FontStyles.Normal;
            var titleLayout = titleTextLabel.GetComponent<LayoutElement>();
            // The title takes the flexible width, which pushes the fixed-width badge to the row's
            // right end.
            if (titleLayout != null) titleLayout.flexibleWidth = 1f;

            // Apocalypse icon shares the title row, stacked right after the
            // export barcode (the barcode is the longest, fixed-width piece of
            // the title; the icon stays pinned to it at every font size). Only
            // present when the TFA bridge is active, so vanilla GarreLor
            // installs are unchanged.
            if (entry != null && TfaApocalypse.Has(entry.fullPath))
                AddApocalypseIconAfterTitle(titleRow, titleLayout);

            // The badge background is darker and browner for incompatible saves, matching the
            // warning strip below.
            var savedBadge = new GameObject("SavedBadge", typeof(RectTransform), typeof(Image), typeof(LayoutElement)).GetComponent<RectTransform>();
            savedBadge.SetParent(titleRow, false);
            savedBadge.GetComponent<Image>().color = entry.isCompatible
                ? new Color(0f, 0f, 0f, 0.30f)
                : new Color(0.16f, 0.10f, 0.06f, 0.38f);
            var badgeLayout = savedBadge.GetComponent<LayoutElement>();
            badgeLayout.minWidth = 236f;
            badgeLayout.preferredWidth = 236f;
            badgeLayout.minHeight = 24f;
            badgeLayout.preferredHeight = 24f;

            string savedTimeLabel = FormatSavedTime(entry);
            // A leading "Saved: " is dropped because the badge's position already says what the
            // time means.
            if (savedTimeLabel.StartsWith("Saved: ", StringComparison.OrdinalIgnoreCase))
                savedTimeLabel = savedTimeLabel.Substring("Saved: ".Length);

            var savedTimeText = CreateLabel(savedBadge, savedTimeLabel, 24f, TextAlignmentOptions.Center, 13);
            // Labels take the template button's text color when there is one, so the card matches
            // the game's buttons; the literal colors are used only without it.
            savedTimeText.color = templateButtonText != null ? templateButtonText.color : new Color(0.92f, 0.92f, 0.92f, 0.95f);

            var metadata = entry.metadata;
            var levelDisplay = FormatLevelDisplayName(metadata);
            var segmentDisplay = SaveManagerPlugin.ToDisplaySegmentName(
                metadata != null ? metadata.currentSegmentName : "-",
                metadata != null ? metadata.biomeId : string.Empty);
            var seedDisplay = metadata != null ? metadata.levelSeed.ToString(CultureInfo.InvariantCulture) : "-";
            // Without metadata, the card shows a single fixed notice instead of level, segment and
            // seed.
            var levelDescriptor = metadata != null
                ? "Level: " + levelDisplay + "   " + "Segment: " + segmentDisplay + "   " + "Seed: " + seedDisplay
                : "UNKNOWN OR LEGACY SAVE FORMAT";

            var levelRow = CreateLabel(slot, levelDescriptor, 24f, TextAlignmentOptions.Left, 16);
            levelRow.color = templateButtonText != null ? templateButtonText.color : new Color(0.90f, 0.90f, 0.90f, 0.92f);

            string runSummary = metadata != null
                ? SaveManagerPlugin.FormatRunSummary(metadata)
                : "Run: Day -  Time: -  Duration: -";
            var progressRow = CreateLabel(slot, runSummary, 24f, TextAlignmentOptions.Left, 16);
            progressRow.color = templateButtonText != null ? templateButtonText.color : new Color(0.86f, 0.86f, 0.86f, 0.90f);

            string playerNamesSummary = SaveManagerPlugin.FormatPlayerNamesLine(entry);
            if (!string.IsNullOrEmpty(playerNamesSummary))
            {
                var playerNamesRow = CreateLabel(slot, playerNamesSummary, 21f, TextAlignmentOptions.Left, 13);
                playerNamesRow.color = templateButtonText != null ? templateButtonText.color : new Color(0.86f, 0.86f, 0.86f, 0.90f);
            }

            string fogProgressSummary = SaveManagerPlugin.FormatFogProgressLine(entry.metadata);
            if (!string.IsNullOrEmpty(fogProgressSummary))
            {
                var fogProgressRow = CreateLabel(slot, fogProgressSummary, 21f, TextAlignmentOptions.Left, 13);
                fogProgressRow.color = templateButtonText != null ? templateButtonText.color : new Color(0.86f, 0.86f, 0.86f, 0.90f);
            }

            // Only incompatible entries get the strip, which shows the entry's incompatibility
            // reason after "MISSING DATA - ".
            if (!entry.isCompatible)
            {
                var warningStrip = new GameObject("IncompatibleBanner", typeof(RectTransform), typeof(Image), typeof(LayoutElement)).GetComponent<RectTransform>();
                warningStrip.SetParent(slot, false);
                warningStrip.GetComponent<Image>().color = new Color(0.26f, 0.16f, 0.08f, 0.72f);
                var warningLayout = warningStrip.GetComponent<LayoutElement>();
                warningLayout.minHeight = 24f;
                warningLayout.preferredHeight = 24f;
                var warningText = CreateLabel(warningStrip, "MISSING DATA - " + entry.incompatibilityReason, 22f, TextAlignmentOptions.Left, 12);
                warningText.color = new Color(1f, 0.87f, 0.55f, 0.98f);
            }

            // The three lists are appended together once per card, so an index refers to the same
            // card's background, outline and title in each list.
            displayedSlotBackgrounds.Add(slotImage);
            displayedSlotOutlines.Add(slotOutline);
            displayedSlotTitles.Add(titleTextLabel);
        }
    }
}

/*
 * Builds the pause page's saved-expedition rows and the note banner for the selected expedition,
 * and wires their click, right-click, note and delete actions. BuildExpeditionSlot makes one row
 * from all save entries sharing a prefix. It uses the newest entry for the location and last-saved
 * date, and reads the note, the active expedition and the deletion through the plugin. Rows with
 * an Apocalypse save get an icon, which AddApocalypseTitleIcon queues in two parallel lists.
 * PositionApocalypseIcons later moves each queued icon to the last rendered title character and
 * empties both lists. Note edits, row selection and deletions all end in RefreshFromSource or in
 * the plugin's note store, and UpdateExpeditionNoteBanner reads that store back for the selected
 * prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;
using Zorro.UI;
using Zorro.UI.Modal;
using Zorro.Core.CLI;

namespace GarreLor
{
    internal sealed partial class SaveManagerPausePage : UIPage
    {
        /// <summary>
        /// Builds one clickable row for an expedition whose saves are all in entries. entries must
        /// be non-empty, because First() below throws on an empty list. All handlers capture
        /// prefix, so they act on this row's expedition.
        /// </summary>
        private void BuildExpeditionSlot(string prefix, List<SaveListEntry> entries)
        {
            RectTransform slot = new GameObject(
                "ExpeditionSlot",
                typeof(RectTransform),
                typeof(Image),
                typeof(Button),
                typeof(Outline),
                typeof(VerticalLayoutGroup),
                typeof(LayoutElement)).GetComponent<RectTransform>();
            slot.SetParent(saveListContent, false);

            Image background = slot.GetComponent<Image>();
            Outline outline = slot.GetComponent<Outline>();
            outline.effectDistance = new Vector2(1f, -1f);
            outline.useGraphicAlpha = true;

            LayoutElement layoutElement = slot.GetComponent<LayoutElement>();
            // Picks the newest save by the date embedded in its file name, falling back to the
            // file time when the name has none. The date shown as "Last saved" and the location
            // shown in the title come from this entry.
            SaveListEntry newest = entries.OrderByDescending(delegate(SaveListEntry e)
            {
                DateTime? embeddedDate = SaveManagerPlugin.ParseEmbeddedSaveDate(e.fileName);
                return embeddedDate.HasValue
                    ? embeddedDate.GetValueOrDefault()
                    : e.fileTime;
            })
                .First();

            DateTime? timestampFromFilename = SaveManagerPlugin.ParseEmbeddedSaveDate(newest.fileName);
            DateTime lastSavedDate = timestampFromFilename.HasValue
                ? timestampFromFilename.GetValueOrDefault()
                : newest.fileTime;
            // Missing metadata yields "-" and an empty biome. A "-" or blank result is collapsed
            // to empty so that the location part and its bullet separator are left out of the
            // title.
            string segment = SaveManagerPlugin.ToDisplaySegmentName(
            newest.metadata == null ? "-" : newest.metadata.currentSegmentName,
            newest.metadata == null ? string.Empty : newest.metadata.biomeId);
            if (string.IsNullOrWhiteSpace(segment) || segment == "-")
                segment = string.Empty;

            var playersLine = SaveManagerPlugin.FormatPlayerNamesLineForExpedition(entries);
            bool hasPlayersLine = !string.IsNullOrEmpty(playersLine);

            // The fixed 84-unit height fits the two text lines: the 26-size title and the 24-size
            // meta line, plus padding.
            layoutElement.minHeight = 84f;
            layoutElement.preferredHeight = 84f;

            var itemLayout = slot.GetComponent<VerticalLayoutGroup>();
            itemLayout.spacing = 2f;
            // The 102-unit left padding keeps both text lines clear of the 52-unit delete button,
            // which sits 6 units in from the top-left corner.
            itemLayout.padding = new RectOffset(102, 12, 9, 8);
            itemLayout.childControlHeight = true;
            itemLayout.childControlWidth = true;
            itemLayout.childForceExpandWidth = true;

            var locationPart = string.IsNullOrWhiteSpace(segment)
                ? ""
                : "   •   " + segment;

            // Wrap the note in <noparse> so user-typed tags render literally.
            var notePart = "";
            // The note is cut to 60 characters in the row: 59 characters plus an ellipsis, as
            // TruncateNote computes.
            var note = plugin != null ? plugin.UiGetExpeditionNote(prefix) : null;
            if (!string.IsNullOrWhiteSpace(note))
                notePart = "   •   <color=#" + GetExpeditionNoteColorHex() + ">\"<noparse>" + TruncateNote(note, 60) + "</noparse>\"</color>";

            var titleText = "Start: <color=#FFD700>" + FormatExpeditionLabel(prefix) + " </color><color=#55E6C1>" + locationPart + "</color>";
            var savedText = string.Format("   •   Last saved<color=#FFD700> {0:MM/dd/yyyy h:mm tt}</color>", lastSavedDate);
            // Reserve a gap after the saved date for the Apocalypse icon.
            bool expeditionHasApocalypse = plugin != null
                && ExpeditionHasApocalypseSave(entries)
                && TfaBridge.GetApocalypseIcon() != null;
            // The <space=44> gap is only inserted when the icon will actually be added, so rows
            // without an icon keep the note right after the date.
            string label = titleText + savedText + (expeditionHasApocalypse ? "<space=44>" : "") + notePart;
            TextMeshProUGUI header = CreateLabel(slot, label, 26f, TextAlignmentOptions.Left, 20);
            header.fontStyle = FontStyles.UpperCase;

            if (expeditionHasApocalypse)
            {
                // Only the title and saved-date text is passed, not the note, so the icon's offset
                // is measured up to the reserved gap.
                AddApocalypseTitleIcon(header, titleText + savedText);
            }

            int runCount = entries.Count;
            // Example: one entry gives "1 save" and three entries give "3 saves".
            string runLabel = runCount + " save" + (runCount == 1 ? "" : "s");
            string meta = runLabel + (hasPlayersLine ? "   •   " + playersLine : "");
            TextMeshProUGUI metaText = CreateLabel(slot, meta, 24f, TextAlignmentOptions.Left, 19);
            metaText.color = templateButtonText != null ? templateButtonText.color : new Color(0.86f, 0.86f, 0.86f, 0.9f);

            // The comparison with the plugin's current expedition prefix ignores case. The
            // matching row gets a translucent green background, and every other row gets a faint
            // white one.
            bool isActiveExpedition = plugin != null
                && !string.IsNullOrEmpty(prefix)
                && string.Equals(prefix, plugin.UiPeekCurrentExpeditionPrefix(), StringComparison.OrdinalIgnoreCase);

            background.color = isActiveExpedition
                ? new Color(0.09f, 0.42f, 0.16f, 0.55f)
                : new Color(1f, 1f, 1f, 0.06f);

            var slotButton = slot.GetComponent<Button>();
            slotButton.onClick.AddListener(delegate
            {
                // Selection is kept as the prefix string rather than a row reference.
                // RefreshFromSource rebuilds the rows, so the next build can highlight the
                // selection and the banner can follow it.
                selectedExpeditionPrefix = prefix;
                RefreshFromSource();
            });

            // Right-click on the slot opens the note editor.
            var slotHandler = slot.gameObject.AddComponent<ExpeditionRowRightClickHandler>();
            slotHandler.OnRightClick = delegate
            {
                OpenExpeditionNoteEditor(prefix);
            };

            CreateExpeditionNoteButton(slot, delegate
            {
                OpenExpeditionNoteEditor(prefix);
            });

            CreateExpeditionDeleteButton(slot, delegate
            {
                // The file count shown in the confirmation is the number of entries this row was
                // built from, captured when the row was built.
                ConfirmDeleteExpedition(prefix, entries.Count);
            });

            // The extra row icon is added only when the plugin reports the Tfa view as on.
            if (plugin != null && plugin.UiTfaView())
            {
                AddTfaRowIcon(slot);
            }
        }

        // Does an expedition contain at least one Apocalypse save?
        private static bool ExpeditionHasApocalypseSave(List<SaveListEntry> entries)
        {
            // A null list counts as having no Apocalypse save, and null entries are skipped rather
            // than throwing.
            if (entries == null) return false;
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i] != null && TfaApocalypse.Has(entries[i].fullPath))
                    return true;
            }
            return false;
        }

        // Attach the Apocalypse icon as a child of the title TMP text, placed
        // just past the width of the text before it.
        private void AddApocalypseTitleIcon(TextMeshProUGUI label, string textBeforeIcon)
        {
            // Does nothing if the sprite can't be had or the label is null. In that case the
            // <space=44> gap the caller reserved stays empty.
            Sprite sprite = TfaBridge.GetApocalypseIcon();
            if (sprite == null || label == null)
                return;

            // The preferred width of the preceding text gives a first x position 8 units past it.
            // PositionApocalypseIcons replaces it later with the measured character position.
            float titleWidth = label.GetPreferredValues(textBeforeIcon).x;

            // Its LayoutElement ignores layout so it does not affect the label.
            GameObject go = new GameObject(
                "ApocalypseTitleIcon",
                typeof(RectTransform),
                typeof(Image),
                typeof(LayoutElement));
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(label.transform, false);
            rt.anchorMin = new Vector2(0f, 0.5f);
            rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            // The icon is a square of 32 on each side.
            rt.sizeDelta = new Vector2(32f, 32f);
            rt.anchoredPosition = new Vector2(titleWidth + 8f, 0f);

            LayoutElement le = go.GetComponent<LayoutElement>();
            le.ignoreLayout = true;

            Image image = go.GetComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            // With raycasts off, clicks on the icon pass through to the row's button and
            // right-click handler.
            image.raycastTarget = false;

            // Visible-character length of the title (markup stripped) so the
            // batched position can recompute offsets after layout settles.
            int charCount = Regex.Replace(textBeforeIcon, "<[^>]+>", string.Empty).Length;
            // The two pending lists are filled in lockstep: the label and icon pair goes into one
            // and its character count into the other. PositionApocalypseIcons reads both at the
            // same index, so they must stay the same length.
            pendingApocalypseIcons.Add(new KeyValuePair<TextMeshProUGUI, RectTransform>(label, rt));
            pendingApocalypseIconCharCounts.Add(charCount);
        }

        /// <summary>
        /// Runs over every icon queued since the last call and moves it just right of the last
        /// visible character of the text it follows. Then it empties both queues, so each icon is
        /// placed once.
        /// </summary>
        private void PositionApocalypseIcons()
        {
            for (int i = 0; i < pendingApocalypseIcons.Count; i++)
            {
                var label = pendingApocalypseIcons[i].Key;
                var rt = pendingApocalypseIcons[i].Value;
                // Skips a pair whose label or icon has since been destroyed; Unity's overloaded
                // null check reports destroyed objects as null.
                if (label == null || rt == null) continue;

                // Forces TextMeshPro to regenerate now, so textInfo holds current character
                // positions for the label's text and size.
                label.ForceMeshUpdate();
                var textInfo = label.textInfo;
                // The stripped length minus one is the index of the last character before the
                // icon. For example, 40 visible characters give index 39. An index outside the
                // rendered characters leaves the icon at its first estimate.
                int characterCount = pendingApocalypseIconCharCounts[i] - 1;
                if (textInfo != null && characterCount >= 0 && characterCount < textInfo.characterCount)
                {
                    var lastChar = textInfo.characterInfo[characterCount];
                    var textRect = label.rectTransform;
                    Vector2 pivot = textRect.pivot;
                    // TextMeshPro character positions are local to the label's rect, whose origin
                    // is its pivot. Anchoring the icon at the same point makes xAdvance usable
                    // directly as an anchored x.
                    rt.anchorMin = pivot;
                    rt.anchorMax = pivot;
                    rt.pivot = new Vector2(0f, 0.5f);
                    rt.anchoredPosition = new Vector2(
                    lastChar.xAdvance + 8f,
                    (lastChar.ascender + lastChar.descender) * 0.5f);
                }
            }

            pendingApocalypseIcons.Clear();
            pendingApocalypseIconCharCounts.Clear();
        }

        private static Sprite LoadEmbeddedSprite(string resourceName)
        {
            // A cached null is returned as well, so a missing or undecodable resource is looked up
            // and warned about only once per name.
            if (embeddedSpriteCache.TryGetValue(resourceName, out var cached))
                return cached;

            Sprite sprite = null;
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                using (var stream = asm.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        // Lists every embedded resource name in the warning, which helps match the
                        // requested name to the assembly's actual manifest names.
                        Debug.LogWarning($"[GarreLor] Embedded resource not found: {resourceName}. Available: {string.Join(", ", asm.GetManifestResourceNames())}");
                    }
                    else
                    {
                        byte[] buffer;
                        using (var ms = new MemoryStream())
                        {
                            stream.CopyTo(ms);
                            buffer = ms.ToArray();
                        }
                        // The 2x2 size is only a placeholder; LoadImage replaces it with the
                        // decoded image's dimensions. If decoding fails, sprite stays null.
                        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        if (tex.LoadImage(buffer))
                        {
                            tex.filterMode = FilterMode.Bilinear;
                            // The sprite covers the whole texture, pivots at its centre and uses
                            // 100 pixels per unit.
                            sprite = Sprite.Create(
                                tex,
                                new Rect(0, 0, tex.width, tex.height),
                                new Vector2(0.5f, 0.5f),
                                100f);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[GarreLor] Failed to load embedded sprite '{resourceName}': {ex.Message}");
            }

            // Stores the result, null included, before returning. Callers treat null as "use the
            // text glyph fallback".
            embeddedSpriteCache[resourceName] = sprite;
            return sprite;
        }

        /// <summary>
        /// Makes the note (crayon) button as an overlay on slotParent: by default at the top-right
        /// corner, inset by inset, or vertically centred on the right edge when centerVertically is
        /// set. It returns the Image so the banner can recolour the crayon later.
        /// </summary>
        private Image CreateExpeditionNoteButton(RectTransform slotParent, Action onClick, float size = 52f, float inset = 6f, bool centerVertically = false)
        {
            GameObject go = new GameObject("NoteEditButton", typeof(RectTransform), typeof(Image), typeof(Button));
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(slotParent, false);
            float anchorY = centerVertically ? 0.5f : 1f;
            rt.anchorMin = new Vector2(1f, anchorY);
            rt.anchorMax = new Vector2(1f, anchorY);
            rt.pivot = new Vector2(1f, anchorY);
            rt.sizeDelta = new Vector2(size, size);
            rt.anchoredPosition = new Vector2(-inset, centerVertically ? 0f : -inset);

            LayoutElement le = go.AddComponent<LayoutElement>();
            // ignoreLayout keeps the parent's layout group from stacking the button as another row
            // or child, so it stays where its anchors put it.
            le.ignoreLayout = true;

            Image img = go.GetComponent<Image>();
            Sprite sprite = LoadEmbeddedSprite("GarreLor.purplecrayon.png");
            if (sprite != null)
            {
                img.sprite = sprite;
                img.type = Image.Type.Simple;
                img.preserveAspect = true;
                img.color = GetExpeditionNoteColor();
            }
            else
            {
                // Without the sprite, the button becomes a faint square with a pencil glyph. The
                // note colour is applied to the glyph, and the Image keeps its own translucent
                // white.
                img.color = new Color(1f, 1f, 1f, 0.08f);
                TextMeshProUGUI fallbackIcon = CreateTextElement(rt, "NoteIcon");
                fallbackIcon.text = "✎";
                fallbackIcon.alignment = TextAlignmentOptions.Center;
                fallbackIcon.fontSize = 16f;
                Color noteColor = GetExpeditionNoteColor();
                fallbackIcon.color = new Color(noteColor.r, noteColor.g, noteColor.b, 0.85f);
            }

            Button button = go.GetComponent<Button>();
            var nav = button.navigation;
            // Navigation is off so keyboard or gamepad focus does not move onto the small overlay
            // buttons.
            nav.mode = Navigation.Mode.None;
            button.navigation = nav;
            button.onClick.AddListener(delegate
            {
                onClick?.Invoke();
            });
            return img;
        }

        /// <summary>
        /// Makes the 52-unit trash button in the row's top-left corner, 6 units in. It falls back
        /// to a reddish cross glyph if the embedded sprite can't be loaded, and like the note
        /// button it is kept out of the layout.
        /// </summary>
        private void CreateExpeditionDeleteButton(RectTransform slotParent, Action onClick)
        {
            GameObject go = new GameObject("ExpeditionDeleteButton", typeof(RectTransform), typeof(Image), typeof(Button));
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(slotParent, false);
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(52f, 52f);
            rt.anchoredPosition = new Vector2(6f, -6f);

            LayoutElement le = go.AddComponent<LayoutElement>();
            le.ignoreLayout = true;

            Image img = go.GetComponent<Image>();
            Sprite sprite = LoadEmbeddedSprite("GarreLor.trashcan.png");
            if (sprite != null)
            {
                img.sprite = sprite;
                img.type = Image.Type.Simple;
                img.preserveAspect = true;
                img.color = Color.white;
            }
            else
            {
                img.color = new Color(1f, 1f, 1f, 0.08f);
                TextMeshProUGUI fallbackIcon = CreateTextElement(rt, "DeleteIcon");
                fallbackIcon.text = "✖";
                fallbackIcon.alignment = TextAlignmentOptions.Center;
                fallbackIcon.fontSize = 16f;
                fallbackIcon.color = new Color(1f, 0.45f, 0.45f, 0.9f);
            }

            Button button = go.GetComponent<Button>();
            var nav = button.navigation;
            nav.mode = Navigation.Mode.None;
            button.navigation = nav;
            button.onClick.AddListener(delegate
            {
                onClick?.Invoke();
            });
        }

        private void ConfirmDeleteExpedition(string prefix, int fileCount)
        {
            // Returns without asking anything when there is no plugin or no prefix.
            if (plugin == null || string.IsNullOrEmpty(prefix))
                return;

            string runLabel = fileCount == 1 ? "file" : "files";
            ShowConfirmation(
            $"Delete this entire expedition ({fileCount} save {runLabel}) permanently?\nThis cannot be undone.",
            delegate
            {
                // The deletion runs only inside the confirmation callback.
                plugin.UiDeleteExpedition(prefix);
                // Clears the selection if it was the deleted expedition, so the banner does not
                // keep showing a note for a prefix that no longer exists.
                if (string.Equals(selectedExpeditionPrefix, prefix, StringComparison.OrdinalIgnoreCase))
                    selectedExpeditionPrefix = null;
                RefreshFromSource();
            }, null, null, null);
        }

        // Open the name-entry panel, pre-filled with the current note,
        // to edit an expedition note. Saves back through SaveManagerPlugin.UiSetExpeditionNote.
        private void OpenExpeditionNoteEditor(string prefix)
        {
            if (plugin == null || string.IsNullOrEmpty(prefix))
                return;

            // A missing note opens the editor with an empty string instead of null.
            string initial = plugin.UiGetExpeditionNote(prefix) ?? string.Empty;
            OpenNameEntryPanel("EXPEDITION NOTE", initial, delegate (string newNote)
            {
            // Cuts the entered text to ExpeditionNoteBannerMaxChars even though the panel gets the
            // same limit, so a longer value never reaches the plugin. A null result is passed on
            // unchanged.
            if (newNote != null && newNote.Length > ExpeditionNoteBannerMaxChars)
                newNote = newNote.Substring(0, ExpeditionNoteBannerMaxChars);
            plugin.UiSetExpeditionNote(prefix, newNote);
            }, ExpeditionNoteBannerMaxChars);
        }

        /// <summary>
        /// Builds the hidden note pill under parent and stores its root, label and crayon image in
        /// fields for UpdateExpeditionNoteBanner. Until that method shows it, the pill stays
        /// inactive.
        /// </summary>
        private void BuildExpeditionNoteBanner(Transform parent)
        {
            RectTransform banner = new GameObject(
                "ExpeditionNoteBanner",
                typeof(RectTransform),
                typeof(Image),
                typeof(HorizontalLayoutGroup),
                typeof(LayoutElement)).GetComponent<RectTransform>();
            banner.SetParent(parent, false);

            Image bg = banner.GetComponent<Image>();
            bg.color = new Color(0f, 0f, 0f, 0.92f);
            bg.sprite = GetRoundedRectSprite(12);
            bg.type = Image.Type.Sliced;
            bg.fillCenter = true;

            LayoutElement layout = banner.GetComponent<LayoutElement>();
            // Fixed preferred width and height with no flexible growth keep the pill at
            // ExpeditionNotePillWidth by ExpeditionNotePillHeight. FitNoteToPill relies on that
            // width.
            layout.flexibleWidth = 0f;
            layout.minWidth = 200f;
            layout.preferredWidth = ExpeditionNotePillWidth;
            layout.minHeight = ExpeditionNotePillHeight;
            layout.preferredHeight = ExpeditionNotePillHeight;
            layout.flexibleHeight = 0f;

            var pillLayout = banner.GetComponent<HorizontalLayoutGroup>();
            // Padding reserves space for the crayon button overlaid at the right edge.
            pillLayout.padding = new RectOffset(14, 72, 0, 0);
            pillLayout.childAlignment = TextAnchor.MiddleRight;
            pillLayout.childControlWidth = true;
            pillLayout.childControlHeight = true;
            pillLayout.childForceExpandWidth = false;
            pillLayout.childForceExpandHeight = true;

            expeditionNoteBannerLabel = CreateLabel(banner, string.Empty, 56f, TextAlignmentOptions.Right, ExpeditionNotePillFontSize);
            LayoutElement labelLayout = expeditionNoteBannerLabel.GetComponent<LayoutElement>();
            labelLayout.flexibleWidth = 1f;
            labelLayout.minHeight = 0f;
            labelLayout.preferredHeight = ExpeditionNotePillHeight;
            expeditionNoteBannerLabel.overflowMode = TextOverflowModes.Overflow;
            // The label must receive raycasts so that right-clicks on the text reach the banner's
            // right-click handler.
            expeditionNoteBannerLabel.raycastTarget = true;

            // Right-click banner text to edit, same as expedition rows.
            var bannerHandler = banner.gameObject.AddComponent<ExpeditionRowRightClickHandler>();
            bannerHandler.OnRightClick = delegate
            {
                // The selected prefix is read at click time, not at build time, so one banner
                // serves whichever expedition is selected when it is clicked.
                if (selectedExpeditionPrefix != null)
                    OpenExpeditionNoteEditor(selectedExpeditionPrefix);
            };
            expeditionNoteBannerCrayon = CreateExpeditionNoteButton(banner, delegate
            {
                if (selectedExpeditionPrefix != null)
                    OpenExpeditionNoteEditor(selectedExpeditionPrefix);
            }, 58f, 4f, true);

            AddRoundedRim(banner, 12, 2, LevelPickerBorderColor, true, false);

            expeditionNoteBanner = banner;
            banner.gameObject.SetActive(false);
        }

        /// <summary>
        /// Shows or hides the banner depending on whether an expedition is selected, resizes the
        /// status row to match, and fills the label with the note or a placeholder.
        /// </summary>
        private void UpdateExpeditionNoteBanner()
        {
            if (expeditionNoteBanner == null) return;

            bool visible = selectedExpeditionPrefix != null && plugin != null;
            expeditionNoteBanner.gameObject.SetActive(visible);

            if (statusRowElement != null)
            {
                // The status row grows to the pill's height while the banner is shown and returns
                // to 58 units when it is hidden.
                float h = visible ? ExpeditionNotePillHeight : 58f;
                statusRowElement.minHeight = h;
                statusRowElement.preferredHeight = h;
            }

            Color noteColor = GetExpeditionNoteColor();

            // The crayon is recoloured only when it uses the sprite. The fallback's square stays
            // translucent white because its colour was put on the glyph.
            if (expeditionNoteBannerCrayon != null && expeditionNoteBannerCrayon.sprite != null)
                expeditionNoteBannerCrayon.color = noteColor;

            if (!visible || expeditionNoteBannerLabel == null) return;

            string note = plugin.UiGetExpeditionNote(selectedExpeditionPrefix);
            if (string.IsNullOrWhiteSpace(note))
            {
                // An empty note shows a dimmed italic prompt in the note colour at 0.55 alpha
                // instead of an empty pill.
                expeditionNoteBannerLabel.text = "Add an expedition note…";
                expeditionNoteBannerLabel.fontStyle = FontStyles.Italic;
                expeditionNoteBannerLabel.color = new Color(noteColor.r, noteColor.g, noteColor.b, 0.55f);
            }
            else
            {
                // The fitted note is wrapped in noparse, so tags the user typed show as literal
                // text.
                expeditionNoteBannerLabel.text = "<noparse>" + FitNoteToPill(note) + "</noparse>";
                expeditionNoteBannerLabel.fontStyle = FontStyles.Normal;
                expeditionNoteBannerLabel.color = noteColor;
            }
        }

        /// <summary>
        /// Returns the note in quotes, shortened with an ellipsis until its measured width fits the
        /// pill's text area. Line breaks are turned into spaces first so the note stays on one
        /// line.
        /// </summary>
        private string FitNoteToPill(string note)
        {
            string raw = note.Replace("\r", " ").Replace("\n", " ").Trim();

            // The usable width is the pill width minus the banner's 14-unit left padding and
            // 72-unit right padding; the right padding is where the crayon button sits.
            const float maxWidth = ExpeditionNotePillWidth - 14 - 72;
            TextMeshProUGUI label = expeditionNoteBannerLabel;
            string wrapped = "\"" + raw + "\"";

            if (label.GetPreferredValues(wrapped).x <= maxWidth) return wrapped;

            // Long notes start shrinking from at most twice ExpeditionNoteBannerMaxChars
            // characters, so the loop does not measure every length of a very long string.
            int ceiling = Mathf.Min(raw.Length, ExpeditionNoteBannerMaxChars * 2);

            // Tries lengths from the ceiling down to 2 and stops at the first that fits. If none
            // fits, the 2-character version is returned. A one-character note that is too wide
            // skips the loop and is returned whole.
            for (int n = ceiling; n > 1; n--)
            {
                wrapped = "\"" + raw.Substring(0, n).TrimEnd() + "…\"";
                if (label.GetPreferredValues(wrapped).x <= maxWidth) break;
            }

            return wrapped;
        }

        private static string TruncateNote(string note, int maxLength)
        {
            // Null and empty input are returned as they are.
            if (string.IsNullOrEmpty(note))
                return note;

            note = note.Trim();
            // The result is never longer than maxLength. For example, with 60, a 75-character note
            // becomes its first 59 characters plus "…", which is 60 in all.
            return note.Length <= maxLength
                ? note
                : note.Substring(0, maxLength - 1) + "…";
        }

        /// <summary>
        /// Turns a prefix that starts with an eight-digit yyyyMMdd date, followed by time digits
        /// and AM or PM, into "MM/dd/yyyy   h:mmam". For example, the date followed by 1145PM gives
        /// the formatted date, three spaces, then 11:45pm.
        /// </summary>
        private static string FormatExpeditionLabel(string prefix)
        {
            try
            {
                // Prefixes shorter than eight characters are shown as they are, and null becomes
                // "Unknown".
                if (string.IsNullOrEmpty(prefix) || prefix.Length < 8)
                    return prefix ?? "Unknown";

                string datePart = prefix.Substring(0, 8);

                string rest = prefix.Substring(8);
                // Looks for AM first and PM only if there is no AM. Anything after the marker is
                // ignored in the label.
                int idx = rest.IndexOf("AM", StringComparison.OrdinalIgnoreCase);
                if (idx < 0)
                    idx = rest.IndexOf("PM", StringComparison.OrdinalIgnoreCase);

                // At least three digits must come before AM or PM: the last two are the minutes
                // and the rest are the hour. A missing marker gives -1 and also falls back to the
                // raw prefix.
                if (idx < 3)
                    return prefix;

                string timeDigits = rest.Substring(0, idx);
                string ampm = rest.Substring(idx, 2).ToLowerInvariant();

                // Leading zeros on the hour are kept, so 0930AM shows as 09:30am.
                string minutes = timeDigits.Substring(timeDigits.Length - 2);
                string hours = timeDigits.Substring(0, timeDigits.Length - 2);

                if (!DateTime.TryParseExact(datePart, "yyyyMMdd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d))
                    return prefix;

                string prettyDate = d.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                return $"{prettyDate}   {hours}:{minutes}{ampm}";
            }
            catch
            {
                // Any unexpected exception, from Substring for example, falls back to the raw
                // prefix rather than failing the row build.
                return prefix ?? "Unknown";
            }
        }
    }
}

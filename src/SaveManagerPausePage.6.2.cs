/*
 * Builds and updates widgets for the pause page's compact settings popup. It makes input and
 * toggle rows, dividers, stat labels, rounded buttons and a crayon colour preview. Rounded button
 * and rim shapes come from 64×64 textures drawn in code and cached in static dictionaries keyed by
 * radius (and thickness), so each shape is built once. The refresh methods copy values into
 * widgets made earlier: pending toggle and colour choices, and the plugin's counters. Note colours
 * resolve through one path: a preset name maps to a hex string, anything else is parsed as hex,
 * and a default is used as the fallback.
 */
using System;
using System.Globalization;
using System.IO;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using Zorro.UI;
using ExitGames.Client.Photon;

namespace GarreLor
{
	internal sealed partial class SaveManagerPausePage : UIPage
	{
		/// <summary>
		/// Adds the input before the label, so the layout group, which places children in sibling
		/// order, puts the fixed 90×32 pill to the left of the label. The caller gets the input
		/// back and sets its content type and placeholder, as ConfigureNumberInput does.
		/// </summary>
		private TMP_InputField CreateMultiEntryInputRow(Transform parent, string labelText, Color labelColor, float rowHeight)
		{
			RectTransform row = CreateRow(parent, rowHeight);
			HorizontalLayoutGroup rowLayout = row.GetComponent<HorizontalLayoutGroup>();
			// Alignment and spacing change only when CreateRow's row carries a horizontal layout
			// group; otherwise its defaults stay.
			if (rowLayout != null)
			{
				rowLayout.childAlignment = TextAnchor.MiddleLeft;
				rowLayout.spacing = 14f;
			}

			// The input is a flexible element in CreateInput; pin its width (and height) so it
			// stays the same compact size as the other card pills.
			TMP_InputField input = CreateInput(row);
			LayoutElement inputLayout = input.GetComponent<LayoutElement>();
			if (inputLayout != null)
			{
				inputLayout.minWidth = 90f;
				inputLayout.preferredWidth = 90f;
				inputLayout.flexibleWidth = 0f;
				inputLayout.minHeight = 32f;
				inputLayout.preferredHeight = 32f;
			}

			TMP_Text inputText = input.textComponent;
			if (inputText != null)
			{
				inputText.alignment = TextAlignmentOptions.Center;
				inputText.enableAutoSizing = false;
				inputText.fontSize = 18f;
				// The text's parent is the input's text viewport; insetting it 8px on each side
				// and 2px top and bottom keeps centred text clear of the pill's edge.
				RectTransform inputViewport = inputText.transform.parent as RectTransform;
				if (inputViewport != null)
				{
					inputViewport.offsetMin = new Vector2(8f, 2f);
					inputViewport.offsetMax = new Vector2(-8f, -2f);
				}
			}

			TMP_Text placeholder = input.placeholder as TMP_Text;
			if (placeholder != null)
			{
				placeholder.alignment = TextAlignmentOptions.Center;
				// The placeholder auto-sizes between 10 and 20, so a long hint shrinks to fit, and
				// Overflow mode draws any excess instead of cutting it off.
				placeholder.enableAutoSizing = true;
				placeholder.fontSizeMin = 10f;
				placeholder.fontSizeMax = 20f;
				placeholder.overflowMode = TextOverflowModes.Overflow;
			}

			// Created after the input so it sits to the right; auto-sizing between 14 and 22 lets
			// long labels shrink before overflowing.
			TextMeshProUGUI label = CreateLabel(row, labelText, rowHeight, TextAlignmentOptions.MidlineLeft, 22);
			TMP_Text labelTMP = label;
			labelTMP.color = labelColor;
			labelTMP.enableAutoSizing = true;
			labelTMP.fontSizeMin = 14f;
			labelTMP.fontSizeMax = 22f;
			labelTMP.overflowMode = TextOverflowModes.Overflow;
			label.raycastTarget = false;
			return input;
		}

		// Rounded ring stretched over the target's full rect. It can be kept out of
		// auto-layout and placed behind the target's other children.
		private static void AddRoundedRim(RectTransform target, int radius, int thickness, Color color, bool ignoreLayout, bool drawBehindChildren)
		{
			// The LayoutElement exists so ignoreLayout can take the rim out of the parent's layout
			// group; otherwise the group would size and place it like any other child.
			GameObject rim = new GameObject("Rim", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
			RectTransform rimRect = rim.GetComponent<RectTransform>();
			rimRect.SetParent(target, false);

			LayoutElement rimLayout = rim.GetComponent<LayoutElement>();
			rimLayout.ignoreLayout = ignoreLayout;

			// Stretch anchors with zero offsets make the rim cover the target exactly and follow
			// it when it resizes.
			rimRect.anchorMin = Vector2.zero;
			rimRect.anchorMax = Vector2.one;
			rimRect.offsetMin = Vector2.zero;
			rimRect.offsetMax = Vector2.zero;

			Image image = rim.GetComponent<Image>();
			image.sprite = GetRoundedBorderSprite(radius, thickness);
			image.type = Image.Type.Sliced;
			image.fillCenter = true;
			image.color = color;
			image.raycastTarget = false;

			if (drawBehindChildren)
			{
				// The first sibling renders first, so the target's other children draw over the
				// ring.
				rim.transform.SetAsFirstSibling();
			}
		}

		// Rounded ring border sprite (transparent inside the ring). Cached per radius and thickness.
		private static Sprite GetRoundedBorderSprite(int radius, int thickness)
		{
			// The radius is clamped to 3..30 and the thickness to 1..r-1, so the inner radius r-t
			// is always at least 1. Because t stays below 100, r*100+t gives a unique key; for
			// example r=8, t=2 gives 802.
			int r = Mathf.Clamp(radius, 3, 30);
			int t = Mathf.Clamp(thickness, 1, r - 1);
			int key = r * 100 + t;
			// The `cached != null` test also rejects a sprite Unity has destroyed, so it is
			// rebuilt rather than returned.
			if (roundedBorderSprites.TryGetValue(key, out var cached) && cached != null) return cached;

			const int size = 64;
			Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
			tex.wrapMode = TextureWrapMode.Clamp;
			tex.filterMode = FilterMode.Bilinear;

			Color32[] pixels = new Color32[size * size];
			float innerR = r - t;
			for (int y = 0; y < size; y++)
			{
				for (int x = 0; x < size; x++)
				{
					float px = x + 0.5f;
					float py = y + 0.5f;
					// Clamping the pixel centre into the square [r, size-r] gives the nearest
					// point on the shape's core, so dist is the distance outside that core. Pixels
					// in the middle cross get 0, and corner pixels get their distance from the
					// corner arc's centre.
					float cx = Mathf.Clamp(px, r, size - r);
					float cy = Mathf.Clamp(py, r, size - r);
					float dist = Mathf.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy));
					// Each term gives about one pixel of anti-aliased edge. Worked for r=8, t=2:
					// dist 0 gives outer 1 and inner 1, so alpha is 0 (hollow); dist 7 gives outer
					// 1 and inner 0, so it is opaque; dist 8 gives outer 0.5, so alpha is 0.5.
					float outer = Mathf.Clamp01((r - dist) + 0.5f);
					float inner = Mathf.Clamp01((innerR - dist) + 0.5f);
					float a = outer * (1f - inner);
					pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
				}
			}
			tex.SetPixels32(pixels);
			tex.Apply();

			// Borders of r+1 on each side keep the curve and its anti-aliased pixel out of the
			// stretched part of the 9-slice, so corners stay round at any size. At r=30 only a 2px
			// strip in the middle stretches.
			float bEdge = r + 1f;
			Sprite s = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(bEdge, bEdge, bEdge, bEdge));
			s.name = "GarreLorRoundedBorder" + key;
			roundedBorderSprites[key] = s;
			return s;
		}

		// Sprite.Create 9-slice sprite with transparent corners and opaque center,
		// so the panel / button border is rounded. Cached per radius.
		private static Sprite GetRoundedRectSprite(int radius = RoundedRectRadius)
		{
			// The minimum radius here is 2, not 3 as in the border sprite, because no inner radius
			// has to stay positive.
			int r = Mathf.Clamp(radius, 2, 30);
			if (roundedRectSprites.TryGetValue(r, out var cached) && cached != null) return cached;

			const int size = 64;
			Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
			tex.wrapMode = TextureWrapMode.Clamp;
			tex.filterMode = FilterMode.Bilinear; // smooth the un-scaled 9-slice edges

			Color32[] pixels = new Color32[size * size];
			for (int y = 0; y < size; y++)
			{
				for (int x = 0; x < size; x++)
				{
					float px = x + 0.5f;
					float py = y + 0.5f;
					float cx = Mathf.Clamp(px, r, size - r);
					float cy = Mathf.Clamp(py, r, size - r);
					float dist = Mathf.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy));
					// Single coverage with no inner cut gives an opaque centre, and the pixels are
					// white so Image.color alone sets the final tint.
					float a = Mathf.Clamp01((r - dist) + 0.5f);
					pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
				}
			}
			tex.SetPixels32(pixels);
			tex.Apply();

			// Same 9-slice border rule as the ring sprite: r+1 keeps the rounded corners from
			// stretching.
			float edge = r + 1f;
			Sprite s = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(edge, edge, edge, edge));
			s.name = "GarreLorRoundedRect" + r;
			roundedRectSprites[r] = s;
			return s;
		}

		// Rounded-rect button on its own Image, kept out of keyboard navigation.
		// Used for the popup action buttons.
		private Button CreatePlainRoundedButton(Transform parent, string label, Action action, float width, float height, ButtonVisualStyle style, int cornerRadius = RoundedRectRadius, float maxFontSize = 18f, float textPadding = 0f, bool fixedFontSize = false)
		{
			// Every option is applied to the new GameObject: corner sprite, fixed size, style,
			// label, font limits and click handler.
			GameObject buttonObject = new GameObject("RoundedButton", typeof(RectTransform), typeof(Image), typeof(Button));
			RectTransform rect = buttonObject.GetComponent<RectTransform>();
			rect.SetParent(parent, false);

			Image image = buttonObject.GetComponent<Image>();
			image.sprite = GetRoundedRectSprite(cornerRadius);
			image.type = Image.Type.Sliced;
			image.fillCenter = true;
			image.color = Color.white;

			Button button = buttonObject.GetComponent<Button>();
			button.targetGraphic = image;
			Navigation nav = button.navigation;
			nav.mode = Navigation.Mode.None; // not part of keyboard / focus navigation
			button.navigation = nav;

			LayoutElement layout = buttonObject.AddComponent<LayoutElement>();
			// Min and preferred are set equal and flexible is 0, so a layout group can neither
			// stretch nor shrink the button.
			layout.minWidth = width;
			layout.preferredWidth = width;
			layout.flexibleWidth = 0f;
			layout.minHeight = height;
			layout.preferredHeight = height;

			ApplyButtonVisualStyle(button, style);
			SetButtonText(buttonObject, label);
			ApplyButtonLabelStyle(buttonObject, style);

			// Fit the full label inside the button: shrink (down to the min) so it never
			// spills over the border, regardless of how long the name is (Turkish, etc.).
			TMP_Text[] texts = buttonObject.GetComponentsInChildren<TMP_Text>(true);
			foreach (TMP_Text text in texts)
			{
				text.raycastTarget = false;
				text.fontSizeMax = maxFontSize;
				// The minimum is capped at the maximum so the auto-size range is never inverted;
				// with maxFontSize 9 both limits are 9.
				text.fontSizeMin = Mathf.Min(11f, maxFontSize);
				if (fixedFontSize)
				{
					// Keep the exact requested size (no auto-fit).
					text.enableAutoSizing = false;
					text.fontSize = maxFontSize;
				}
				if (textPadding > 0f)
				{
					// Inset the label horizontally so a long name doesn't touch the rounded ends.
					text.margin = new Vector4(textPadding, 0f, textPadding, 0f);
				}
			}

			// Only the listener added below stays, so a null action leaves a button that does
			// nothing on click.
			button.onClick.RemoveAllListeners();
			if (action != null)
			{
				// RectTransform used by the click pop animation.
				RectTransform buttonRect = buttonObject.transform as RectTransform;
				button.onClick.AddListener(() =>
				{
					// The selection is cleared before the feedback animation and the action run,
					// so the button does not stay highlighted as selected.
					if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null); // drop focus, no white outline
					PlayButtonFeedback(buttonRect);
					action();
				});
			}

			AttachButtonTextColorState(buttonObject, button);
			return button;
		}

		/// <summary>
		/// The pill is created before the label so it sits on the left. It starts as a red OFF
		/// pill; RefreshMultiEntryToggles later sets the real state from the pending values.
		/// </summary>
		private Button CreateMultiEntryToggleRow(Transform parent, string labelText, Color labelColor, Action onClick)
		{
			RectTransform row = CreateRow(parent, 40f);
			HorizontalLayoutGroup rowLayout = row.GetComponent<HorizontalLayoutGroup>();
			if (rowLayout != null)
			{
				rowLayout.childAlignment = TextAnchor.MiddleLeft;
				rowLayout.spacing = 14f;
			}

			// Rounded-rect OFF toggle pill on its own Image.
			Button button = CreatePlainRoundedButton(row, "OFF", onClick, 90f, ToggleButtonHeight, ButtonVisualStyle.Reds);

			// Pin the row to the SAME height as the toggle pill (32px).
			float pinnedHeight = ToggleButtonHeight;
			LayoutElement rowLayoutEl = row.GetComponent<LayoutElement>();
			if (rowLayoutEl != null)
			{
				rowLayoutEl.minHeight = pinnedHeight;
				rowLayoutEl.preferredHeight = pinnedHeight;
			}

			// The label gets the same pinned height as the pill, so the row does not grow past the
			// pill's height.
			TextMeshProUGUI label = CreateLabel(row, labelText, pinnedHeight, TextAlignmentOptions.MidlineLeft, 22);
			TMP_Text labelTMP = label;
			labelTMP.color = labelColor;
			labelTMP.enableAutoSizing = true;
			labelTMP.fontSizeMin = 14f;
			labelTMP.fontSizeMax = 22f;
			labelTMP.overflowMode = TextOverflowModes.Overflow;
			label.raycastTarget = false;

			return button;
		}
		// Small, quiet divider GameObject for the compact multi-entry popup.
		private void CreateSettingsDivider(Transform parent, string objectName)
		{
			// The vertical group adds 6px above and 4px below, and force-expand width stretches
			// the 2px line across the popup. Each divider therefore takes about 12px.
			GameObject row = new GameObject(objectName, typeof(RectTransform), typeof(VerticalLayoutGroup));
			row.transform.SetParent(parent, false);
			VerticalLayoutGroup rowLayout = row.GetComponent<VerticalLayoutGroup>();
			rowLayout.padding = new RectOffset(0, 0, 6, 4);
			rowLayout.childControlWidth = true;
			rowLayout.childControlHeight = true;
			rowLayout.childForceExpandWidth = true;
			rowLayout.childForceExpandHeight = false;

			GameObject line = new GameObject(objectName + "Line", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
			line.transform.SetParent(row.transform, false);
			Image image = line.GetComponent<Image>();
			image.color = new Color(0.72f, 0.59f, 0.33f, 0.85f);
			image.raycastTarget = false;
			LayoutElement element = line.GetComponent<LayoutElement>();
			element.minHeight = 2f;
			element.preferredHeight = 2f;
			element.flexibleWidth = 1f;
		}

		/// <summary>
		/// Starts empty, with a 22 max font in a 28px row, left-aligned instead of
		/// CreateMultiEntryLabel's centred default; RefreshStatLabels fills in the text.
		/// </summary>
		private TextMeshProUGUI CreateStatLabel(Transform parent, Color color)
		{
			TextMeshProUGUI label = CreateMultiEntryLabel(parent, "", color, 22f, 28f);
			label.alignment = TextAlignmentOptions.MidlineLeft;
			return label;
		}

		private void RefreshStatLabels()
		{
			// Without a plugin the labels keep their current text. Each label is also checked on
			// its own, so any subset of them may exist.
			if (plugin == null) return;

			// The invariant culture keeps the number formatting the same whatever the player's
			// locale.
			CultureInfo culture = CultureInfo.InvariantCulture;
			if (statOpenedLabel != null) statOpenedLabel.text = "ESM Opened: " + plugin.UiGetStatOpened().ToString(culture);
			if (statAutosavedLabel != null) statAutosavedLabel.text = "Autosaved: " + plugin.UiGetStatAutosaved().ToString(culture);
			if (statManualSavedLabel != null) statManualSavedLabel.text = "Manual Saved: " + plugin.UiGetStatManualSaved().ToString(culture);
			if (statSavedLabel != null) statSavedLabel.text = "Total Saved: " + plugin.UiGetStatSaved().ToString(culture);
			if (statLoadedLabel != null) statLoadedLabel.text = "Loaded Expeditions: " + plugin.UiGetStatLoaded().ToString(culture);
			if (statTimeoutLabel != null) statTimeoutLabel.text = "Timeout: " + plugin.UiGetStatTimeout().ToString(culture);
			if (statAirportLabel != null) statAirportLabel.text = "Return to Airport: " + plugin.UiGetStatAirport().ToString(culture);
			if (statApocalypseOpenedLabel != null) statApocalypseOpenedLabel.text = "Apocalypse Opened: " + plugin.UiGetStatApocalypseOpened().ToString(culture);
			if (statApocalypseSavedLabel != null) statApocalypseSavedLabel.text = "Apocalypse Saved: " + plugin.UiGetStatApocalypseSaved().ToString(culture);
			if (statTfaOpenedLabel != null) statTfaOpenedLabel.text = "TFA Opened: " + plugin.UiGetStatTfaOpened().ToString(culture);
			if (statTfaSavedLabel != null) statTfaSavedLabel.text = "TFA Saved: " + plugin.UiGetStatTfaSaved().ToString(culture);
		}

		private TextMeshProUGUI CreateMultiEntryLabel(Transform parent, string text, Color color, float maxFontSize = 24f, float rowHeight = 34f)
		{
			// The cast drops any fraction, so CreateLabel gets 22 for 22.5, while fontSizeMax
			// below keeps the exact float.
			TextMeshProUGUI label = CreateLabel(parent, text, rowHeight, TextAlignmentOptions.Center, (int)maxFontSize);
			TMP_Text labelTMP = label;
			labelTMP.color = color;
			labelTMP.text = text;
			labelTMP.enableAutoSizing = true;
			labelTMP.fontSizeMin = 14f;
			labelTMP.fontSizeMax = maxFontSize;
			labelTMP.overflowMode = TextOverflowModes.Overflow;
			label.raycastTarget = false;

			// Min and preferred height are pinned to rowHeight, and flexibleWidth 1 lets the label
			// take the width its row leaves over.
			LayoutElement labelLayout = label.GetComponent<LayoutElement>();
			if (labelLayout != null)
			{
				labelLayout.minHeight = rowHeight;
				labelLayout.preferredHeight = rowHeight;
				labelLayout.flexibleWidth = 1f;
			}
			return label;
		}

		private void ConfigureNumberInput(TMP_InputField input, string placeholderText)
		{
			if (input == null) return;

			// IntegerNumber limits typing to digits with an optional leading minus, and the
			// 4-character limit caps entries at 9999 or -999. A null input is ignored.
			input.contentType = TMP_InputField.ContentType.IntegerNumber;
			input.characterLimit = 4;
			TMP_Text placeholder = input.placeholder as TMP_Text;
			if (placeholder != null)
			{
				placeholder.text = placeholderText;
			}
		}

		/// <summary>
		/// Reads the pending (unsaved) choices rather than the plugin, so the pills show the user's
		/// current edits. Each dependent label update follows its toggle so both show the same
		/// value.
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
			SetMultiEntryToggle(multiEntryFanfareButton, pendingFanfareEnabled);
			SetMultiEntryToggle(multiEntryTimeoutTextButton, pendingTimeoutText);
			SetMultiEntryToggle(multiEntryTimeoutTimerButton, pendingTimeoutTimer);
			SetMultiEntryToggle(multiEntryNonSavedButton, pendingNonSavedTransport);
			UpdateNonSavedLabel();
			// The ask-replacement pill shows ON when no confirmation is asked.
			SetMultiEntryToggle(multiEntryAskReplacementButton, !pendingAskReplacement);
			UpdateAskReplacementLabel();
			RefreshContinueKeyButton();
			SetFlareSoundToggle(multiEntryFlareSoundButton, pendingFlareSoundEnabled);
			RefreshFlareColorButton();
			RefreshNoteColorButton();
		}

		/// <summary>
		/// Trims the input and compares it without case, returning the canonical spelling from
		/// FlareColorNames (for example " red " gives "Red" if listed). Null, blank or unknown
		/// input gives null.
		/// </summary>
		private static string FindFlareColorName(string stored)
		{
			string trimmed = (stored ?? string.Empty).Trim();
			foreach (string name in FlareColorNames)
			{
				if (string.Equals(name, trimmed, StringComparison.OrdinalIgnoreCase))
				{
					return name;
				}
			}
			return null;
		}

		/// <summary>
		/// The switch is case-sensitive, so callers pass the canonical name that FindNoteColorName
		/// returns. Any other name gives null.
		/// </summary>
		private static string NoteColorHex(string presetName)
		{
			switch (presetName)
			{
				case "Red": return "#FF6B6B";
				case "Orange": return "#FFA64D";
				case "Yellow": return "#FFE066";
				case "Lime": return "#B5FF4D";
				case "Green": return "#6BFF8A";
				case "Cyan": return "#6BF0FF";
				case "Blue": return "#6BA8FF";
				case "Purple": return "#C08CFF";
				case "Pink": return "#FF9ED8";
				case "White": return "#FFFFFF";
				default: return null;
			}
		}

		private static string FindNoteColorName(string stored)
		{
			string trimmed = (stored ?? string.Empty).Trim();
			foreach (string name in NoteColorNames)
			{
				if (string.Equals(name, trimmed, StringComparison.OrdinalIgnoreCase))
				{
					return name;
				}
			}
			return null;
		}

		private Color GetExpeditionNoteColor()
		{
			// With no plugin the fallback name goes through the same ParseNoteColor path as a
			// stored value.
			string stored = plugin != null ? plugin.UiGetExpeditionNoteColor() : "Pink";
			return ParseNoteColor(stored);
		}

		private string GetExpeditionNoteColorHex()
		{
			// Returns six uppercase hex digits with no '#' and no alpha.
			return ColorUtility.ToHtmlStringRGB(GetExpeditionNoteColor());
		}

		private void RefreshNoteColorButton()
		{
			if (multiEntryNoteColorButton == null) return;

			// A value that matches no preset is labelled "Custom" and passed to FlareColorStyle as
			// null.
			string presetName = FindNoteColorName(pendingNoteColor);
			SetButtonText(multiEntryNoteColorButton.gameObject, presetName ?? "Custom");
			ApplyButtonVisualStyle(multiEntryNoteColorButton, FlareColorStyle(presetName));

			if (multiEntryNoteColorPreview != null)
			{
				Color noteColor = ParseNoteColor(pendingNoteColor);
				// The Image is tinted only when it has a sprite. In the fallback it stays clear,
				// and the glyph carries the colour instead.
				if (multiEntryNoteColorPreview.sprite != null)
				{
					multiEntryNoteColorPreview.color = noteColor;
				}
				if (multiEntryNoteColorPreviewGlyph != null)
				{
					multiEntryNoteColorPreviewGlyph.color = noteColor;
				}
			}
		}

		// Square crayon preview tinted with the note color; falls back to a pencil glyph
		// when the embedded crayon image can't be loaded.
		private Image CreateCrayonPreview(Transform row)
		{
			// Square, with the toggle's height on both sides, so it lines up with the pills in the
			// same row.
			GameObject preview = new GameObject("CrayonPreview", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
			RectTransform previewRect = preview.GetComponent<RectTransform>();
			previewRect.SetParent(row, false);

			LayoutElement layout = preview.GetComponent<LayoutElement>();
			layout.minWidth = ToggleButtonHeight;
			layout.preferredWidth = ToggleButtonHeight;
			layout.minHeight = ToggleButtonHeight;
			layout.preferredHeight = ToggleButtonHeight;
			layout.flexibleWidth = 0f;

			Image image = preview.GetComponent<Image>();
			image.raycastTarget = false;

			// The glyph field is assigned only when this load fails, so elsewhere it is null
			// whenever the crayon sprite exists.
			Sprite crayon = LoadEmbeddedSprite("GarreLor.purplecrayon.png");
			if (crayon != null)
			{
				image.sprite = crayon;
				image.type = Image.Type.Simple;
				image.preserveAspect = true;
				image.color = ExpeditionNoteDefaultColor;
			}
			else
			{
				image.color = Color.clear;
				multiEntryNoteColorPreviewGlyph = CreateTextElement(previewRect, "CrayonGlyph");
				multiEntryNoteColorPreviewGlyph.text = "✎";
				multiEntryNoteColorPreviewGlyph.alignment = TextAlignmentOptions.Center;
				multiEntryNoteColorPreviewGlyph.fontSize = 26f;
				multiEntryNoteColorPreviewGlyph.color = ExpeditionNoteDefaultColor;
				multiEntryNoteColorPreviewGlyph.raycastTarget = false;
			}
			return image;
		}

		// A preset name maps to its hex; anything else is read as a hex color (with or without '#').
		private Color ParseNoteColor(string stored)
		{
			// The trimmed raw value is tried as given, then with '#' added, so "00FF00" fails the
			// first parse and passes as "#00FF00". Alpha is forced to 1, so an eight-digit hex
			// still gives an opaque colour. An empty or unparseable value returns
			// ExpeditionNoteDefaultColor.
			string presetName = FindNoteColorName(stored);
			string hex = presetName != null ? NoteColorHex(presetName) : (stored ?? string.Empty).Trim();
			if (!string.IsNullOrEmpty(hex) && (ColorUtility.TryParseHtmlString(hex, out Color parsed) || ColorUtility.TryParseHtmlString("#" + hex, out parsed)))
			{
				return new Color(parsed.r, parsed.g, parsed.b, 1f);
			}
			return ExpeditionNoteDefaultColor;
		}
	}
}

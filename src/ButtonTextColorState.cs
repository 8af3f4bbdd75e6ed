/*
 * Keeps the colour of every TextMeshPro and legacy UI Text under a button in step with the
 * button's interactable flag. Bind or Awake picks the button, and RefreshCache collects the texts,
 * including those on inactive children. LateUpdate checks every frame but writes colours only when
 * the flag changes, while OnEnable and Bind always write.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Keeps the text of a button white while it is interactable and black while it is not.
/// </summary>
internal sealed class ButtonTextColorState : MonoBehaviour
{
    private static readonly Color EnabledColor = Color.white;
    private static readonly Color DisabledColor = Color.black;

    private Button button;
    private bool hasLastState;
    private bool lastInteractable;
    /// <summary>
    /// Start as empty arrays, so an Apply before the cache is filled loops over nothing.
    /// </summary>
    private TMP_Text[] tmpTexts = Array.Empty<TMP_Text>();
    private Text[] uiTexts = Array.Empty<Text>();

    internal void Bind(Button targetButton)
    {
        button = targetButton;
        RefreshCache();
        Apply(true);
    }

    private void Awake()
    {
        // Awake fills the button only when Bind has not already set one.
        if (button == null)
            button = GetComponent<Button>();
        RefreshCache();
    }

    private void OnEnable()
    {
        Apply(true);
    }

    private void LateUpdate()
    {
        Apply(false);
    }

    private void RefreshCache()
    {
        // Texts added under the button later are not recoloured until RefreshCache runs again,
        // which happens only in Awake and Bind.
        tmpTexts = GetComponentsInChildren<TMP_Text>(true);
        uiTexts = GetComponentsInChildren<Text>(true);
    }

    private void Apply(bool force)
    {
        if (button == null) return;

        bool interactable = button.interactable;
        // Unless forced, nothing is written while the flag is unchanged from the last applied
        // value.
        if (!force && hasLastState && interactable == lastInteractable) return;

        hasLastState = true;
        lastInteractable = interactable;
        Color color = interactable ? EnabledColor : DisabledColor;

        if (tmpTexts != null)
        {
            foreach (TMP_Text label in tmpTexts)
            {
                if (label != null)
                    label.color = color;
            }
        }

        if (uiTexts == null) return;
        foreach (Text label in uiTexts)
        {
            if (label != null)
                label.color = color;
        }
    }
}

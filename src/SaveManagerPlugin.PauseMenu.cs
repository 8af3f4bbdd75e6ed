/*
 * Adds an "Expedition Save Manager" button to the game's pause menu, opens a custom pause page
 * from it, asks about saving when the player quits, and writes snapshots of the current run to
 * JSON files. AttachPauseMenuButton clones the settings button and wires it to
 * OpenPauseMenuSavePage. That method builds or reuses the page through EnsurePauseMenuSavePage,
 * which registers the page in the handler's private page map. The page then reaches TrySaveGame
 * and TryOverwriteSave through the Ui* accessors. Shared state ties these together: the isSaving
 * guard, the pending-quit fields, the allowVanillaQuitClick re-entry flag and the cached page
 * fields. Private game members are reached by reflection, and failures are mostly logged when
 * enableLogs is on and otherwise swallowed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.UI;
using Object = UnityEngine.Object;

namespace GarreLor;

public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
{
    /// <summary>
    /// Safe to call repeatedly, because the button is looked up by name under the invite button's
    /// parent. A second call reuses that button and only rewires its click listener and
    /// interactable state. Any missing private field or button makes the method return without
    /// changes.
    /// </summary>
    private void AttachPauseMenuButton(PauseMenuMainPage pauseMenuPage)
    {
        if (pauseMenuPage == null)
        {
            return;
        }

        try
        {
            // The private field is read by reflection, and the null-conditional means a renamed
            // field yields null, which ends the method through the null check below.
            object settingsValue = AccessTools.Field(typeof(PauseMenuMainPage), "m_settingsButton")?.GetValue(pauseMenuPage);
            Button settingsButton = settingsValue as Button;
            if (settingsButton == null)
            {
                return;
            }
            Button resumeButton = pauseMenuPage.resumeButton;
            object inviteValue = AccessTools.Field(typeof(PauseMenuMainPage), "m_inviteButton")?.GetValue(pauseMenuPage);
            Button inviteButton = inviteValue as Button;
            if (resumeButton == null || inviteButton == null || inviteButton.transform == null || inviteButton.transform.parent == null)
            {
                return;
            }
            Transform parent = inviteButton.transform.parent;
            Transform existingButton = parent.Find("PeakSaveManagerButton");
            Button saveButton;
            if (existingButton == null)
            {
                // The settings button is cloned so the new button inherits the menu's look, Button
                // component and text children; the third argument keeps local rather than world
                // positioning under the new parent.
                GameObject buttonObject = Object.Instantiate<GameObject>(settingsButton.gameObject, parent, false);
                buttonObject.name = "PeakSaveManagerButton";
                RectTransform inviteRect = inviteButton.transform as RectTransform;
                RectTransform resumeRect = resumeButton.transform as RectTransform;
                RectTransform buttonRect = buttonObject.transform as RectTransform;
                if (inviteRect != null && resumeRect != null && buttonRect != null)
                {
                    buttonRect.anchorMin = inviteRect.anchorMin;
                    buttonRect.anchorMax = inviteRect.anchorMax;
                    buttonRect.pivot = inviteRect.pivot;
                    buttonRect.sizeDelta = inviteRect.sizeDelta;
                    buttonRect.localScale = inviteRect.localScale;
                    // The clone takes the invite button's anchors and pivot first, so the averaged
                    // position is in the same frame. For example, resume at (0,-100) and invite at
                    // (0,-200) give (0,-150), halfway between them.
                    Vector2 midpoint = (resumeRect.anchoredPosition + inviteRect.anchoredPosition) / 2f;
                    buttonRect.anchoredPosition = midpoint;
                }
                // Places the clone directly after the resume button in sibling order, which
                // decides draw order and the order in any layout group on the parent.
                buttonObject.transform.SetSiblingIndex(resumeButton.transform.GetSiblingIndex() + 1);
                MonoBehaviour[] behaviours = buttonObject.GetComponentsInChildren<MonoBehaviour>(true);
                foreach (MonoBehaviour behaviour in behaviours)
                {
                    // Components are matched by type name, so every component called LocalizedText
                    // on the clone or its children is removed before the new label text is set.
                    if (behaviour != null && behaviour.GetType().Name == "LocalizedText")
                    {
                        Object.Destroy(behaviour);
                    }
                }
                SetPauseMenuButtonText(buttonObject, "Expedition Save Manager");
                try
                {
                    TextMeshProUGUI label = buttonObject.GetComponentInChildren<TextMeshProUGUI>(true);
                    if (label != null)
                    {
                        label.color = Color.white;
                        label.color = new Color(0.14f, 0.3f, 0.12f, 1f);
                        label.fontStyle = FontStyles.Normal;
                    }
                }
                catch (Exception ex)
                {
                    if (enableLogs)
                    {
                        Logger.LogWarning("Could not recolor button text elements: " + ex.Message);
                    }
                }
                // In both branches saveButton comes from the button object itself, and it is null
                // only if the clone or the found object lacks a Button.
                saveButton = buttonObject.GetComponent<Button>();
                try
                {
                    if (saveButton != null)
                    {
                        Color backgroundColor = new Color(0.72f, 0.59f, 0.33f, 1f);
                        // The button's targetGraphic is tried first, then an Image on the same
                        // object, so the tint lands on whichever graphic the Button actually
                        // drives.
                        Image background = saveButton.targetGraphic as Image;
                        if (background == null)
                        {
                            background = saveButton.GetComponent<Image>();
                        }

                        if (background != null)
                        {
                            background.color = backgroundColor;
                            // The log below states the reason: a material with a shader other than
                            // UI/Default is dropped so the color tint shows; UI/Default itself is
                            // left in place.
                            if (background.material != null && background.material.shader != null && background.material.shader.name != "UI/Default")
                            {
                                if (enableLogs) Logger.LogInfo("Button background material uses shader '" + background.material.shader.name + "', clearing to default so tint applies.");
                                background.material = null;
                            }
                        }
                        else
                        {
                            if (enableLogs) Logger.LogWarning("Could not find an Image component on Expedition Save Manager button to recolor.");
                        }
                    }
                }
                catch (Exception ex2)
                {
                    if (enableLogs)
                    {
                        Logger.LogWarning("Could not recolor button background states: " + ex2.Message);
                    }
                }
            }
            else
            {
                saveButton = existingButton.GetComponent<Button>();
            }
            if (saveButton != null)
            {
                // Runs for both new and reused buttons. Clearing first keeps repeated attaches
                // from stacking handlers, each capturing an older pauseMenuPage, which would open
                // the page several times per click.
                saveButton.onClick.RemoveAllListeners();
                saveButton.onClick.AddListener(delegate
                {
                    OpenPauseMenuSavePage(pauseMenuPage);
                });
                // Offline (not in a room) the button is always usable, while in a room only the
                // master client can use it. OpenPauseMenuSavePage repeats the check because host
                // status can change after the button is attached.
                saveButton.interactable = !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
            }
        }
        catch (Exception ex3)
        {
            if (enableLogs)
            {
                Logger.LogWarning("Failed to attach pause menu save button: " + ex3.Message);
            }
        }
    }

    /// <summary>
    /// Shows the save page in place of the main pause page. It refuses non-hosts in a room and
    /// quits quietly (logging when enabled) if the page handler or the page cannot be obtained.
    /// </summary>
    private void OpenPauseMenuSavePage(PauseMenuMainPage pauseMainPage)
    {
        if (pauseMainPage == null)
        {
            return;
        }
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
        {
            SetStatus("Only the host can open Expedition Save Manager.", Color.yellow, 2.5f);
            return;
        }
        UiTfaAlignWithRun();
        UIPageHandler pageHandler = pauseMainPage.GetPageHandler<UIPageHandler>();
        if (pageHandler == null)
        {
            if (enableLogs)
            {
                Logger.LogWarning("Pause menu page handler not found.");
            }
            return;
        }
        // The settings button is read again only as a styling template for the page; it may be
        // null and the page is still built.
        object settingsValue = AccessTools.Field(typeof(PauseMenuMainPage), "m_settingsButton")?.GetValue(pauseMainPage);
        Button settingsButton = settingsValue as Button;
        SaveManagerPausePage savePage = EnsurePauseMenuSavePage(pageHandler, pauseMainPage, settingsButton);
        if (savePage == null)
        {
            if (enableLogs)
            {
                Logger.LogWarning("Expedition Save Manager pause page could not be created.");
            }
            return;
        }
        // The page is entered before being shown, so it starts on the expedition list and reflects
        // the files currently on disk.
        savePage.OnPageEnter();
        BumpStat(statOpened);
        // The page is normally swapped by toggling active flags directly; the handler's own
        // transition runs only if that throws.
        try
        {
            pauseMainPage.gameObject.SetActive(false);
            savePage.gameObject.SetActive(true);
        }
        catch (Exception ex)
        {
            if (enableLogs)
            {
                Logger.LogWarning("Standard transition failed, attempting fallback: " + ex.Message);
            }
            pageHandler.TransistionToPage(savePage, new SetActivePageTransistion());
        }
        // The cursor is freed so the page's controls can be clicked.
        Cursor.visible = true;
        Cursor.lockState = CursorLockMode.None;
    }

    /// <summary>
    /// Has three paths: reuse the cached page when it belongs to the same handler, adopt a page
    /// already registered in the handler, or build a new one. Each path calls Initialize again, so
    /// the page always gets the current main page and button template.
    /// </summary>
    private SaveManagerPausePage EnsurePauseMenuSavePage(UIPageHandler pageHandler, UIPage mainPage, Button settingsButtonTemplate)
    {
        if (pageHandler == null || mainPage == null)
        {
            return null;
        }
        if (pauseMenuPage != null && pauseMenuPageHandler == pageHandler)
        {
            pauseMenuPage.Initialize(this, pageHandler, mainPage, settingsButtonTemplate);
            return pauseMenuPage;
        }
        SaveManagerPausePage existingPage = pageHandler.GetPage<SaveManagerPausePage>() as SaveManagerPausePage;
        if (existingPage != null)
        {
            pauseMenuPage = existingPage;
            pauseMenuPageHandler = pageHandler;
            pauseMenuMainPage = mainPage;
            pauseMenuButtonTemplate = settingsButtonTemplate;
            pauseMenuPage.Initialize(this, pageHandler, mainPage, settingsButtonTemplate);
            return pauseMenuPage;
        }
        // The page is built with a RectTransform, a background Image and the page component in one
        // step, so the GetComponent calls below cannot return null.
        GameObject pageObject = new GameObject("PauseMenuSaveManagerPage", new Type[3]
        {
            typeof(RectTransform),
            typeof(Image),
            typeof(SaveManagerPausePage)
        });
        RectTransform component = pageObject.GetComponent<RectTransform>();
        component.SetParent(pageHandler.transform, false);
        // Zero anchors and offsets stretch the page over the whole handler area, and the Image
        // gives it a semi-transparent backdrop.
        component.anchorMin = Vector2.zero;
        component.anchorMax = Vector2.one;
        component.offsetMin = Vector2.zero;
        component.offsetMax = Vector2.zero;
        pageObject.GetComponent<Image>().color = new Color(0.02f, 0.05f, 0.1f, 0.75f);
        SaveManagerPausePage newPage = pageObject.GetComponent<SaveManagerPausePage>();
        // The page is not created by the handler itself, so its private pageHandler field is set
        // by reflection to make handler-based calls from the page work.
        AccessTools.Field(typeof(UIPage), "pageHandler")?.SetValue(newPage, pageHandler);
        newPage.Initialize(this, pageHandler, mainPage, settingsButtonTemplate);
        // Created inactive, so the page stays hidden until OpenPauseMenuSavePage activates it.
        pageObject.SetActive(false);
        object pages = AccessTools.Field(typeof(UIPageHandler), "_pages")?.GetValue(pageHandler);
        if (pages != null)
        {
            pages.GetType()
                .GetMethod("Remove", new Type[] { typeof(Type) })
                ?.Invoke(pages, new object[] { typeof(SaveManagerPausePage) });
            MethodInfo method = pages.GetType().GetMethod("Add", new Type[2] { typeof(Type), typeof(UIPage) });
            if (method != null)
            {
                method.Invoke(pages, new object[2] { typeof(SaveManagerPausePage), newPage });
            }
            else
            {
                // Fallback for when no Add(Type, UIPage) overload matches exactly; it picks any
                // method named Add and passes the same two arguments.
                pages.GetType().GetMethod("Add")?.Invoke(pages, new object[2] { typeof(SaveManagerPausePage), newPage });
            }
        }
        pauseMenuPage = newPage;
        pauseMenuPageHandler = pageHandler;
        pauseMenuMainPage = mainPage;
        pauseMenuButtonTemplate = settingsButtonTemplate;
        return newPage;
    }

    /// <summary>
    /// Static entry point that returns true only when the quit was taken over; with no plugin
    /// instance it returns false so the normal quit goes ahead.
    /// </summary>
    internal static bool TryInterceptPauseQuit(PauseMenuMainPage page)
    {
        if (Instance != null)
        {
            return Instance.InterceptPauseQuit(page);
        }
        return false;
    }

    /// <summary>
    /// Returning false lets the game's quit proceed. That happens when the re-entry flag is set,
    /// when saving isn't allowed (checked without a status message), or when the confirm dialog's
    /// parts can't be found.
    /// </summary>
    private bool InterceptPauseQuit(PauseMenuMainPage page)
    {
        if (allowVanillaQuitClick || page == null)
        {
            return false;
        }
        if (!CanSaveNow(false))
        {
            return false;
        }
        // The game's own confirm dialog is reused by reading its private fields. The window and
        // both buttons are required, while the text component is optional and only relabelled if
        // present.
        FieldInfo windowField = AccessTools.Field(typeof(PauseMenuMainPage), "confirmWindow");
        FieldInfo okField = AccessTools.Field(typeof(PauseMenuMainPage), "m_confirmOkButton");
        FieldInfo cancelField = AccessTools.Field(typeof(PauseMenuMainPage), "m_confirmCancelButton");
        FieldInfo textField = AccessTools.Field(typeof(PauseMenuMainPage), "confirmText");
        object windowValue = windowField?.GetValue(page);
        MenuWindow confirmWindow = windowValue as MenuWindow;
        object okValue = okField?.GetValue(page);
        Button okButton = okValue as Button;
        object cancelValue = cancelField?.GetValue(page);
        Button cancelButton = cancelValue as Button;
        object textValue = textField?.GetValue(page);
        LocalizedText confirmText = textValue as LocalizedText;
        if (confirmWindow == null || okButton == null || cancelButton == null)
        {
            return false;
        }
        // These record a quit that is waiting on the save decision. Only the NO path clears them
        // here; YES leaves them set while the save page opens.
        quitPendingSaveDecision = true;
        quitPendingPage = page;
        OpenMenuWindow(confirmWindow);
        if (confirmText != null)
        {
            confirmText.SetText("Would you like to save your game before quitting?");
        }
        SetPauseMenuButtonText(okButton.gameObject, "YES");
        SetPauseMenuButtonText(cancelButton.gameObject, "NO");
        // RemoveAllListeners drops only listeners added at runtime, not persistent ones set up on
        // the UnityEvent in the editor, so those still fire alongside the new handlers.
        okButton.onClick.RemoveAllListeners();
        okButton.onClick.AddListener(delegate
        {
            CloseMenuWindow(confirmWindow);
            OpenPauseMenuSavePage(page);
        });
        cancelButton.onClick.RemoveAllListeners();
        cancelButton.onClick.AddListener(delegate
        {
            CloseMenuWindow(confirmWindow);
            quitPendingSaveDecision = false;
            quitPendingPage = null;
            ContinueWithVanillaQuit(page);
        });
        return true;
    }

    /// <summary>
    /// Runs the game's own quit. The flag makes InterceptPauseQuit step aside when that quit
    /// re-enters it, and the finally block resets the flag even if the invoked method throws.
    /// </summary>
    private void ContinueWithVanillaQuit(PauseMenuMainPage page)
    {
        if (page == null)
        {
            return;
        }
        try
        {
            allowVanillaQuitClick = true;
            // The method named Quit is tried first; OnQuitClicked is invoked only when Quit is not
            // found.
            MethodInfo methodInfo = AccessTools.Method(typeof(PauseMenuMainPage), "Quit");
            if (methodInfo != null)
            {
                methodInfo.Invoke(page, null);
            }
            else
            {
                AccessTools.Method(typeof(PauseMenuMainPage), "OnQuitClicked")?.Invoke(page, null);
            }
        }
        finally
        {
            allowVanillaQuitClick = false;
        }
    }

    /// <summary>
    /// Prefers TextMeshPro text and touches the legacy Text only when no TMP_Text exists under the
    /// object. Both use auto-sizing between 13 and 21 so longer labels shrink rather than overflow.
    /// </summary>
    private static void SetPauseMenuButtonText(GameObject buttonObject, string text)
    {
        if (buttonObject == null)
        {
            return;
        }
        TMP_Text tmpText = buttonObject.GetComponentInChildren<TMP_Text>(true);
        if (tmpText != null)
        {
            tmpText.text = text;
            tmpText.enableAutoSizing = true;
            tmpText.fontSizeMin = 13f;
            tmpText.fontSizeMax = 21f;
            // The UpperCase style renders the label in capitals whatever case the passed text
            // uses.
            tmpText.fontStyle = FontStyles.UpperCase;
            tmpText.overflowMode = TextOverflowModes.Ellipsis;
            return;
        }
        Text legacyText = buttonObject.GetComponentInChildren<Text>(true);
        if (legacyText != null)
        {
            legacyText.text = text;
            legacyText.fontStyle = FontStyle.Normal;
            legacyText.resizeTextForBestFit = true;
            legacyText.resizeTextMinSize = 13;
            legacyText.resizeTextMaxSize = 21;
        }
    }

    /// <summary>
    /// The window is opened through the cached reflected method; only if that call throws is the
    /// object activated directly.
    /// </summary>
    private static void OpenMenuWindow(MenuWindow window)
    {
        if (window == null)
        {
            return;
        }
        try
        {
            MenuWindowOpenMethod?.Invoke(window, null);
        }
        catch
        {
            window.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Mirrors OpenMenuWindow, falling back to deactivating the object when the reflected close
    /// call throws.
    /// </summary>
    private static void CloseMenuWindow(MenuWindow window)
    {
        if (window == null)
        {
            return;
        }
        try
        {
            MenuWindowCloseMethod?.Invoke(window, null);
        }
        catch
        {
            window.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Returns 0 for a null luggage, a missing field, a null value or a failed conversion, so 0
    /// doubles as the default state.
    /// </summary>
    private static int GetLuggageState(Luggage luggage)
    {
        if (luggage == null || LuggageStateField == null)
        {
            return 0;
        }
        try
        {
            object value = LuggageStateField.GetValue(luggage);
            return (value != null) ? Convert.ToInt32(value, CultureInfo.InvariantCulture) : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Writes a numeric state into the luggage's state field. Negatives become 0, and for an enum
    /// field the value is capped at the highest declared numeric value; for example, with values 0,
    /// 1 and 2, a raw 5 becomes 2 and -3 becomes 0. Errors are ignored.
    /// </summary>
    private static void SetLuggageStateRaw(Luggage luggage, int rawState)
    {
        if (luggage == null || LuggageStateField == null)
        {
            return;
        }
        int state = Mathf.Max(0, rawState);
        try
        {
            Type fieldType = LuggageStateField.FieldType;
            if (fieldType != null && fieldType.IsEnum)
            {
                Array values = Enum.GetValues(fieldType);
                if (values != null && values.Length > 0)
                {
                    int maxState = values.Cast<object>()
                        .Select(enumValue => Convert.ToInt32(enumValue, CultureInfo.InvariantCulture))
                        .DefaultIfEmpty(0)
                        .Max();
                    state = Mathf.Clamp(state, 0, maxState);
                }
            }
            // Enum.ToObject is needed because FieldInfo.SetValue throws when a boxed int is
            // assigned to an enum-typed field.
            object newValue = (fieldType != null && fieldType.IsEnum) ? Enum.ToObject(fieldType, state) : state;
            LuggageStateField.SetValue(luggage, newValue);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Looks on the component's own object first, then up through its parents for the nearest
    /// PhotonView.
    /// </summary>
    private static PhotonView GetPhotonView(Component component)
    {
        if (component == null)
        {
            return null;
        }
        PhotonView view = component.GetComponent<PhotonView>();
        if (view != null)
        {
            return view;
        }
        return component.GetComponentInParent<PhotonView>();
    }

    private static string GetDayNightTimeString(DayNightManager dayNight)
    {
        if (dayNight == null)
        {
            return string.Empty;
        }
        try
        {
            // The getter is preferred; ?? falls back to the field when the getter is missing or
            // returns null. A non-string result gives an empty string.
            object value = DayNightTimeStringGetterMethod?.Invoke(dayNight, null) ?? DayNightTimeStringField?.GetValue(dayNight);
            string text = value as string;
            if (text != null)
            {
                return text;
            }
        }
        catch
        {
        }
        return string.Empty;
    }

    private static void SetDayNightTimeString(DayNightManager dayNight, string timeString)
    {
        // A blank or whitespace string is ignored, so a save without a stored time leaves the
        // current clock alone.
        if (dayNight == null || string.IsNullOrWhiteSpace(timeString))
        {
            return;
        }
        try
        {
            if (DayNightTimeStringSetterMethod != null)
            {
                DayNightTimeStringSetterMethod.Invoke(dayNight, new object[1] { timeString });
            }
            else
            {
                DayNightTimeStringField?.SetValue(dayNight, timeString);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The checks run in a fixed order (airport, then non-host, then dead host), so only the first
    /// failing reason is shown. Outside a room the host check passes, and a missing local character
    /// does not block saving.
    /// </summary>
    private bool CanSaveNow(bool showReason)
    {
        if (IsInAirportScene())
        {
            if (showReason)
            {
                SetStatus("You cannot save in the Airport.", Color.yellow, 3f);
            }
            return false;
        }
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
        {
            if (showReason)
            {
                SetStatus("Only host can save shared runs.", Color.yellow, 3f);
            }
            return false;
        }
        Character localCharacter = Character.localCharacter;
        if (localCharacter != null && localCharacter.data != null && localCharacter.data.dead)
        {
            if (showReason)
            {
                SetStatus("Cannot save while the host is dead.", Color.yellow, 3f);
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Example: "Run1.peaksave.json" becomes "Run1", with the double extension removed as one unit;
    /// "Run1.json" becomes "Run1" through GetFileNameWithoutExtension, which alone would leave
    /// "Run1.peaksave" for the first case.
    /// </summary>
    private static string StripPeaksaveExtension(string fileName)
    {
        if (string.IsNullOrEmpty(fileName))
        {
            return fileName;
        }
        return fileName.EndsWith(".peaksave.json", StringComparison.OrdinalIgnoreCase)
            ? fileName.Substring(0, fileName.Length - ".peaksave.json".Length)
            : Path.GetFileNameWithoutExtension(fileName);
    }

    /// <summary>
    /// An ending of "-Apocalypse" is always rewritten to ApocNameSuffix. Only during an apocalypse
    /// run is the suffix then appended, and never to an empty name, to "Autosave", or to a name
    /// already containing "Apoc" in any case.
    /// </summary>
    private static string AppendApocSuffix(string name)
    {
        if (!string.IsNullOrEmpty(name) && name.EndsWith("-Apocalypse", StringComparison.OrdinalIgnoreCase))
        {
            name = name.Substring(0, name.Length - "-Apocalypse".Length) + ApocNameSuffix;
        }
        if (!TfaApocalypse.IsRun)
        {
            return name;
        }
        if (string.IsNullOrEmpty(name))
        {
            return name;
        }
        if (name.Equals("Autosave", StringComparison.OrdinalIgnoreCase))
        {
            return name;
        }
        return name.IndexOf("Apoc", StringComparison.OrdinalIgnoreCase) >= 0 ? name : name + ApocNameSuffix;
    }

    /// <summary>
    /// The isSaving guard is checked and set before the first await, so a second call made while a
    /// write is pending returns early. The finally block clears the guard on every exit, including
    /// the early returns inside the try.
    /// </summary>
    private async Task<bool> TrySaveGame(string saveName, bool isAutosave = false)
    {
        if (!CanSaveNow(true))
        {
            return false;
        }
        UiTfaAlignWithRun();
        if (isSaving)
        {
            SetStatus("A save is already in progress.", Color.yellow, 3f);
            return false;
        }
        isSaving = true;
        try
        {
            if (!EnsureSaveDirectoryReady(true))
            {
                return false;
            }
            string saveDisplayName = AppendApocSuffix(NormalizeSaveDisplayName(saveName));
            string savePath = ResolveSavePathForName(saveDisplayName);
            // The status name comes from the resolved path, so the message matches the file
            // actually written even when ResolveSavePathForName changes the name.
            string displayName = StripPeaksaveExtension(Path.GetFileName(savePath));
            // The snapshot is taken before Task.Run because it reads Unity objects, which must
            // happen on the main thread; only serialization and the file write run in the
            // background.
            SaveEnvelope envelope = CaptureSnapshot(displayName);
            // A snapshot with no players writes no file at all.
            if (envelope.players == null || envelope.players.Count == 0)
            {
                SetStatus("Could not find an active player to save. Try again in-run.", Color.yellow, 4f);
                if (enableLogs) Logger.LogWarning("Save aborted: snapshot captured 0 players.");
                return false;
            }
            TfaRecipe tfaSidecarRecipe = tfaView ? TfaBridge.Capture() : null;
            string apocalypseEntry = TfaApocalypse.CaptureEntryJson();
            await Task.Run(delegate
            {
                string json = JsonConvert.SerializeObject(envelope, Formatting.Indented);
                // The apocalypse entry is spliced into the serialized JSON text rather than added
                // to the envelope object.
                json = TfaApocalypse.InsertEntry(json, apocalypseEntry);
                File.WriteAllText(savePath, json);
            });
            // The sidecar is written after the main file, so a failure here still leaves the main
            // save on disk, and the catch below reports it.
            if (tfaSidecarRecipe != null)
            {
                TfaBridge.WriteSidecar(savePath, tfaSidecarRecipe);
                // A list read between the two writes cached the save without its sidecar's marks.
                saveListEntryCache.Remove(savePath);
            }
            RefreshSaveFileList();
            // The page's rows were rebuilt before the file was written: show the new save there.
            if (!isAutosave && pauseMenuPage != null) pauseMenuPage.RefreshFromSource();
            BumpStat(statSaved);
            // Every successful save counts once in the total and once in either the autosave or
            // the manual counter.
            BumpStat(isAutosave ? statAutosaved : statManualSaved);
            if (tfaSidecarRecipe != null) BumpStat(statTfaSaved);
            if (apocalypseEntry != null) BumpStat(statApocalypseSaved);
            SetStatus("Saved: " + displayName, Color.green, 3f);
            if (enableLogs) Logger.LogInfo("Saved run to " + savePath);
            return true;
        }
        catch (Exception ex)
        {
            if (enableLogs)
            {
                Logger.LogError(string.Format("Save failed: {0}", ex));
            }
            SetStatus(BuildSaveFailureStatus(ex), Color.red, 6f);
            return false;
        }
        finally
        {
            isSaving = false;
        }
    }

    /// <summary>
    /// Writes over a known path instead of resolving a new one, and applies no apocalypse suffix. A
    /// non-empty path from the other list view is rejected before the empty-path check, and the
    /// write always counts as a manual save.
    /// </summary>
    private async Task<bool> TryOverwriteSave(string fullPath, string saveNameHint)
    {
        if (!CanSaveNow(true))
        {
            return false;
        }
        UiTfaAlignWithRun();
        if (!string.IsNullOrWhiteSpace(fullPath) && !TfaPathMatchesView(fullPath))
        {
            SetStatus("That save belongs to the other expedition list. Switch lists first.", Color.yellow, 5f);
            return false;
        }
        if (string.IsNullOrWhiteSpace(fullPath))
        {
            SetStatus("Invalid save path.", Color.red, 4f);
            return false;
        }
        if (isSaving)
        {
            SetStatus("A save is already in progress.", Color.yellow, 3f);
            return false;
        }
        isSaving = true;
        try
        {
            if (!EnsureSaveDirectoryReady(true))
            {
                return false;
            }
            // A trimmed name hint is used when given; otherwise the name comes from the file name
            // with its save extension removed.
            string displayName = NormalizeSaveDisplayName(string.IsNullOrWhiteSpace(saveNameHint) ? StripPeaksaveExtension(Path.GetFileName(fullPath)) : saveNameHint.Trim());
            SaveEnvelope envelope = CaptureSnapshot(displayName);
            if (envelope.players == null || envelope.players.Count == 0)
            {
                SetStatus("Could not find an active player to overwrite from. Try again in-run.", Color.yellow, 4f);
                if (enableLogs) Logger.LogWarning("Overwrite aborted for '" + fullPath + "': snapshot captured 0 players.");
                return false;
            }
            TfaRecipe tfaOverwriteRecipe = tfaView ? TfaBridge.Capture() : null;
            string overwriteApocalypseEntry = TfaApocalypse.CaptureEntryJson();
            // As in TrySaveGame, the snapshot and captures happen on the calling thread, and only
            // serializing and writing move to the background.
            await Task.Run(delegate
            {
                string json = JsonConvert.SerializeObject(envelope, Formatting.Indented);
                json = TfaApocalypse.InsertEntry(json, overwriteApocalypseEntry);
                File.WriteAllText(fullPath, json);
            });
            if (tfaOverwriteRecipe != null)
            {
                TfaBridge.WriteSidecar(fullPath, tfaOverwriteRecipe);
            }
            RefreshSaveFileList();
            if (pauseMenuPage != null) pauseMenuPage.RefreshFromSource();
            BumpStat(statSaved);
            BumpStat(statManualSaved);
            if (tfaOverwriteRecipe != null) BumpStat(statTfaSaved);
            if (overwriteApocalypseEntry != null) BumpStat(statApocalypseSaved);
            SetStatus("Overwrote save: " + displayName, Color.green, 3f);
            if (enableLogs) Logger.LogInfo("Overwrote run at " + fullPath);
            return true;
        }
        catch (Exception ex)
        {
            if (enableLogs)
            {
                Logger.LogError(string.Format("Overwrite failed for '{0}': {1}", fullPath, ex));
            }
            SetStatus(BuildSaveFailureStatus(ex), Color.red, 6f);
            return false;
        }
        finally
        {
            isSaving = false;
        }
    }

    // ── Bridge accessors for the pause-menu UI (SaveManagerPausePage) ──
    internal void UiRefreshSaveList() => RefreshSaveFileList();
    internal bool UiTfaInstalled() => TfaBridge.IsInstalled;
    /// <summary>
    /// Only stores the chosen path and flag; nothing here acts on them.
    /// </summary>
    internal void UiSetApocalypseChoice(string fullPath, bool withApocalypse) { pendingApocalypsePath = fullPath; pendingApocalypseWith = withApocalypse; }
    internal bool UiTfaView() => tfaView;
    /// <summary>
    /// In the TFA view the current save directory is already the TFA folder. Otherwise a "TFA"
    /// subfolder is built under the normal directory, falling back to saveDirectory when that is
    /// unset; for example, a normal directory of "Saves" gives "Saves/TFA".
    /// </summary>
    internal string UiGetTfaSaveFolder()
    {
        if (tfaView)
        {
            return saveDirectory;
        }
        string baseDirectory = string.IsNullOrWhiteSpace(tfaNormalSaveDirectory) ? saveDirectory : tfaNormalSaveDirectory;
        return Path.Combine(baseDirectory, "TFA");
    }
}

/*
 * Adds a save page to the game's pause menu, offers a save when the player quits, and writes run
 * snapshots to JSON save files. Reflection reaches private members of the game's pause page, page
 * handler, luggage and day-night manager, with fallbacks when a member is missing. Every save path
 * first passes CanSaveNow, then serializes on a worker thread, while isSaving keeps two saves from
 * running at once. quitPendingSaveDecision and quitPendingPage carry the quit prompt over to later
 * save actions, so a successful save can finish the quit. UiSetTfaView moves saveDirectory between
 * the normal folder and its TFA subfolder, and an update check compares the plugin version with
 * the newest tag from the GitHub API.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using Zorro.Core;
using Zorro.UI;
using Debug = UnityEngine.Debug;

namespace GarreLor
{
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
    {
        /// <summary>
        /// Only the host may open the page. In a room, only the master client gets past the check;
        /// offline play passes because InRoom is false. The list is aligned with the run before the
        /// page reads its entries.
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
                if (enableLogs) Logger.LogWarning("Pause menu page handler not found.");
                return;
            }

            // The private settings button is read by name and used as a template for the page's
            // buttons. A missing field, or a value that is not a Button, passes null as the
            // template instead of failing.
            object settingsButtonObject = AccessTools.Field(typeof(PauseMenuMainPage), "m_settingsButton")?.GetValue(pauseMainPage);
            Button settingsButton = settingsButtonObject as Button;
            SaveManagerPausePage savePage = EnsurePauseMenuSavePage(pageHandler, pauseMainPage, settingsButton);

            if (savePage == null)
            {
                if (enableLogs) Logger.LogWarning("Expedition Save Manager pause page could not be created.");
                return;
            }

            // The page is refreshed while still inactive, so it holds current save data as soon as
            // it becomes visible.
            savePage.RefreshFromSource();
            BumpStat(statOpened);

            try
            {
                // The direct swap hides the main page and shows the save page. If either call
                // throws, the handler's own transition runs as a fallback.
                pauseMainPage.gameObject.SetActive(false);
                savePage.gameObject.SetActive(true);
            }
            catch (Exception ex)
            {
                if (enableLogs) Logger.LogWarning("Standard transition failed, attempting fallback: " + ex.Message);
                pageHandler.TransistionToPage(savePage, new SetActivePageTransistion());
            }

            // The cursor is shown and unlocked whatever its earlier state was, so the page's
            // buttons can be clicked.
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }

        /// <summary>
        /// There are three paths: reuse the cached page when it belongs to this handler, adopt a
        /// page already registered with the handler, or build a new one. Every path calls
        /// Initialize again, so the page always has the current main page and button template.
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

            // A cache miss, for example from a different handler, first looks for a page of this
            // type that the handler already knows, so no duplicate is built.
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

            // Zero offsets with anchors from zero to one stretch the new page over the whole rect
            // of the handler.
            var go = new GameObject("PauseMenuSaveManagerPage", typeof(RectTransform), typeof(Image), typeof(SaveManagerPausePage));
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(pageHandler.transform, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            Image image = go.GetComponent<Image>();
            image.color = new Color(0.02f, 0.05f, 0.1f, 0.75f);

            SaveManagerPausePage page = go.GetComponent<SaveManagerPausePage>();

            // The page was made with the GameObject constructor rather than by the handler, so
            // UIPage's private handler field is set by reflection. If the field is missing, this
            // step is silently skipped.
            AccessTools.Field(typeof(UIPage), "pageHandler")?.SetValue(page, pageHandler);
            page.Initialize(this, pageHandler, mainPage, settingsButtonTemplate);
            // The page starts inactive, so it appears only when OpenPauseMenuSavePage switches it
            // on.
            go.SetActive(false);
            // The page is registered in the handler's private _pages map, keyed by type. Remove
            // runs first so that Add meets no existing key. Add(Type, UIPage) is preferred;
            // otherwise any method named Add is tried.
            object pagesObject = AccessTools.Field(typeof(UIPageHandler), "_pages")?.GetValue(pageHandler);
            if (pagesObject != null)
            {
                pagesObject.GetType().GetMethod("Remove", new[] { typeof(Type) })?.Invoke(pagesObject, new object[] { typeof(SaveManagerPausePage) });
                MethodInfo add = pagesObject.GetType().GetMethod("Add", new[] { typeof(Type), typeof(UIPage) });
                if (add != null)
                {
                    add.Invoke(pagesObject, new object[] { typeof(SaveManagerPausePage), page });
                }
                else
                {
                    pagesObject.GetType().GetMethod("Add")?.Invoke(pagesObject, new object[] { typeof(SaveManagerPausePage), page });
                }
            }

            // The page and its context are cached, so the next call with the same handler takes
            // the quick path at the top.
            pauseMenuPage = page;
            pauseMenuPageHandler = pageHandler;
            pauseMenuMainPage = mainPage;
            pauseMenuButtonTemplate = settingsButtonTemplate;
            return page;
        }

        /// <summary>
        /// Static entry point. It returns true only when the quit click was taken over by the save
        /// prompt. With no plugin instance it returns false, and the normal quit goes ahead.
        /// </summary>
        internal static bool TryInterceptPauseQuit(PauseMenuMainPage page)
        {
            if (Instance != null)
            {
                return Instance.InterceptPauseQuit(page);
            }

            return false;
        }

        private bool InterceptPauseQuit(PauseMenuMainPage page)
        {
            // allowVanillaQuitClick is true only while ContinueWithVanillaQuit runs the game's
            // quit. If that call comes back through here, it is let through instead of prompting
            // again.
            if (allowVanillaQuitClick || page == null)
            {
                return false;
            }

            // No prompt when a save is impossible (airport, non-host, dead host). The check passes
            // false, so no reason is shown, and the quit just goes on.
            if (!CanSaveNow(false))
            {
                return false;
            }

            // The game's own confirm window is reused through its private fields. If the window or
            // either button is missing, the click is not taken over. The text field is optional.
            FieldInfo confirmWindowField = AccessTools.Field(typeof(PauseMenuMainPage), "confirmWindow");
            FieldInfo confirmOkButtonField = AccessTools.Field(typeof(PauseMenuMainPage), "m_confirmOkButton");
            FieldInfo confirmCancelButtonField = AccessTools.Field(typeof(PauseMenuMainPage), "m_confirmCancelButton");
            FieldInfo confirmTextField = AccessTools.Field(typeof(PauseMenuMainPage), "confirmText");

            object confirmWindowObject = confirmWindowField?.GetValue(page);
            MenuWindow confirmWindow = confirmWindowObject as MenuWindow;
            object confirmOkButtonObject = confirmOkButtonField?.GetValue(page);
            Button confirmOkButton = confirmOkButtonObject as Button;
            object confirmCancelButtonObject = confirmCancelButtonField?.GetValue(page);
            Button confirmCancelButton = confirmCancelButtonObject as Button;
            object confirmTextObject = confirmTextField?.GetValue(page);
            LocalizedText confirmText = confirmTextObject as LocalizedText;

            if (confirmWindow == null || confirmOkButton == null || confirmCancelButton == null)
            {
                return false;
            }

            // The pending state is recorded before the window opens, so actions on the save page
            // can later finish this quit.
            quitPendingSaveDecision = true;
            quitPendingPage = page;

            OpenMenuWindow(confirmWindow);

            if (confirmText != null)
            {
                confirmText.SetText("Would you like to save your game before quitting?");
            }

            SetPauseMenuButtonText(confirmOkButton.gameObject, "YES");
            SetPauseMenuButtonText(confirmCancelButton.gameObject, "NO");

            // Clearing the listeners removes the game's handlers and those of any earlier prompt,
            // so one click runs only the action added here.
            confirmOkButton.onClick.RemoveAllListeners();
            // YES leaves the quit pending and opens the save page. A later successful save,
            // through MaybeCompletePendingQuitAfterSave or a save-and-quit method, then completes
            // it.
            confirmOkButton.onClick.AddListener(() =>
            {
                CloseMenuWindow(confirmWindow);
                OpenPauseMenuSavePage(page);
            });

            confirmCancelButton.onClick.RemoveAllListeners();
            // NO clears the pending state and goes straight on with the game's quit.
            confirmCancelButton.onClick.AddListener(() =>
            {
                CloseMenuWindow(confirmWindow);
                quitPendingSaveDecision = false;
                quitPendingPage = null;
                ContinueWithVanillaQuit(page);
            });

            return true;
        }

        /// <summary>
        /// Calls the page's private Quit, or OnQuitClicked if Quit does not exist. The bypass flag
        /// is raised only for the call, and the finally block lowers it even if the call throws.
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
                MethodInfo quitMethod = AccessTools.Method(typeof(PauseMenuMainPage), "Quit");
                if (quitMethod != null)
                {
                    quitMethod.Invoke(page, null);
                    return;
                }

                MethodInfo onQuitMethod = AccessTools.Method(typeof(PauseMenuMainPage), "OnQuitClicked");
                onQuitMethod?.Invoke(page, null);
            }
            finally
            {
                allowVanillaQuitClick = false;
            }
        }

        /// <summary>
        /// The new label goes on the first TMP text in the button's children, inactive ones
        /// included. A legacy Text is used only when no TMP text exists. Both get auto-sizing from
        /// 13 to 21 so that short words like YES and NO fit.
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

        private static void OpenMenuWindow(MenuWindow window)
        {
            if (window == null)
            {
                return;
            }

            try
            {
                // If the cached open method is null, nothing happens. Only an exception from the
                // call falls back to activating the window directly.
                MenuWindowOpenMethod?.Invoke(window, null);
            }
            catch
            {
                window.gameObject.SetActive(true);
            }
        }

        private static void CloseMenuWindow(MenuWindow window)
        {
            if (window == null)
            {
                return;
            }

            try
            {
                // Mirrors OpenMenuWindow: a null method does nothing, and an exception deactivates
                // the window directly.
                MenuWindowCloseMethod?.Invoke(window, null);
            }
            catch
            {
                window.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Reads the luggage's private state as an int, so an enum value becomes its number. A null
        /// luggage, missing field, null value or failed conversion all give 0, which is also a real
        /// state value.
        /// </summary>
        private static int GetLuggageState(Luggage luggage)
        {
            if (luggage == null || LuggageStateField == null)
            {
                return 0;
            }

            try
            {
                object stateObject = LuggageStateField.GetValue(luggage);
                if (stateObject == null)
                {
                    return 0;
                }

                return Convert.ToInt32(stateObject, CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Writes a raw state. Negatives become 0, and for an enum field the value is capped at the
        /// highest defined member. With members 0, 1 and 2, a raw 5 becomes 2 and a raw -3 becomes
        /// 0. Errors are swallowed.
        /// </summary>
        private static void SetLuggageStateRaw(Luggage luggage, int rawState)
        {
            if (luggage == null || LuggageStateField == null)
            {
                return;
            }

            int normalizedRawState = Mathf.Max(0, rawState);
            try
            {
                Type fieldType = LuggageStateField.FieldType;
                if (fieldType != null && fieldType.IsEnum)
                {
                    Array enumValues = Enum.GetValues(fieldType);
                    if (enumValues != null && enumValues.Length > 0)
                    {
                        // DefaultIfEmpty keeps Max from throwing, though the Length check above
                        // already rules out an empty enum.
                        int maxEnumValue = enumValues
                            .Cast<object>()
                            .Select(value => Convert.ToInt32(value, CultureInfo.InvariantCulture))
                            .DefaultIfEmpty(0)
                            .Max();
                        normalizedRawState = Mathf.Clamp(normalizedRawState, 0, maxEnumValue);
                    }
                }

                // Enum.ToObject boxes the number as the field's own enum type, so the boxed value
                // matches the field's type. A non-enum field gets the plain int.
                object converted = (fieldType != null && fieldType.IsEnum)
                    ? Enum.ToObject(fieldType, normalizedRawState)
                    : normalizedRawState;
                LuggageStateField.SetValue(luggage, converted);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Looks for a PhotonView on the component first, then on its ancestors. The second lookup
        /// also checks the object itself.
        /// </summary>
        private static PhotonView GetPhotonView(Component component)
        {
            if (component == null)
            {
                return null;
            }

            PhotonView direct = component.GetComponent<PhotonView>();
            if (direct != null)
            {
                return direct;
            }

            return component.GetComponentInParent<PhotonView>();
        }

        /// <summary>
        /// Tries the getter method first and falls back to the field when the getter is missing or
        /// returns null. A non-string result or any exception gives an empty string.
        /// </summary>
        private static string GetDayNightTimeString(DayNightManager dayNight)
        {
            if (dayNight == null)
            {
                return string.Empty;
            }

            try
            {
                object value = DayNightTimeStringGetterMethod?.Invoke(dayNight, null);
                if (value == null)
                {
                    value = DayNightTimeStringField?.GetValue(dayNight);
                }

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

        /// <summary>
        /// Blank input is ignored, so the manager's current time text is never replaced with
        /// nothing. A setter method, when found, is used instead of writing the field.
        /// </summary>
        private static void SetDayNightTimeString(DayNightManager dayNight, string timeString)
        {
            if (dayNight == null || string.IsNullOrWhiteSpace(timeString))
            {
                return;
            }

            try
            {
                if (DayNightTimeStringSetterMethod != null)
                {
                    DayNightTimeStringSetterMethod.Invoke(dayNight, new object[] { timeString });
                    return;
                }

                DayNightTimeStringField?.SetValue(dayNight, timeString);
            }
            catch
            {
            }
        }

        // ---------- Save operations ----------

        private bool CanSaveNow(bool showReason)
        {
            // The checks run in order: airport, then non-host, then dead local character. The
            // first that fails picks the message. A missing local character does not block saving
            // here.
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
        /// Strips the two-part extension without regard to case, so "Run.PEAKSAVE.json" gives
        /// "Run". Other names lose only their last extension: "a.b.txt" gives "a.b". Null or empty
        /// input is returned unchanged.
        /// </summary>
        private static string StripPeaksaveExtension(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return fileName;
            }

            const string suffix = ".peaksave.json";
            return fileName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
                ? fileName.Substring(0, fileName.Length - suffix.Length)
                : Path.GetFileNameWithoutExtension(fileName);
        }

        private async Task<bool> TrySaveGame(string saveName, bool isAutosave = false)
        {
            if (!CanSaveNow(true))
            {
                return false;
            }

            // Aligning before the path is resolved makes the file land in the folder of the list
            // that matches the current run.
            UiTfaAlignWithRun();

            // The check and the set both happen before the first await. Two saves started from the
            // UI thread therefore can't both get past this point.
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

                // The name is normalized, then tagged by TfaApocalypse.EnsureName, then mapped to
                // a path. The display name comes from the final file name, so the snapshot records
                // the name actually used on disk.
                string normalized = NormalizeSaveDisplayName(saveName);
                string normalizedTagged = TfaApocalypse.EnsureName(normalized);
                string path = ResolveSavePathForName(normalizedTagged);
                string displayName = StripPeaksaveExtension(Path.GetFileName(path));

                // An empty player list stops the save before any file is written.
                SaveEnvelope envelope = CaptureSnapshot(displayName);
                if (envelope.players == null || envelope.players.Count == 0)
                {
                    SetStatus("Could not find an active player to save. Try again in-run.", Color.yellow, 4f);
                    if (enableLogs) Logger.LogWarning("Save aborted: snapshot captured 0 players.");
                    return false;
                }

                // The recipe is captured only in the TFA view. Both extras are read here on the
                // main thread, before the background write.
                TfaRecipe tfaRecipe = tfaView ? TfaBridge.Capture() : null;
                string apocalypseEntry = TfaApocalypse.CaptureEntryJson();

                // Only serialization and the file write run on a pool thread. Game state has
                // already been copied into the envelope by CaptureSnapshot.
                await Task.Run(() =>
                {
                    string json = JsonConvert.SerializeObject(envelope, Formatting.Indented);
                    json = TfaApocalypse.InsertEntry(json, apocalypseEntry);
                    File.WriteAllText(path, json);
                });

                // The sidecar is written after the main file. If the main write throws, the
                // sidecar is skipped.
                if (tfaRecipe != null)
                {
                    TfaBridge.WriteSidecar(path, tfaRecipe);
                }

                RefreshSaveFileList();
                BumpStat(statSaved);
                // Every successful save counts once overall and once as either an autosave or a
                // manual save.
                BumpStat(isAutosave ? statAutosaved : statManualSaved);
                if (tfaRecipe != null) BumpStat(statTfaSaved);
                if (apocalypseEntry != null) BumpStat(statApocalypseSaved);

                SetStatus("Saved: " + displayName, Color.green, 3f);
                if (enableLogs) Logger.LogInfo("Saved run to " + path);
                return true;
            }
            catch (Exception ex)
            {
                if (enableLogs) Logger.LogError("Save failed: " + ex);
                SetStatus(BuildSaveFailureStatus(ex), Color.red, 6f);
                return false;
            }
            finally
            {
                // The flag clears on every exit from the try, including early returns and
                // failures, so a later save is not blocked.
                isSaving = false;
            }
        }

        /// <summary>
        /// Differs from TrySaveGame in several ways. The path comes from the caller. It must lie in
        /// the current list's folder when the bridge is installed. The name is not passed through
        /// EnsureName. The save always counts as manual.
        /// </summary>
        private async Task<bool> TryOverwriteSave(string fullPath, string saveNameHint)
        {
            if (!CanSaveNow(true))
            {
                return false;
            }

            UiTfaAlignWithRun();

            // The folder check comes before the blank check. A blank path skips the first check
            // and then fails the second.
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

                // A non-blank hint is used after trimming. Otherwise the existing file name, minus
                // its extension, becomes the snapshot name.
                string name = NormalizeSaveDisplayName(string.IsNullOrWhiteSpace(saveNameHint)
                    ? StripPeaksaveExtension(Path.GetFileName(fullPath))
                    : saveNameHint.Trim());

                SaveEnvelope envelope = CaptureSnapshot(name);
                if (envelope.players == null || envelope.players.Count == 0)
                {
                    SetStatus("Could not find an active player to overwrite from. Try again in-run.", Color.yellow, 4f);
                    if (enableLogs) Logger.LogWarning("Overwrite aborted for '" + fullPath + "': snapshot captured 0 players.");
                    return false;
                }

                TfaRecipe tfaOverwriteRecipe = tfaView ? TfaBridge.Capture() : null;
                string overwriteApocalypseEntry = TfaApocalypse.CaptureEntryJson();

                await Task.Run(() =>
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
                BumpStat(statSaved);
                BumpStat(statManualSaved);
                if (tfaOverwriteRecipe != null) BumpStat(statTfaSaved);
                if (overwriteApocalypseEntry != null) BumpStat(statApocalypseSaved);

                SetStatus("Overwrote save: " + name, Color.green, 3f);
                if (enableLogs) Logger.LogInfo("Overwrote run at " + fullPath);
                return true;
            }
            catch (Exception ex)
            {
                if (enableLogs) Logger.LogError("Overwrite failed for '" + fullPath + "': " + ex);
                SetStatus(BuildSaveFailureStatus(ex), Color.red, 6f);
                return false;
            }
            finally
            {
                isSaving = false;
            }
        }

        internal void UiRefreshSaveList()
        {
            RefreshSaveFileList();
        }

        internal bool UiTfaInstalled()
        {
            return TfaBridge.IsInstalled;
        }

        /// <summary>
        /// Only records the choice and its path. Nothing is applied here.
        /// </summary>
        internal void UiSetApocalypseChoice(string fullPath, bool withApocalypse)
        {
            pendingApocalypsePath = fullPath;
            pendingApocalypseWith = withApocalypse;
        }

        internal bool UiTfaView()
        {
            return tfaView;
        }

        /// <summary>
        /// Returns the TFA list's folder. That is the current folder when the TFA view is on;
        /// otherwise it is the TFA subfolder of the remembered normal folder, or of the current
        /// folder if none is remembered.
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

        /// <summary>
        /// Returns true when the list is already in the requested state. Switching is refused
        /// during a load, a save or a pause. quiet suppresses the status messages for automatic
        /// switches.
        /// </summary>
        internal bool UiSetTfaView(bool on, bool quiet = false)
        {
            if (on == tfaView)
            {
                return true;
            }

            if (isLoading || isSaving || IsGamePaused)
            {
                if (!quiet)
                {
                    SetStatus("Can't switch expedition lists while saving, loading or in a Timeout.", Color.yellow, 4f);
                }

                return false;
            }

            if (on && !TfaBridge.IsInstalled)
            {
                if (!quiet)
                {
                    SetStatus("True Final Ascent is not installed.", Color.yellow, 4f);
                }

                return false;
            }

            if (on)
            {
                // The normal folder is remembered before saveDirectory moves to its TFA subfolder.
                // If that folder can't be readied, all three fields are rolled back.
                tfaNormalSaveDirectory = saveDirectory;
                tfaView = true;
                saveDirectory = Path.Combine(tfaNormalSaveDirectory, "TFA");
                if (!EnsureSaveDirectoryReady(!quiet))
                {
                    tfaView = false;
                    saveDirectory = tfaNormalSaveDirectory;
                    tfaNormalSaveDirectory = null;
                    return false;
                }
            }
            else
            {
                tfaView = false;
                // The remembered normal folder is restored. If none was kept, the preferred folder
                // is used.
                saveDirectory = string.IsNullOrWhiteSpace(tfaNormalSaveDirectory) ? preferredSaveDirectory : tfaNormalSaveDirectory;
                tfaNormalSaveDirectory = null;
                EnsureSaveDirectoryReady(false);
            }

            // Cached notes belong to the old folder. They are dropped under the same lock that
            // guards expeditionNotes elsewhere, so they are rebuilt for the new list.
            lock (expeditionNotesLock)
            {
                expeditionNotes = null;
            }

            LogInfoIfEnabled("[TFA] Expedition list switched to " + (tfaView ? "TFA" : "normal") + ": " + saveDirectory);
            RefreshSaveFileList();
            return true;
        }

        /// <summary>
        /// Keeps the list on the side that matches the run. Without the bridge, the TFA view is
        /// forced off. With no active run, the current choice is left alone. Errors are logged, not
        /// thrown, so the open and save paths still go on.
        /// </summary>
        internal void UiTfaAlignWithRun()
        {
            try
            {
                if (!TfaBridge.IsInstalled)
                {
                    // TFA gone (mod removed): alt list degenerates to the normal list.
                    if (tfaView)
                    {
                        UiSetTfaView(false, quiet: true);
                    }

                    return;
                }

                if (!UiIsRunActive())
                {
                    return;
                }

                bool alt = TfaBridge.IsRunActive;
                if (alt != tfaView)
                {
                    UiSetTfaView(alt, quiet: true);
                }
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled("[TFA] Could not match the expedition list to the run: " + ex.Message);
            }
        }

        /// <summary>
        /// Folders are compared without trailing separators and without regard to case. For
        /// example, "C:\Saves\TFA\" matches "c:\saves\tfa". The result is always true when the
        /// bridge is absent.
        /// </summary>
        private bool TfaPathMatchesView(string fullPath)
        {
            if (!TfaBridge.IsInstalled)
            {
                return true;
            }

            var directory = Path.GetDirectoryName(fullPath) ?? string.Empty;
            return string.Equals(directory.TrimEnd('\\', '/'), (saveDirectory ?? string.Empty).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// TfaBridge.CheckLoad decides. When a load is refused, the detail is shown both as a
        /// status and as a toast; when it is allowed, any detail is only logged.
        /// </summary>
        private bool TfaLoadAllowed(string fullPath)
        {
            bool allowed = TfaBridge.CheckLoad(fullPath, out string detail);
            if (!allowed)
            {
                SetStatus(detail, Color.yellow, 8f);
                ShowToast(detail, Color.yellow, 8f);
            }
            else if (!string.IsNullOrEmpty(detail))
            {
                LogInfoIfEnabled("[TFA] " + detail);
            }

            return allowed;
        }

        /// <summary>
        /// Returns a copy, so callers can't change the plugin's own list.
        /// </summary>
        internal List<SaveListEntry> UiGetSaveEntries()
        {
            return new List<SaveListEntry>(saveEntries);
        }

        /// <summary>
        /// TrySaveGame catches its own exceptions, so this async void handler gets only a result.
        /// It then finishes a pending quit if one is waiting.
        /// </summary>
        internal async void UiQuickSave()
        {
            bool saveSucceeded = await TrySaveGame("Quick Save");
            MaybeCompletePendingQuitAfterSave(saveSucceeded);
        }

        internal async void UiNamedSave(string saveName)
        {
            if (string.IsNullOrWhiteSpace(saveName))
            {
                SetStatus("Enter a save name first.", Color.yellow, 3f);
                return;
            }

            bool saveSucceeded = await TrySaveGame(saveName.Trim());
            MaybeCompletePendingQuitAfterSave(saveSucceeded);
        }

        internal void UiLoadSave(string fullPath)
        {
            StartLoadFromUi(fullPath);
        }

        internal async void UiOverwriteSave(string fullPath, string saveNameHint)
        {
            bool saveSucceeded = await TryOverwriteSave(fullPath, saveNameHint);
            MaybeCompletePendingQuitAfterSave(saveSucceeded);
        }

        internal void UiDeleteSave(string fullPath)
        {
            TryDeleteSave(fullPath);
        }

        internal void UiDeleteExpedition(string prefix)
        {
            TryDeleteExpedition(prefix);
        }

        internal bool UiCanSaveNow(bool showReason = false)
        {
            return CanSaveNow(showReason);
        }

        internal bool UiIsInAirport()
        {
            return IsInAirportScene();
        }

        /// <summary>
        /// A run counts as active only outside the airport, with a local character, a map handler
        /// and a base-camp spawn point all present.
        /// </summary>
        internal bool UiIsRunActive()
        {
            return !IsInAirportScene()
                   && Character.localCharacter != null
                   && MapHandler.Exists
                   && MapHandler.CurrentBaseCampSpawnPoint != null;
        }

        internal bool UiIsLoading()
        {
            return isLoading;
        }

        /// <summary>
        /// Expiry uses unscaled time, so a message still times out while the game runs at time
        /// scale zero.
        /// </summary>
        internal string UiCurrentStatus()
        {
            if (string.IsNullOrWhiteSpace(statusMessage))
            {
                return string.Empty;
            }

            if (statusMessageUntil <= Time.unscaledTime)
            {
                return string.Empty;
            }

            return statusMessage;
        }

        internal string UiUpdateNotice()
        {
            return updateNotice ?? string.Empty;
        }

        /// <summary>
        /// Takes the first dotted number of two to four parts. "v3.2.1-beta" gives 3.2.1. "v3" and
        /// "release" give null, because at least one dot is required.
        /// </summary>
        private static Version ParseVersionTag(string tag)
        {
            if (string.IsNullOrWhiteSpace(tag))
            {
                return null;
            }

            Match match = Regex.Match(tag, @"\d+(\.\d+){1,3}");
            return match.Success && Version.TryParse(match.Value, out Version parsed) ? parsed : null;
        }

        // Returns the response body, or null on any network/HTTP error.
        private IEnumerator FetchTextRoutine(string url, Action<string> onDone)
        {
            // onDone is called once after the request completes. It gets the body on success and
            // null on any network or HTTP error. The GitHub API requires a User-Agent header, and
            // the Accept header asks for its JSON media type.
            using (UnityWebRequest request = UnityWebRequest.Get(url))
            {
                request.timeout = 10;
                request.SetRequestHeader("Accept", "application/vnd.github+json");
                request.SetRequestHeader("User-Agent", "ExpeditionSaveManager-UpdateCheck");
                yield return request.SendWebRequest();
                if (request.result == UnityWebRequest.Result.Success)
                {
                    onDone(request.downloadHandler.text);
                }
                else
                {
                    onDone(null);
                }
            }
        }

        // Fire-and-forget: tags API first, releases fallback for projects publishing releases only.
        private IEnumerator CheckForUpdateRoutine()
        {
            string latestTag = null;
            yield return FetchTextRoutine("https://api.github.com/repos/TaldaVo/ascent-save-manager/tags?per_page=10", body =>
            {
                string mapped = UpdateCheck.MapTagsResponse(body);
                // An empty or null mapping leaves latestTag null, which triggers the releases
                // request below.
                if (!string.IsNullOrEmpty(mapped)) latestTag = mapped;
            });
            if (latestTag == null)
            {
                // The tags endpoint may list channel tags (debug builds, a future "-dev"
                // tag, ...) ahead of real releases, so the first parseable tag is not
                // reliably the newest release. Pick the highest parseable tag instead.
                yield return FetchTextRoutine("https://api.github.com/repos/TaldaVo/ascent-save-manager/releases?per_page=5",
                    body => latestTag = UpdateCheck.HighestReleaseTag(body, ParseVersionTag));
            }

            // A notice is set only when both versions parse and the latest is newer. Version
            // compares by number, so 3.10 counts as newer than 3.2.
            Version current = ParseVersionTag(Version);
            Version latest = ParseVersionTag(latestTag);
            if (latest != null && current != null && latest > current)
            {
                updateNotice = "Update available (v" + latest + ") - grab it from Nexus or GitHub";
            }
        }

        internal bool UiHasPendingQuitSaveDecision()
        {
            return quitPendingSaveDecision;
        }

        internal async void UiQuickSaveAndQuit()
        {
            // The early check shows a reason before any save starts. The quit finishes only after
            // a successful save; a failure leaves the quit pending.
            bool saveSucceeded = CanSaveNow(true);
            if (saveSucceeded)
            {
                saveSucceeded = await TrySaveGame("Quick Save");
            }

            if (saveSucceeded)
            {
                CompletePendingQuit();
            }
        }

        internal async void UiNamedSaveAndQuit(string saveName)
        {
            if (!CanSaveNow(true))
            {
                return;
            }

            // Permission is checked before the name, so a blocked save reports why it is blocked
            // rather than asking for a name.
            if (string.IsNullOrWhiteSpace(saveName))
            {
                SetStatus("Enter a save name before Save & Quit.", Color.yellow, 3f);
                return;
            }

            bool saveSucceeded = await TrySaveGame(saveName.Trim());
            if (saveSucceeded)
            {
                CompletePendingQuit();
            }
        }

        internal void UiQuitWithoutSaving()
        {
            CompletePendingQuit();
        }

        /// <summary>
        /// Drops the pending quit without quitting, and leaves the game's pause page as it is.
        /// </summary>
        internal void UiCancelPendingQuit()
        {
            quitPendingSaveDecision = false;
            quitPendingPage = null;
        }

        /// <summary>
        /// Finishes the quit only if a save succeeded while the save-before-quit prompt was
        /// pending. Ordinary saves leave everything alone.
        /// </summary>
        private void MaybeCompletePendingQuitAfterSave(bool saveSucceeded)
        {
            if (saveSucceeded && quitPendingSaveDecision)
            {
                CompletePendingQuit();
            }
        }

        /// <summary>
        /// The page is taken before the state is cleared, so the pending state is already reset if
        /// the quit throws. With a null page, ContinueWithVanillaQuit does nothing.
        /// </summary>
        private void CompletePendingQuit()
        {
            PauseMenuMainPage pageToQuit = quitPendingPage;
            quitPendingSaveDecision = false;
            quitPendingPage = null;
            ContinueWithVanillaQuit(pageToQuit);
        }
    }
}

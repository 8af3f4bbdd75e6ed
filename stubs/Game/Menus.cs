// Stand-in for the game's menus: menu windows, the pause menu and its main page, localized texts and the Escape key (see README.md, "Stand-ins").
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.UI;

// A window of the menus (the pause menu, a confirm box ...): Open shows it, Close hides it.
public class MenuWindow : MonoBehaviour
{
    public static readonly List<MenuWindow> AllActiveWindows = new List<MenuWindow>();
    public bool isOpen { get; private set; }

    internal void Open()
    {
        gameObject.SetActive(true);
        isOpen = true;
        if (!AllActiveWindows.Contains(this)) AllActiveWindows.Add(this);
        OnOpen();
    }

    internal void Close()
    {
        isOpen = false;
        AllActiveWindows.Remove(this);
        OnClose();
        gameObject.SetActive(false);
    }

    protected virtual void OnOpen() { }
    protected virtual void OnClose() { }
    private void OnDestroy() => AllActiveWindows.Remove(this);

    public static void CloseAllWindows()
    {
        foreach (MenuWindow window in AllActiveWindows.ToList())
            if (window != null) window.Close();
    }
}

// The pause menu: a window holding a page handler whose first page is the main page.
public class PauseMainMenu : MenuWindow
{
    public UIPageHandler pageHandler;
    public PauseMenuMainPage mainPage;

    protected override void OnOpen()
    {
        // The menu always opens on its main page.
        pageHandler.gameObject.SetActive(true);
        foreach (UIPage page in pageHandler.GetComponentsInChildren<UIPage>(true))
            if (page != mainPage) page.gameObject.SetActive(false);
        pageHandler.TransistionToPage(mainPage, new SetActivePageTransistion());
        Cursor.visible = true;
        Cursor.lockState = CursorLockMode.None;
    }

    protected override void OnClose()
    {
        Cursor.visible = false;
        Cursor.lockState = CursorLockMode.Locked;
    }
}

// The pause menu's main page: resume, settings, invite and quit (with a confirm window).
public class PauseMenuMainPage : UIPage
{
    public Button resumeButton;
    [SerializeField] private Button m_settingsButton;
    [SerializeField] private Button m_inviteButton;
    [SerializeField] private Button m_quitButton;
    [SerializeField] private MenuWindow confirmWindow;
    [SerializeField] private Button m_confirmOkButton;
    [SerializeField] private Button m_confirmCancelButton;
    [SerializeField] private LocalizedText confirmText;

    internal void StandInSetup(Button resume, Button settings, Button invite, Button quit, MenuWindow confirm, Button ok, Button cancel, LocalizedText text)
    {
        resumeButton = resume; m_settingsButton = settings; m_inviteButton = invite; m_quitButton = quit;
        confirmWindow = confirm; m_confirmOkButton = ok; m_confirmCancelButton = cancel; confirmText = text;
    }

    PauseMainMenu Menu => GetComponentInParent<PauseMainMenu>(true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        resumeButton.onClick.AddListener(OnResumeClicked);
        m_settingsButton.onClick.AddListener(OnSettingsClicked);
        m_inviteButton.onClick.AddListener(OnInviteClicked);
        m_quitButton.onClick.AddListener(OnQuitClicked);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable()
    {
        // Inviting friends needs an online room.
        if (m_inviteButton != null) m_inviteButton.interactable = PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;
        if (confirmWindow != null && confirmWindow.gameObject.activeSelf) confirmWindow.Close();
    }

    private void OnResumeClicked()
    {
        PauseMainMenu menu = Menu;
        if (menu != null) menu.Close();
    }

    private void OnSettingsClicked() => Debug.Log("[PauseMenu] The settings page is not part of the stand-in.");
    private void OnInviteClicked() => Debug.Log("[PauseMenu] Invite: no online room.");

    // Asks to confirm the quit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnQuitClicked()
    {
        confirmText.SetText("Are you sure you want to quit?");
        SetLabel(m_confirmOkButton, "OK");
        SetLabel(m_confirmCancelButton, "CANCEL");
        m_confirmOkButton.onClick.RemoveAllListeners();
        m_confirmOkButton.onClick.AddListener(Quit);
        m_confirmCancelButton.onClick.RemoveAllListeners();
        m_confirmCancelButton.onClick.AddListener(() => confirmWindow.Close());
        confirmWindow.Open();
    }

    // Leaves the game: everyone's windows close, the room is left and the application quits.
    private void Quit()
    {
        Debug.Log("[PauseMenu] Quitting the game.");
        MenuWindow.CloseAllWindows();
        Application.Quit();
    }

    static void SetLabel(Button button, string text)
    {
        TMP_Text label = button != null ? button.GetComponentInChildren<TMP_Text>(true) : null;
        if (label != null) label.text = text;
    }

    internal bool ConfirmOpen => confirmWindow != null && confirmWindow.isOpen;
    internal void CloseConfirm() { if (confirmWindow != null) confirmWindow.Close(); }
}

// A text whose content comes from the localization table (the stand-in sets it directly).
public class LocalizedText : MonoBehaviour
{
    public string index;
    public TMP_Text tmp;

    public void SetText(string text)
    {
        if (tmp == null) tmp = GetComponent<TMP_Text>();
        if (tmp != null) tmp.text = text;
    }
}

// The scene's UI root. Escape opens the pause menu; with the menu open on its main page Escape closes it (an open
// confirm window closes first); while another page of the menu is showing, that page handles Escape itself.
public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public PauseMainMenu pauseMenu;
    bool mainPageShownLastFrame;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        if (pauseMenu == null || !Input.GetKeyDown(KeyCode.Escape)) return;
        if (!pauseMenu.isOpen) { pauseMenu.Open(); return; }
        PauseMenuMainPage main = pauseMenu.mainPage;
        if (main != null && main.ConfirmOpen) { main.CloseConfirm(); return; }
        if (mainPageShownLastFrame) pauseMenu.Close();
    }

    private void LateUpdate()
    {
        mainPageShownLastFrame = pauseMenu != null && pauseMenu.isOpen && pauseMenu.mainPage != null && pauseMenu.mainPage.gameObject.activeInHierarchy;
    }
}

/*
 * Harmony patches on the pause menu's main page. After both Start and OnEnable, the plugin tries
 * to attach its button, and before OnQuitClicked it may take over the quit.
 */
using HarmonyLib;
using GarreLor;

[HarmonyPatch(typeof(PauseMenuMainPage), "OnEnable")]
internal static class PauseMenuMainPageOnEnablePatch
{
    private static void Postfix(PauseMenuMainPage __instance)
    {
        SaveManagerPlugin.TryAttachPauseMenuButton(__instance);
    }
}

[HarmonyPatch(typeof(PauseMenuMainPage), "OnQuitClicked")]
internal static class PauseMenuMainPageOnQuitClickedPatch
{
    private static bool Prefix(PauseMenuMainPage __instance)
    {
        // A Harmony prefix that returns false skips the original OnQuitClicked, which happens when
        // the plugin reports that it handled the quit itself.
        return !SaveManagerPlugin.TryInterceptPauseQuit(__instance);
    }
}

[HarmonyPatch(typeof(PauseMenuMainPage), "Start")]
internal static class PauseMenuMainPageStartPatch
{
    private static void Postfix(PauseMenuMainPage __instance)
    {
        SaveManagerPlugin.TryAttachPauseMenuButton(__instance);
    }
}

// Start of the SenseCom updater: builds what the SenseComUpdater_Standalone scene holds and runs the Unity stand-in's player.
using UnityEngine;
using UnityEngine.UI;

public static class UpdaterProgram
{
    public static void Main()
    {
        // The scene has to exist before Run, whose frames send OnEnable and Start to each active
        // behaviour and end only once Application.Quit sets quitting.
        BuildScene();
        Player.Run();
    }

    /// <summary>The SenseComUpdater_Standalone scene, each object named after the field it fills.</summary>
    public static SC_AutoUpdater BuildScene()
    {
        var updater = new GameObject("SenseComUpdater").AddComponent<SC_AutoUpdater>();
        // Each name must match a field of the owner exactly, because Wire sets that field by
        // reflection.
        Player.Wire<Text>(updater, "titleTxtElement");
        Player.Wire<Text>(updater, "instrTxtElement");
        var logs = Player.Wire<SC_RollingLogBuffer>(updater, "updateLogs");
        // The Text becomes a child of the log buffer's object, so it shows only while that object
        // is active.
        Player.Wire<Text>(logs, "logText", logs.gameObject);
        var progressBar = Player.Wire<SC_ProgressBar>(updater, "progressBar");
        Player.Wire<Image>(progressBar, "fill", progressBar.gameObject);
        Player.Wire<Text>(updater, "progressText");
        Player.Wire<SC_AnimatedLoadBar>(updater, "loadingBar");
        var restoreMode = Player.Wire<GameObject>(updater, "restoreModeUI");
        // These buttons sit under restoreModeUI, so the console can click them only while that
        // object is active.
        Player.Wire<Button>(updater, "clearPairedBtn", restoreMode);
        Player.Wire<Button>(updater, "disableLegacyButton", restoreMode);
        Player.Wire<Button>(updater, "updateLatestButton", restoreMode);
        var popup = Player.Wire<SC_BleConfirmBox>(updater, "popup");
        Player.Wire<Text>(popup, "popupText", popup.gameObject);
        Player.Wire<Button>(popup, "confirmBtn", popup.gameObject);
        Player.Wire<Button>(popup, "cancelBtn", popup.gameObject);
        Player.Wire<Button>(updater, "gitButton");
        return updater;
    }
}

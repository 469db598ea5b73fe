/*
 * Drives the SenseCom software installation screen. On enable it wires up the buttons, subscribes
 * RefeshUI to SC_VersionInfo.StatusChanged, and starts an online release check if none has run
 * this session. RefeshUI hides every install control, then shows them again based on whether
 * release data exists, whether the running version differs from the latest, and whether official
 * releases can be listed. Both install paths go through LaunchUpdateProcedure. It starts the
 * external updater with this process's ID, mode, install path, branch and tag, then quits one
 * frame later. If the launch fails, the error replaces the release text and the app stays open.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using static SC_Logging;
using Debug = UnityEngine.Debug;

public class SC_SoftwareInstallation : MonoBehaviour {
    [SerializeField] SC_ConnectionSetup sgConnections;
    [Header("UI Elements"), SerializeField] private Button backBtn;
    [SerializeField] private Button installBtn, specificBtn, closeSpecificBtn;
    [SerializeField] private Text releaseTextElement;
    [SerializeField] private GameObject specificInstallGroup, installOverLay;
    [SerializeField] private Button installSpecificBtn;
    [SerializeField] private Dropdown versionDropDown;

    [Header("Keybinds"), SerializeField] KeyCode closeSpecficKey = KeyCode.Escape;

    #region Properties
    /// <summary>
    /// Both properties tolerate an unassigned element: reading gives "" or false, and writing does
    /// nothing.
    /// </summary>
    public string ReleaseText { get => releaseTextElement != null ? releaseTextElement.text : ""; 
        set { if (releaseTextElement != null) releaseTextElement.text = value; } }
    public bool SpecificInstallMenuEnabled { get => specificInstallGroup != null && specificInstallGroup.activeSelf;
        set { if (specificInstallGroup != null) specificInstallGroup.SetActive(value); } }
    #endregion

    /// <summary>Refreshes all the UI elements based on the provided SenseCom version information</summary>
    void RefeshUI() {
        // Everything starts hidden and the dropdown is emptied so each refresh rebuilds from
        // scratch; otherwise repeated StatusChanged events would append duplicate options.
        if (specificBtn != null) specificBtn.gameObject.SetActive(false);
        if (installBtn != null) installBtn.gameObject.SetActive(false);
        if (versionDropDown != null) {
            versionDropDown.gameObject.SetActive(false);
            versionDropDown.ClearOptions();
        }

        // Until the online check finishes there is nothing to compare, so only a waiting message
        // shows; the StatusChanged subscription brings control back here later.
        if (!SC_VersionInfo.CheckedOnlineThisSession) {
            ReleaseText = "Retrieving version info...";
            return;
        }

        // Query latest release
        if (!SC_VersionInfo.GetLatestRelease(out var latest)) {
            ReleaseText = SC_VersionInfo.SenseComUpdateMode() == SC_AutoUpdater.UpdateOperation.UpdateFromBranch
                ? $"No latest release could be dowloaded from {SC_IniVars.SenseComSoftwareBranch}"
                : "No official releases available. This may be because these versions do not support auto-updating...";
            return;
        }

        // Decide whether an update is available
        bool needsUpdate = false;
        // If our own version info cannot be read, needsUpdate stays false and the screen reports
        // the latest version as current. A branch mismatch alone forces an update, e.g. running
        // "dev" while the latest release is on "main".
        if (SC_VersionInfo.TryGetMyVersionInfo(out var mySC, out var myErr)) {
            // Check version info
            needsUpdate = !mySC.BranchName.Equals(latest.Branch) ||
                          !SC_VersionInfo.CompareVersionTags(mySC.SenseComVersion, latest.ReleaseTag);
        }

        // Populate software list for setup users
        if (specificBtn != null && versionDropDown != null && SC_VersionInfo.GetOfficialReleaseCount(out var ct) && ct > 0) {
            specificBtn.gameObject.SetActive(true);

            // get the last Official Releases
            if (SC_VersionInfo.GetLastOfficialReleases(out var releases)) {
                // Build a list of strings from the releases
                var options = new System.Collections.Generic.List<string>(releases.Length);
                // The option order matches the releases array, which SpecificInstallBtnPressed
                // relies on when it indexes releases with the dropdown value.
                foreach (var r in releases)
                    options.Add(r.Title.Length > 0 ? r.Title : r.ReleaseTag);

                // Add them to the dropdown
                versionDropDown.AddOptions(options);
            }

            // Display the dropdown
            versionDropDown.gameObject.SetActive(true);
        }

        // Display relevant UI elements
        string title = latest.Title.Length > 0 ? latest.Title : latest.ReleaseTag;
        // The install button is only revealed here, so it stays hidden whenever no update is
        // needed.
        if (needsUpdate) {
            ReleaseText = $"A new SenseCom update is available:\r\n{title}";
            if (installBtn != null) installBtn.gameObject.SetActive(true);
        } else {
            ReleaseText = $"You are running the latest SenseCom version:\r\n{title}";
        }
    }

    #region Menu Callbacks

    public void BackBtnPressed() {
        // While the specific-version panel is open, Back only closes it; a second press leaves the
        // scene.
        if (SpecificInstallMenuEnabled) SpecificInstallMenuEnabled = false;
        // Go back to main menu by default
        else SC_SceneControl.GoToScene(SC_SceneControl.SCScene.MainMenu);
    }

    public void InstallBtnPressed() {
        SC_AutoUpdater.UpdateOperation mode = SC_VersionInfo.SenseComUpdateMode();
        string branch = SC_IniVars.SenseComSoftwareBranch;
        // Unlike the specific install, no release tag is sent, only the current update mode and
        // the configured branch.
        LaunchUpdateProcedure((int)mode, "", branch);
    }

    /// <summary>
    /// Quitting waits one frame so the current frame, including the overlay activation, completes
    /// before Application.Quit runs.
    /// </summary>
    private System.Collections.IEnumerator QuitInOneFrame() {
        yield return null;  // end of this frame
        Application.Quit();
    }

    public void SpecificBtnPressed() {
        SpecificInstallMenuEnabled = true;
    }

    private void LaunchUpdateProcedure(int mode, string releaseTag, string branch) {
        // On failure the overlay is not shown and no quit is scheduled, so the user sees the error
        // and can retry.
        if (!LaunchExecutable(SC_AutoUpdater.GetUpdaterExePath(), mode, releaseTag, branch, out string error)) {
            ReleaseText = error; 
            return;
        }

        // Show the install overlay
        if (installOverLay != null) installOverLay.SetActive(true);

        // Close the app after we are sure the updater has launched
        StartCoroutine(QuitInOneFrame());
    }

    public void CloseSpecificMenu() {
        SpecificInstallMenuEnabled = false;
    }

    public void SpecificInstallBtnPressed() {
        if (!SC_VersionInfo.GetLastOfficialReleases(out var releases)) return;  // Always return newest release first

        // Guards against the dropdown being out of step with a freshly fetched list, e.g. if the
        // release count changed since the options were filled.
        int idx = versionDropDown.value;
        if (idx < 0 || idx >= releases.Length) return;

        // When installing official builds, always switch back to main branch
        SC_IniVars.SenseComSoftwareBranch = "main";

        // Update the "last dismissed version" so the installation prompt won't apear when first opening
        SC_IniVars.LastDismissedVersionBranch = releases[0].ReleaseTag;

        SC_AutoUpdater.UpdateOperation mode = SC_AutoUpdater.UpdateOperation.Default;
        // Default mode with an explicit tag and the "main" branch, matching the branch setting
        // just saved.
        LaunchUpdateProcedure((int)mode, releases[idx].ReleaseTag, "main");
    }

    /// <summary>Escapes quotes so a value stays a single quoted command line argument</summary>
    private static string EscapeArg(string value) {
        // Null becomes empty, and each quote gains a backslash: a"b becomes a\"b.
        return (value ?? "").Replace("\"", "\\\"");
    }

    /// <summary>
    /// Runs /bin/chmod a+x on the path and blocks until it exits. Any exception is only logged, so
    /// the caller carries on with the launch.
    /// </summary>
    public static void MakeExecutable(string path) {
        // Make the updater executable
        try {
            var chmod = new Process {
                StartInfo = {
                    FileName = "/bin/chmod",
                    Arguments = $"a+x \"{EscapeArg(path)}\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                }
            };
            chmod.Start();
            chmod.WaitForExit();
        } catch (System.Exception) {
            Debug.LogError($"Could not ensure {path} is executable");
            Log($"Could not ensure {path} is executable");
        }
    }

    public static bool LaunchExecutable(string exePath, int mode, string releaseTag, string branch, out string error) {
        MakeExecutable(exePath);

        error = "";
        // Example result: --parentPID 1234 --mode 0 --path "<dataPath>/.." --branch "main" --tag
        // "", where the path is the folder above Application.dataPath with backslashes turned into
        // forward slashes.
        string args = $"--parentPID {Process.GetCurrentProcess().Id}" +
            $" --mode {mode}" +
            $" --path \"{EscapeArg(Path.Combine(Application.dataPath, "..").Replace('\\', '/'))}\"" +
            $" --branch \"{EscapeArg(branch)}\"" +
            $" --tag \"{EscapeArg(releaseTag)}\"";

        Debug.Log(args);

        // chmod has already run by this point, so a missing file is only reported after that
        // attempt.
        if (!File.Exists(exePath)) {
            Debug.LogError($"Executable not found: {exePath}");
            error = $"Executable not found: {exePath}";
            return false;
        }

        // Shell execution is off so exePath is started directly with these arguments and no
        // console window.
        var startInfo = new ProcessStartInfo {
            FileName = exePath,
            Arguments = args,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        try {
            // The Process object is not kept; true means only that the process started.
            Process.Start(startInfo);
            Debug.Log($"Launched: {exePath} {args}");
            return true;
        } catch (System.Exception ex) {
            Debug.LogError($"Failed to start process: {ex.Message}");
            error = $"Failed to start process: {ex.Message}";
        }
        return false;
    }
    #endregion

    // Register button callbacks
    private void OnEnable() {
        if (backBtn != null) backBtn.onClick.AddListener(BackBtnPressed);
        if (installBtn != null) installBtn.onClick.AddListener(InstallBtnPressed);
        if (specificBtn != null) specificBtn.onClick.AddListener(SpecificBtnPressed);
        if (closeSpecificBtn != null) closeSpecificBtn.onClick.AddListener(CloseSpecificMenu);
        if (installSpecificBtn != null) installSpecificBtn.onClick.AddListener(SpecificInstallBtnPressed);

        // Refreshing before subscribing makes the screen reflect current state immediately rather
        // than waiting for the next status change.
        RefeshUI();

        // Refresh whenever the version status changes
        SC_VersionInfo.StatusChanged.AddListener(RefeshUI);

        // If we haven't checked this session, do it now
        if (!SC_VersionInfo.CheckedOnlineThisSession) SC_VersionInfo.CheckForSoftwareReleases();
    }

    // Unregister button callbacks
    private void OnDisable() {
        // Mirrors OnEnable, so repeated enable/disable cycles don't stack duplicate listeners and
        // a disabled screen stops reacting to StatusChanged.
        if (backBtn != null) backBtn.onClick.RemoveListener(BackBtnPressed);
        if (installBtn != null) installBtn.onClick.RemoveListener(InstallBtnPressed);
        if (specificBtn != null) specificBtn.onClick.RemoveListener(SpecificBtnPressed);
        if (closeSpecificBtn != null) closeSpecificBtn.onClick.RemoveListener(CloseSpecificMenu);
        if (installSpecificBtn != null) installSpecificBtn.onClick.RemoveListener(SpecificInstallBtnPressed);
        SC_VersionInfo.StatusChanged.RemoveListener(RefeshUI);
    }

    // Start is called before the first frame update
    void Start() {
        if (installOverLay != null) installOverLay.SetActive(false);

        // Falls back to a scene search when no reference was assigned in the inspector.
        if (sgConnections == null) sgConnections = FindObjectOfType<SC_ConnectionSetup>();

        SpecificInstallMenuEnabled = false;
    }

    private void Update() {
        // This key only closes the specific-version panel; unlike Back, it never leaves the scene.
        if (Input.GetKeyDown(closeSpecficKey)) CloseSpecificMenu();
    }

    private void OnApplicationQuit() {
        // This also runs after QuitInOneFrame's Application.Quit, so the connections are disposed
        // on the update path too.
        if (sgConnections != null)
            sgConnections.DisposeSG();
    }

}

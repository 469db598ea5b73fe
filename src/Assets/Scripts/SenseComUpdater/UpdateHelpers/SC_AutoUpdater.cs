/*
 * Updates a SenseCom installation in place. It reads its target from command-line flags, waits for
 * the calling SenseCom process to exit and downloads a release or branch archive from GitHub. It
 * then replaces the install folder's contents except its update subfolder, rewrites the version
 * info and relaunches SenseCom before quitting itself. Start calls CheckStartupArgs, then either
 * runs WaitForSenseComShutDown, which hands off to StartUpdate, or shows a restore menu whose
 * buttons go through one shared confirmation popup. StartUpdate picks one of three coroutines;
 * each yields to DownloadAndOverride, checks the fileDownloadSuccesful flag it leaves behind and
 * ends with FinishUpdate. All UI writes go through null-guarded properties, so any scene element
 * may be left unassigned.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Application = UnityEngine.Application;
using Debug = UnityEngine.Debug;
using SGCore;
using SGCore.Util;

/// <summary>
/// Downloads a SenseCom release or branch, overrides the local installation with it and re-launches SenseCom.
/// </summary>
public class SC_AutoUpdater : MonoBehaviour
{
    /// <summary>
    /// Scratch folder shared by every download. The zip and its extraction folder inside it are
    /// both named after the tag or branch, so a repeated run for the same target first clears the
    /// leftovers of the last one.
    /// </summary>
    readonly string downloadDirectory = Path.Combine(FileIO.GetSenseGloveCacheDirectory(), "Temp");

    //  Main Reference parameters
    [Header("Base Components")]
    [SerializeField] Text titleTxtElement;
    [SerializeField] Text instrTxtElement;
    /// <summary>
    /// Optional on-screen log. Log also writes every message to the Unity console, so messages are
    /// still recorded when this is unassigned.
    /// </summary>
    [SerializeField] SC_RollingLogBuffer updateLogs;
    [SerializeField] SC_ProgressBar progressBar;
    [SerializeField] Text progressText;
    /// <summary>
    /// Indeterminate loading animation shown while no download percentage is known.
    /// DownloadAndOverride swaps it for progressBar once progress starts reporting.
    /// </summary>
    [SerializeField] SC_AnimatedLoadBar loadingBar;

    [Header("Launching from explorer")]
    [SerializeField] GameObject restoreModeUI;
    /// <summary>
    /// One popup is shared by the three advanced buttons below. Each opening adds its own confirm
    /// and cancel listeners and each close removes them, so only the action that opened it runs on
    /// confirm.
    /// </summary>
    [SerializeField] SC_BleConfirmBox popup;


    [SerializeField] Button gitButton;
    [SerializeField] Button clearPairedBtn;
    [SerializeField] Button disableLegacyButton;
    [SerializeField] Button updateLatestButton;

    // keep the actual name of the update application to listen to command args in UnityBuilder.cs
    public const string updateExeName = "sensecom-update";
    /// <summary>
    /// Subfolder of the SenseCom install that both the cleaning and the copying leave alone. It is
    /// also the folder in which GetUpdaterExePath looks for this updater.
    /// </summary>
    public const string updateFolderName = "update";
    /// <summary>
    /// Set from the mode flag in CheckStartupArgs and read by StartUpdate and
    /// TouchUpVersionInfoFile. It stays Default when no mode is passed.
    /// </summary>
    UpdateOperation operation = UpdateOperation.Default;

    /// <summary>
    /// The integer values are what the mode flag carries, so "--mode 1" selects UpdateFromBranch.
    /// Any other integer is still cast in, and StartUpdate then handles it like Default.
    /// </summary>
    public enum UpdateOperation : int
    {
        Default = 0,
        UpdateFromBranch = 1,
    }

    #region Keys and Variables

    // Startup Keys
    public const string targetKey = "tag";
    /// <summary>
    /// Flags are matched with a "--" prefix, so these keys appear as "--tag", "--mode" and
    /// "--branch". "--path" and "--parentPID" are matched as literals in CheckStartupArgs.
    /// </summary>
    public const string operationsKey = "mode";  //int
    public const string branchKey = "branch";

    // Startup Variables
    string localSenseComVersion = "";
    /// <summary>
    /// Empty means the latest release. Otherwise StartUpdateSpecific fetches this tag, adding a
    /// leading "v" if it is missing.
    /// </summary>
    string targetSenseComVersion = "";
    /// <summary>
    /// Process id of the SenseCom instance to wait for; -1 means none was given and no waiting is
    /// done.
    /// </summary>
    int sensecomLaunchID = -1;
    /// <summary>
    /// Folder of the SenseCom install being replaced. It is empty until filled from the path flag
    /// or, in restore mode, from the folder two levels above the player's data folder.
    /// </summary>
    string updateDirectory = "";
    string updateFromBranch = "";

    #endregion


    #region Properties

    /// <summary>
    /// Reading reports false when no loading bar is assigned, and writing is then ignored.
    /// </summary>
    public bool LoadingBarEnabled
    {
        get
        {
            return loadingBar != null && loadingBar.gameObject.activeSelf;
        }
        set { if (loadingBar != null) { loadingBar.gameObject.SetActive(value); } }
    }


    //-------------------------- Text properties -----------------------------------//

    public string TitleText
    {
        get
        {
            if (titleTxtElement != null) { return titleTxtElement.text; }
            else { return string.Empty; }
        }
        set { if (titleTxtElement != null) { titleTxtElement.text = value; } }
    }

    public string InstructionsText
    {
        get
        {
            if (instrTxtElement != null) { return instrTxtElement.text; }
            else { return string.Empty; }
        }
        set { if (instrTxtElement != null) instrTxtElement.text = value; }
    }

    public string ProgressText
    {
        get
        {
            if (progressText != null) { return progressText.text; }
            else { return string.Empty; }
        }
        set
        {
            if (progressText != null) { progressText.text = value; }
        }
    }

    /// <summary>
    /// Shows or hides the shared popup and sets its text in one call, and does nothing when no
    /// popup is assigned. The button handlers return early on a null popup for the same reason,
    /// before adding any listeners.
    /// </summary>
    public void SetPopup(bool enabled, string text)
    {
        if (popup != null)
        {
            popup.gameObject.SetActive(enabled);
            popup.PopupText = text;
        }
    }

    #endregion

    #region Gathering directory or path information

    /// <summary>
    /// Resolves the relative update folder against the process's current directory, not against
    /// this executable's location, so the result depends on the directory the process was started
    /// from.
    /// </summary>
    public static string GetUpdaterExePath()
    {
        return Path.GetFullPath(Path.Combine(updateFolderName, GetUpdaterExeName()));
    }


    /// <summary>
    /// Example: returns "sensecom-update.x86_64".
    /// </summary>
    public static string GetUpdaterExeName()
    {
        return updateExeName + ".x86_64"; // Don't use extensions, not all OSs require this. furthermore, exe's for executables can only be added at compile, so I'll try extension-less executables
    }

    public static string GetSenseComExeName()
    {
        return "SenseCom.x86_64"; // Don't use extensions, not all OSs require this. furthermore, exe's for executables can only be added at compile, so I'll try extension-less executables
    }

    /// <summary>
    /// Path.GetFullPath throws on an empty string. The update coroutines call this after Start has
    /// set updateDirectory from the path flag or from the parent SenseCom folder.
    /// </summary>
    public string GetSenseComFolder()
    {
        return Path.GetFullPath(updateDirectory);
    }

    #endregion

    #region Progress Bar visualisations


    /// <summary>
    /// Sets the value of the Progress bar, if enabled
    /// </summary>
    /// <param name="value01"></param>
    public void SetProgressBarValue(float value01)
    {
        Mathf.Clamp01(value01);
        if (progressBar != null)
        {
            progressBar.SetControlValue(value01);
        }
        // Example: 0.456 becomes 45.6, rounds to 46 and shows as "46%". The text is updated even
        // when no progress bar is assigned.
        float percentage = Mathf.RoundToInt(value01 * 100f);
        ProgressText = string.Format("{0}%", percentage);
    }


    public void SetProgressBarEnabled(bool enabled)
    {
        if (progressBar != null)
        {
            progressBar.gameObject.SetActive(enabled);
        }
    }

    #endregion

    #region Generic Helpers

    /// <summary>
    /// Mirrors each message to the Unity console and, if it is assigned, to the on-screen rolling
    /// log.
    /// </summary>
    public void Log(string message)
    {
        Debug.Log(message);
        if (updateLogs == null) { return; }
        updateLogs.Log(message);
    }


    /// <summary>
    /// Removes all files and subfolders in a given directory, except for one file.
    /// </summary>
    /// <param name="directoryPath"></param>
    /// <param name="exceptFileName"></param>
    public static void CleanDirectory(string directoryPath, string exceptFileName)
    {
        // First, delete all files in all folders. Then, delete all empty folders.

        foreach (string file in Directory.GetFiles(directoryPath, "*", SearchOption.AllDirectories))
        {
            // The check compares bare file names, so a file with that name is kept in every
            // subfolder, not only the root. Passing "" keeps nothing, since no file has an empty
            // name.
            if (Path.GetFileName(file) != exceptFileName)
            {
                try
                {
                    // A file that fails to delete is logged and skipped. The folder holding it
                    // then stays non-empty, so the empty-folder pass below leaves that folder in
                    // place too.
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    Debug.LogError("Failed to delete file " + file + ": " + ex.Message);
                }
            }
        }

        // deepest folders first, so their parents are empty by the time we reach them
        string[] subfolders = Directory.GetDirectories(directoryPath, "*", SearchOption.AllDirectories);
        Array.Reverse(subfolders);
        foreach (string subfolder in subfolders)
        {
            try
            {
                // Only folders that are already empty are deleted. The Exists check covers a
                // folder removed earlier in the loop, and the recursive flag has nothing beyond
                // the folder itself to remove.
                if (Directory.Exists(subfolder) && Directory.GetFileSystemEntries(subfolder).Length == 0)
                {
                    Directory.Delete(subfolder, true);
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("Failed to delete directory " + subfolder + ": " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Unlike CleanDirectory, this works on the top level only. Every root file is deleted, and
    /// every direct subfolder is deleted recursively except the one matching keepSubfolder. A
    /// missing targetDir only produces a warning.
    /// </summary>
    public static void CleanDirectory_KeepFolder(string targetDir, string keepSubfolder)
    {
        if (!Directory.Exists(targetDir))
        {
            Debug.LogWarning("Directory does not exist: " + targetDir);
            return;
        }

        // Normalize for comparison
        string normalizedKeepFolder = Path.GetFullPath(Path.Combine(targetDir, keepSubfolder.Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));


        // Delete all files in the root directory
        foreach (string file in Directory.GetFiles(targetDir))
        {
            try
            {
                File.Delete(file);
            }
            catch (System.SystemException e)
            {
                Debug.LogError("Could not delete " + file);
                Debug.LogError(e.Message);
            }
        }

        // Delete all subdirectories except the preserved one
        foreach (string dir in Directory.GetDirectories(targetDir))
        {
            string normalizedDir = Path.GetFullPath(dir);
            // Both sides have been through Path.GetFullPath, but the comparison is still a plain
            // string match, so the paths must be written identically to count as the kept folder.
            if (normalizedDir == normalizedKeepFolder)
            {
                Debug.Log("Skipping preserved folder: " + keepSubfolder);
                continue;
            }

            try
            {
                // Failures are logged per folder and the loop carries on with the next one.
                Directory.Delete(normalizedDir, recursive: true);
            }
            catch (System.SystemException e)
            {
                Debug.LogError("Could not delete " + normalizedDir);
                Debug.LogError(e.Message);
            }
        }

        Debug.Log("Cleaned directory: " + targetDir + ", kept: " + keepSubfolder);
    }

    /// <summary>
    /// Mirrors sourceDir's tree under destDir by recursion, creating folders as needed; a missing
    /// source is logged and nothing is copied. File.Copy exceptions are not caught here. With
    /// overwrite false, an existing destination file makes File.Copy throw.
    /// </summary>
    public static void CopyDirectory(string sourceDir, string destDir, bool overwrite = true)
    {
        // Check if source directory exists
        if (!Directory.Exists(sourceDir))
        {
            Debug.LogError("Source directory does not exist: " + sourceDir);
            return;
        }

        // Create destination directory if it doesn't exist
        if (!Directory.Exists(destDir))
        {
            Directory.CreateDirectory(destDir);

        }

        // Copy all files from source to destination
        string[] files = Directory.GetFiles(sourceDir);
        foreach (string file in files)
        {
            // Get just the filename and create destination path
            string fileName = Path.GetFileName(file);
            string destFile = Path.Combine(destDir, fileName);

            // Copy the file
            File.Copy(file, destFile, overwrite);
        }

        // Get all subdirectories (directly under the source dir)
        string[] dirs = Directory.GetDirectories(sourceDir);
        foreach (string dir in dirs)
        {
            // Get just the directory name
            string dirName = Path.GetFileName(dir);
            string destSubDir = Path.Combine(destDir, dirName);

            // Recursively copy the directory
            CopyDirectory(dir, destSubDir, overwrite);
        }

    }


    /// <summary>
    /// Copies like CopyDirectory but always overwrites and leaves out one direct subfolder of
    /// sourceDir. The recursive call passes "" as the skip name, which resolves to the subfolder's
    /// own path. No child can equal its parent, so nothing is skipped below the top level.
    /// </summary>
    public static void CopyDirectory_SkipFolder(string sourceDir, string targetDir, string skipSubfolder)
    {
        if (!Directory.Exists(sourceDir))
        {
            Debug.LogError("Source directory does not exist: " + sourceDir);
            return;
        }

        if (!Directory.Exists(targetDir))
        {
            Directory.CreateDirectory(targetDir);
        }

        // Normalize the full path of the subfolder to skip
        string skipFullPath = Path.GetFullPath(Path.Combine(sourceDir, skipSubfolder.Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));

        // Copy files in the current directory
        foreach (string file in Directory.GetFiles(sourceDir))
        {
            string destFile = Path.Combine(targetDir, Path.GetFileName(file));
            File.Copy(file, destFile, true);
        }

        // Copy subdirectories, skipping the one we don't want (directly under the source dir)
        foreach (string subDir in Directory.GetDirectories(sourceDir))
        {
            string normalizedSubDir = Path.GetFullPath(subDir);

            if (normalizedSubDir == skipFullPath)
            {
                Debug.Log("Skipping folder: " + skipSubfolder);
                continue;
            }

            string newTargetDir = Path.Combine(targetDir, Path.GetFileName(subDir));
            CopyDirectory_SkipFolder(normalizedSubDir, newTargetDir, "");
        }
    }

    /// <summary>
    /// Marks the file executable, then starts it through the shell with its own folder as working
    /// directory, so relative paths in the launched program resolve next to it. It returns true as
    /// soon as the process starts, not when that program succeeds. Any exception, including a
    /// missing file, is logged and gives false.
    /// </summary>
    public static bool LaunchExecutable(string exePath, string args = "")
    {
        try
        {
            // Ensure the file has execute permissions
            SC_SoftwareInstallation.MakeExecutable(exePath);

            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = args,
                UseShellExecute = true,
                CreateNoWindow = false,
                WorkingDirectory = System.IO.Path.GetDirectoryName(exePath)
            };

            Process.Start(startInfo);

            return true;
        } catch (Exception e)
        {
            Debug.LogError("Failed to launch " + exePath + ": " + e.Message);
        }

        return false;
    }

    /// <summary>
    /// Returns the single scene asset path that makes up the updater.
    /// </summary>
    public static string[] GetUpdaterScenes()
    {
        return new string[] { "Assets/Scenes/SenseComUpdater_Standalone.unity" };
    }

    #endregion

    #region Updating SenseCom

    /// <summary>
    /// Asks the GitHub releases API for the newest release and takes its tag_name and zipball_url.
    /// It then downloads and overrides, writes the version info and relaunches. The User-Agent
    /// header is set because the GitHub API rejects requests without one. A failure before the
    /// download ends the coroutine with a message.
    /// </summary>
    private IEnumerator StartUpdateLatest()

    {
        SetProgressBarEnabled(false);
        // Captured once before any yield, so the download, the version file and the relaunch all
        // use the same folder.
        string oldDirectory = GetSenseComFolder();

        InstructionsText = "Updating SenseCom to the latest online version. This may take a few minutes...";
        Log("Updating SenseCom " + (localSenseComVersion.Length > 0 ? "version "+ localSenseComVersion + " " : "") + " to latest online version");
        // Waiting one frame lets the UI draw the new instruction text before the request is sent.
        yield return null;

        string apiUrl = "https://api.github.com/repos/ExampleOrg/SenseCom/releases/latest";
        UnityWebRequest request = UnityWebRequest.Get(apiUrl);
        request.SetRequestHeader("User-Agent", "UnityApp");
        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError("GitHub API error: " + request.error);
            InstructionsText = "GitHub API error: " + request.error;
            yield break;
        }

        // Parse JSON
        JObject json = JObject.Parse(request.downloadHandler.text);

        // Extract values
        string releaseTag = json.Value<string>("tag_name");
        string downloadUrl = json["zipball_url"]?.ToString();

        // The rest is the same as StartUpdate(string, string)
        if (string.IsNullOrEmpty(downloadUrl))
        {
            Log("No valid download URL found.");
            yield break;
        }

        // download & override
        yield return DownloadAndOverride(downloadUrl, releaseTag, oldDirectory);

        // DownloadAndOverride reports through the fileDownloadSuccesful field rather than a return
        // value. The field is reset to false at the start of each run and set true only after the
        // copy, so it must be read right after the yield returns.
        if (!fileDownloadSuccesful)
        {
            Log("Something went wrong while downloading / extracting. Update not applied");
            InstructionsText = "Something went wrong while downloading / extracting. Update not applied";
            yield break;
        }

        // Release updates record the branch as "main", whatever branch was installed before.
        TouchUpVersionInfoFile(oldDirectory, releaseTag, operation, "main");

        // cleanup, and launch a new version
        yield return FinishUpdate(oldDirectory);
    }



    /// <summary>
    /// Same flow as StartUpdateLatest, but for the one tag given on the command line, fetched from
    /// the releases-by-tag endpoint. A tag that does not exist shows up as a failed request.
    /// </summary>
    private IEnumerator StartUpdateSpecific()
    {
        SetProgressBarEnabled(false);
        string oldDirectory = GetSenseComFolder();
        InstructionsText = "Updating SenseCom to version " + targetSenseComVersion + ". This may take a few minutes...";
        Log("Attempting to update SenseCom " + (localSenseComVersion.Length > 0 ? "version " + localSenseComVersion + " " : "") + " to version " + targetSenseComVersion);
        yield return null;

        Log("Checking online for this particular version...");
        string releaseTag = targetSenseComVersion;
        // Example: a target of "1.2.0" becomes "v1.2.0", while "v1.2.0" is used as it is.
        if (!releaseTag.StartsWith('v')) { releaseTag = "v" + releaseTag; }
        string specificApiUrl = "https://api.github.com/repos/ExampleOrg/SenseCom/releases/tags/" + releaseTag;
        UnityWebRequest request = UnityWebRequest.Get(specificApiUrl);
        request.SetRequestHeader("User-Agent", "UnityApp");
        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            Log("GitHub API error: " + request.error);
            Log("Target release " + releaseTag + " does not exist on Github!");
            InstructionsText = "Target release " + releaseTag + " does not exist on Github! Update could not be applied";
            yield break;
        }

        // Parse JSON
        JObject json = JObject.Parse(request.downloadHandler.text);

        // Extract values
        string downloadUrl = json["zipball_url"]?.ToString();

        // The rest is the same as StartUpdate(string, string)
        if (string.IsNullOrEmpty(downloadUrl))
        {
            Log("No valid download URL found.");
            InstructionsText = "No valid download URL found. Update could not be applied";
            yield break;
        }

        LoadingBarEnabled = true;
        yield return DownloadAndOverride(downloadUrl, releaseTag, oldDirectory);

        if (!fileDownloadSuccesful) {
            Log("Something went wrong while downloading / extracting. Update not applied");
            InstructionsText = "Something went wrong while downloading / extracting. Update not applied";
            yield break;
        }

        // try to set the target SenseComVersionInfo
        TouchUpVersionInfoFile(oldDirectory, releaseTag, operation, "main");
        // cleanup, and launch a new version
        yield return FinishUpdate(oldDirectory);
    }


    /// <summary>
    /// Written only by DownloadAndOverride and read by the three update coroutines after they yield
    /// to it.
    /// </summary>
    private bool fileDownloadSuccesful = false;

    /// <summary>
    /// Downloads the archive into the temp folder and extracts it. It then replaces the contents of
    /// senseComDir with the Linux/SenseCom_Linux_Latest folder found under the archive's first
    /// top-level folder. The update subfolder survives on both sides: it is kept when cleaning and
    /// skipped when copying. fileDownloadSuccesful becomes true only after the copy returns; a
    /// failed download, an archive without folders or a missing Linux build all leave it false.
    /// </summary>
    private IEnumerator DownloadAndOverride(string downloadUrl, string tagName, string senseComDir)
    {
        fileDownloadSuccesful = false;

        string fileName = "SenseCom-" + tagName + ".zip";
        string zipPath = Path.Combine(downloadDirectory, fileName);

        if (!Directory.Exists(downloadDirectory))
        {
            Directory.CreateDirectory(downloadDirectory);
        }
        else
        {
            // Removes a zip left from an earlier run with the same tag, since DownloadHandlerFile
            // writes to this exact path.
            if (File.Exists(zipPath)) { File.Delete(zipPath); }
        }


        // Download the zip file
        LoadingBarEnabled = true;
        ProgressText = "Downloading & Extracting...";
        Log("Downloading " + fileName + " from " + downloadUrl);
        using (UnityWebRequest dl = new UnityWebRequest(downloadUrl, UnityWebRequest.kHttpVerbGET))
        {
            // Streams the response body straight to disk instead of holding it in memory.
            dl.downloadHandler = new DownloadHandlerFile(zipPath);

            UnityWebRequestAsyncOperation operation = dl.SendWebRequest();
            // Polls once per frame instead of yielding on the request itself, so the progress UI
            // can be refreshed while the request runs.
            while (!operation.isDone)
            {
                // Percentage mode starts once progress reaches 0.0001 of the file; before that,
                // the text shows megabytes received. Example: 5,242,880 bytes divided by 1,048,576
                // shows "Downloaded: 5 MB".
                if ((dl.downloadProgress * 100) >= 0.01f)
                {
                    SetProgressBarEnabled(true);
                    LoadingBarEnabled = false;
                    SetProgressBarValue(dl.downloadProgress);
                }
                else
                {
                    ProgressText = string.Format("Downloaded: {0:F0} MB", dl.downloadedBytes / (1024f * 1024f));
                }
                yield return null;
            }
            LoadingBarEnabled = false;
            ProgressText = "";

            // On failure the flag keeps the false value set at the start, so the caller shows its
            // own error message.
            if (dl.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("Download failed: " + dl.error);
                Log("Could not download " + downloadUrl + ". Most likely, the branch does not exist...");
                SetProgressBarEnabled(false);
                LoadingBarEnabled = false;
                yield break;
            }
            Debug.Log("Download complete! File saved to " + zipPath);
            dl.Dispose();
        }
        SetProgressBarEnabled(false);
        LoadingBarEnabled = false;
        InstructionsText = "Extracing files...";
        yield return null;

        Log(" Saved " + fileName + " to: " + zipPath);

        // Extract it
        string extractPath = Path.Combine(downloadDirectory, "SenseCom-" + tagName);
        // ExtractToDirectory fails when a file it writes already exists, so any earlier extraction
        // for this tag is removed and the folder recreated empty.
        if (Directory.Exists(extractPath))
        {
            Directory.Delete(extractPath, true);
        }
        Directory.CreateDirectory(extractPath);

        ZipFile.ExtractToDirectory(zipPath, extractPath);
        Log("Extracted to: " + extractPath);

        // ZipFile strips the root folder automatically in some OSes (like Windows),
        // but GitHub zipballs always contain a subdirectory, so we manually find it.
        string[] subdirs = Directory.GetDirectories(extractPath);
        if (subdirs.Length == 0)
        {
            Log("No subfolders found in " + extractPath);
        }
        else {
            // Example: for a top folder named Repo-v1.2.0, the build is looked for at
            // Repo-v1.2.0/Linux/SenseCom_Linux_Latest. Any further top-level folders are ignored.
            string latestOsFolder = subdirs[0];
            latestOsFolder = Path.Combine(latestOsFolder, "Linux");
            latestOsFolder = Path.Combine(latestOsFolder, "SenseCom_Linux_Latest");

            if (!Directory.Exists(latestOsFolder))
            {
                Log("No SenseCom release found in " + latestOsFolder);
                // Stopping here leaves fileDownloadSuccesful false and the install untouched,
                // since nothing has been cleaned yet.
                yield break;
            }

            Log("Overriding " + latestOsFolder + " onto " + senseComDir);

            // Remove everything in the app folder except the /update/ folder, then copy stuff over except /update/.
            CleanDirectory_KeepFolder(senseComDir, updateFolderName);
            CopyDirectory_SkipFolder(latestOsFolder, senseComDir, updateFolderName);

            // cleanup downloads
            Log("Cleaning directories...");
            // Cleanup errors are only logged. The update has already been applied at this point,
            // so the flag is still set to true below.
            try
            {
                CleanDirectory(extractPath, "");
                Directory.Delete(extractPath); // ... + update folder
                File.Delete(zipPath); // ... + the zipfile
            }
            catch (Exception e)
            {
                Log("Could not clean up update assets: " + e.Message);
            }
            fileDownloadSuccesful = true;
        }
    }

    /// <summary>
    /// Launches the SenseCom executable from the updated folder. On success it waits 2.5 seconds so
    /// the thank-you text stays visible, then quits this updater. If the launch fails, the updater
    /// stays open and shows manual instructions.
    /// </summary>
    private IEnumerator FinishUpdate(string sensecomDir)
    {
        LoadingBarEnabled = false;
        InstructionsText = "Update complete! Re-launching SenseCom...";
        Log("Re-Launch SenseCom Executable (and quit myself in X seconds....");

        string SenseComExePath = Path.Combine(sensecomDir, GetSenseComExeName());
        bool launchSucceeded = LaunchExecutable(SenseComExePath);
        if (!launchSucceeded)
        {
            Log("Could not launch " + SenseComExePath + ". Please close this executable, and try to manually launch SenseCom. If that fails, please try a manual download fromo github.com/ExampleOrg/SenseCom");
            InstructionsText = "Could not launch " + SenseComExePath + ". Please close this executable, and try to manually launch SenseCom. If that fails, please try a manual download fromo github.com/ExampleOrg/SenseCom";
            yield break;
        }
        Log("Launched new SenseCom Release. Thank you for updating to the latest version :]");
        InstructionsText = "Thank you for updating to the latest version :]";
        yield return new WaitForSeconds(2.5f);
        Application.Quit();
    }

    /// <summary>
    /// Downloads the branch head as an archive, using the branch name in place of the tag in the
    /// file and folder names. After a successful override it keeps the installed version number and
    /// records the new branch. If no version info can be read, a new one with an empty version is
    /// saved.
    /// </summary>
    private IEnumerator StartUpdateBranch()
    {
        string oldDirectory = GetSenseComFolder();

        InstructionsText = "Updating SenseCom to latest " + updateFromBranch + " version. This may take a few minutes...";
        SetProgressBarEnabled(false);
        Log("Updating SenseCom " + (localSenseComVersion.Length > 0 ? "version " + localSenseComVersion + " " : "") + " to latest " + updateFromBranch + " version");
        yield return null;
        // Example: branch "dev" gives a URL ending in archive/refs/heads/dev.zip.
        string downloadUrl = "https://github.com/ExampleOrg/SenseCom/archive/refs/heads/" + updateFromBranch + ".zip";
        // since this is a branch version, we aren't going authenticate file versions at all. 
        yield return DownloadAndOverride(downloadUrl, updateFromBranch, oldDirectory);

        if (!fileDownloadSuccesful)
        {
            Log("Something went wrong while downloading / extracting. Update not applied");
            InstructionsText = "Something went wrong while downloading / extracting. Update not applied";
            yield break;
        }

        // replace the info files' branch name
        if (SC_VersionInfo.TryGetVersionInfo(oldDirectory, out var info, out var error))
        {
            info.BranchName = updateFromBranch;
            SC_VersionInfo.SaveVersionInfo(info, oldDirectory);
        }
        else {
            SC_VersionInfo.SaveVersionInfo(new SenseComVersionInfo("", updateFromBranch), oldDirectory);
        }

        // cleanup, and launch a new version
        yield return FinishUpdate(oldDirectory);
    }

    /// <summary>
    /// For Default, saves a new info with the given tag and branch "main" to versionInfo.txt,
    /// whatever branch argument was passed. For UpdateFromBranch, it keeps any existing version and
    /// only sets the branch. Any other operation value writes nothing.
    /// </summary>
    static void TouchUpVersionInfoFile(string sensecomDirectory, string releaseTag, UpdateOperation operation, string branch)
    {
        if (operation == UpdateOperation.Default)
        {
            SenseComVersionInfo info = new SenseComVersionInfo(releaseTag, "main"); // create a valid info txt
            FileIO.SaveTxtFile(sensecomDirectory, "versionInfo.txt", new string[] { info.ToJSONString() }, false); // save it
            return;
        }
        else if (operation == UpdateOperation.UpdateFromBranch)
        {
            // try to get the branch info (will have been stored with download and override)
            if (SC_VersionInfo.TryGetVersionInfo(sensecomDirectory, out var info, out var error))
            {
                info.BranchName = branch;
                SC_VersionInfo.SaveVersionInfo(info, sensecomDirectory);
            }
            else {
                SC_VersionInfo.SaveVersionInfo(new SenseComVersionInfo("", branch), sensecomDirectory);

            }
        }
    }

    #endregion

    #region  Startup Steps

    /// <summary>
    /// Scans the command line for flag and value pairs, taking a value only if it exists and does
    /// not itself start with "--". A later repeat of a flag overwrites an earlier one, and unknown
    /// arguments are ignored. Example: "--mode 1 --branch dev --path ../" gives UpdateFromBranch,
    /// branch "dev" and a relative install folder.
    /// </summary>
    void CheckStartupArgs()
    {
        string[] commandline = Environment.GetCommandLineArgs();
        int updateMode = 0; // default mode (OS determined download)
        string targetTag = ""; // default
        string directory = "";
        int launchID = -1; // -1 is "unused".
        string branchName = "";

        for (int i = 0; i < commandline.Length; i++)
        {
            if (commandline[i] == "--" + operationsKey && i + 1 < commandline.Length && !commandline[i + 1].StartsWith("--"))
            {
                if (int.TryParse(commandline[i + 1], out int _updateMode))
                {
                    if (!commandline[i + 1].StartsWith("--")) { updateMode = _updateMode; }
                }
            }
            else if (commandline[i] == "--" + targetKey && i + 1 < commandline.Length && !commandline[i + 1].StartsWith("--"))
            {
                targetTag = commandline[i + 1];
            }
            else if (commandline[i] == "--parentPID" && i + 1 < commandline.Length && !commandline[i + 1].StartsWith("--"))
            {
                // int.TryParse writes 0 on failure, so an unreadable parentPID value gives 0
                // rather than -1.
                int.TryParse(commandline[i + 1], out launchID);
            }
            else if (commandline[i] == "--path" && i + 1 < commandline.Length && !commandline[i + 1].StartsWith("--"))
            {
                directory = commandline[i + 1];
            }
            else if (commandline[i] == "--" + branchKey && i + 1 < commandline.Length && !commandline[i + 1].StartsWith("--"))
            {
                branchName = commandline[i + 1];
            }
        }

        Log("Parsed mode = " + updateMode + ", tag = \"" + targetTag + "\", parentPID = \"" + launchID + "\", path = \"" + directory + "\", branch = \"" + branchName + "\"");

        // Physically act upon these variables
        operation = (UpdateOperation)updateMode;
        targetSenseComVersion = targetTag;
        updateDirectory = directory;
        sensecomLaunchID = launchID;
        updateFromBranch = branchName;
    }

    /// <summary>
    /// This function assumes you have the updater application in a folder directly adjacent to SenseCom.x86_64
    /// </summary>
    /// <returns></returns>
    public string GetParentSenseComPath()
    {
        // Example: for an updater in SenseCom/update, Application.dataPath is the _Data folder
        // inside update. Two levels up is SenseCom, so the result is SenseCom/SenseCom.x86_64.
        return Path.Combine(Path.GetFullPath(Path.Combine(Application.dataPath, "..", "..")), GetSenseComExeName());
    }

    #endregion Startup

    #region UI Controls

    private void GoToGit()
    {
        Application.OpenURL("https://github.com/ExampleOrg/SenseCom");
    }

    #region Advanced Fix Buttons

    /// <summary>
    /// Opens the popup with wording that depends on whether any paired devices are listed, then
    /// waits for confirm or cancel. With no popup assigned the button does nothing.
    /// </summary>
    void ClearPairedClicked()
    {
        if (popup == null) { return; }
        if (SG.Util.SG_PairingList.GetValidDeviceCount() > 0)
        {
            SetPopup(true, "This will clear the list of BLE Devices that SenseCom is paired with. It may help resolve startup issues in case you have many devices paired.");
        }
        else
        {
            SetPopup(true, "This will clear the list of BLE Devices that SenseCom is paired with. However, it seems your list is already empty. Thsi action will likely have no effect.");
        }
        popup.ConfirmClicked.AddListener(ClearPairedConfirm);
        popup.CanceledClicked.AddListener(ClearPairedCancelled);
    }
    void ClearPairedConfirm()
    {
        SG.Util.SG_PairingList.ClearPairingList();
        // Cancel is reused after confirming, so the listeners are removed and the popup hidden in
        // one place.
        ClearPairedCancelled();
    }
    void ClearPairedCancelled()
    {
        // Removing both listeners on either outcome keeps them from stacking up across repeated
        // openings, where one confirm would otherwise run the action several times.
        popup.ConfirmClicked.RemoveListener(ClearPairedConfirm);
        popup.CanceledClicked.RemoveListener(ClearPairedCancelled);
        SetPopup(false, "");
    }



    void DisableLegacyBtnClicked()
    {
        if (popup == null) { return; }
        if (SC_IniVars.SerialConnectionsEnabled)
        {
            SetPopup(true, "This will disable Legacy (serial) connections, making your SenseCom only connect to BLE devices. This could help resolve any crahes on startup, and/or improve the speed of connections.");
        }
        else
        {
            SetPopup(true, "This will disable Legacy (serial) connections, making your SenseCom only connect to BLE devices. Yours are already disabled, so this action will likely have no effect.");
        }
        popup.ConfirmClicked.AddListener(DisableLegacyConfirm);
        popup.CanceledClicked.AddListener(DisableLegacyCancel);
    }
    void DisableLegacyConfirm()
    {
        SC_IniVars.SerialConnectionsEnabled = false;
        DisableLegacyCancel();
    }
    void DisableLegacyCancel()
    {
        // Unlike ClearPairedCancelled, this hides the popup directly and leaves its text in place.
        popup.gameObject.SetActive(false);
        popup.ConfirmClicked.RemoveListener(DisableLegacyConfirm);
        popup.CanceledClicked.RemoveListener(DisableLegacyCancel);
    }

    void UpdateLatestClicked()
    {
        if (popup == null) { return; }
        SetPopup(true, "This will update your SenseCom to the latest stable, online version. This will require an active internet connection. If this update fails to repair your SenseCom, we recommend checking out the SenseCom Git page instead.");

        popup.ConfirmClicked.AddListener(UpdateLatestConfirm);
        popup.CanceledClicked.AddListener(UpdateLatestCancel);
    }
    void UpdateLatestConfirm()
    {
        // Listeners are removed first and the restore menu is hidden. The update then runs against
        // the updateDirectory that Start derived from the parent folder.
        UpdateLatestCancel();
        restoreModeUI.SetActive(false);
        StartCoroutine(StartUpdateLatest());
    }
    void UpdateLatestCancel()
    {
        popup.gameObject.SetActive(false);
        popup.ConfirmClicked.RemoveListener(UpdateLatestConfirm);
        popup.CanceledClicked.RemoveListener(UpdateLatestCancel);
    }
    #endregion

    /// <summary>
    /// Paired with OnDisable, so each listener is added once per enable and does not stack when the
    /// object is toggled.
    /// </summary>
    void OnEnable()
    {
        if (gitButton != null) { gitButton.onClick.AddListener(GoToGit); }
        if (clearPairedBtn != null) { clearPairedBtn.onClick.AddListener(ClearPairedClicked); }
        if (disableLegacyButton != null) { disableLegacyButton.onClick.AddListener(DisableLegacyBtnClicked); }
        if (updateLatestButton != null) { updateLatestButton.onClick.AddListener(UpdateLatestClicked); }
    }
    void OnDisable()
    {
        if (gitButton != null) { gitButton.onClick.RemoveListener(GoToGit); }
        if (clearPairedBtn != null) { clearPairedBtn.onClick.RemoveListener(ClearPairedClicked); }
        if (disableLegacyButton != null) { disableLegacyButton.onClick.RemoveListener(DisableLegacyBtnClicked); }
        if (updateLatestButton != null) { updateLatestButton.onClick.RemoveListener(UpdateLatestClicked); }
    }

    #endregion

    #region Actual Start-up

    /// <summary>
    /// Parses the arguments, hides the optional UI, then picks a path. With a path flag it waits
    /// for the calling SenseCom and updates. Without one it looks for SenseCom two levels above its
    /// data folder, then shows the restore menu if found or the download prompt if not.
    /// </summary>
    void Start()
    {
        InstructionsText = "Setting up...";
        ProgressText = "";

        CheckStartupArgs();

        if (restoreModeUI != null) { restoreModeUI.SetActive(false); }

        if (gitButton != null) { gitButton.gameObject.SetActive(false); }

        TitleText = "SenseCom Update";
        SetPopup(false, "");
        SetProgressBarEnabled(false);
        LoadingBarEnabled = false;

        // With a path argument the update starts on its own after the wait, and no menu is shown.
        if (updateDirectory.Length > 0)
        {
            StartCoroutine(WaitForSenseComShutDown());
        }
        else
        {
            Log("No \"path\" argument given for SenseCom. This is common when you launch the executable by itself.");

            // Check whether we're within the updater folder. If so, show a prompt to restore mode.
            string parentSCPath = GetParentSenseComPath();
            Log(parentSCPath);
            if (!File.Exists(parentSCPath))
            {
                InstructionsText = "This Updater is not meant to be run standalone like this. Please install the latest SenseCom version from https://github.com/ExampleOrg/SenseCom";

                Log("Not inside a valid folder. Showing button to download.");
                if (gitButton != null)
                {
                    gitButton.gameObject.SetActive(true);
                    // With no Git button assigned, only the instruction text explains what to do;
                    // nothing else follows in either case.
                    return;
                }

            }
            else
            {
                // Restore mode updates the install that this updater sits inside.
                updateDirectory = Path.GetDirectoryName(parentSCPath);

                InstructionsText = "What would you like to do?";

                if (restoreModeUI != null) { restoreModeUI.SetActive(true); }
            }
        }
    }

    /// <summary>
    /// Polls every half second until the process with the given id exits, then calls StartUpdate.
    /// If no id was given, or GetProcessById throws because no such process is found, the update
    /// starts at once.
    /// </summary>
    IEnumerator WaitForSenseComShutDown()
    {
        if (sensecomLaunchID > -1)
        {
            Process parent = null;
            try
            {
                parent = Process.GetProcessById(sensecomLaunchID);
            }
            catch
            {
                parent = null;
                Log("Error grabbing SenseCom PID so we can continue as normal");
            }
            if (parent != null)
            {
                InstructionsText = "Waiting for SenseCom to shut down. If it freezes, force-shut it down.";
                Log("Waiting for SenseCom to shut down. If this takes a while, feel free to force-shutdown the program.");
                // A process that never exits keeps this loop running; the instruction text asks
                // the user to end it by hand.
                while (!parent.HasExited)
                {
                    yield return new WaitForSeconds(0.5f);
                }
                Log("SenseCom has shut down, let's begin!");
            }
        }
        else
        {
            Log("No SenseCom PID so we can continue as normal");
        }
        StartUpdate();
    }

    /// <summary>
    /// Branch mode needs a branch name and otherwise only shows an error. Every other mode updates
    /// to the latest release when no tag was given, and to that tag otherwise.
    /// </summary>
    public void StartUpdate()
    {
        if (this.operation == UpdateOperation.UpdateFromBranch)
        {
            if (updateFromBranch.Length > 0)
            {
                StartCoroutine(StartUpdateBranch());
            }
            else
            {
                Log("Downloading a specific branch - but no branch startup parameter was passed.");
                InstructionsText = "No \"branch\" argument given, which is required for update mode " + ((int)UpdateOperation.UpdateFromBranch).ToString();
            }
        }
        else
        {
            if (targetSenseComVersion.Length == 0)
            {
                StartCoroutine(StartUpdateLatest());
            }
            else
            {
                StartCoroutine(StartUpdateSpecific());
            }
        }

    }


    #endregion
}

using System;
using System.IO;
using SGCore;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>The Software Installation screen as SenseCom's start builds it, run from the install folder.</summary>
public class SenseComTests : OnlineTest
{
    public SenseComTests()
    {
        Application.dataPath = Path.Combine(install, "SenseCom_Data");
        Directory.SetCurrentDirectory(install);
    }

    /// <summary>Opens the screen with this version installed, once its online check is done.</summary>
    SC_SoftwareInstallation Open(string installedTag)
    {
        // This is written before the scene is built so the screen reads this version.
        SC_VersionInfo.SaveVersionInfo(new SenseComVersionInfo(installedTag, "main"), install);
        SceneManager.LoadScene("SoftwareInstallation");
        // An earlier install in the same test may have set quitting.
        Player.quitting = false;
        bool checkedOnline = false;
        // The listener is added before any check starts, so the event can't be missed.
        SC_VersionInfo.StatusChanged.AddListener(() => checkedOnline = true);
        // CheckedOnlineThisSession stays true once set, so a second Open in one test must start
        // the check itself.
        if (SC_VersionInfo.CheckedOnlineThisSession) { SC_VersionInfo.CheckForSoftwareReleases(); } // else the screen checks
        var screen = SenseComProgram.BuildScene();
        // Request callbacks run only when Step completes finished operations, so frames must be
        // stepped for the check to end.
        StepUntil(() => checkedOnline);
        return screen;
    }

    bool Visible(SC_SoftwareInstallation screen, string field) => Field<Component>(screen, field).gameObject.activeInHierarchy;

    string[] UpdaterArguments()
    {
        string file = Path.Combine(install, "update", "args.txt");
        // The file is created before printf fills it, so waiting for the final newline avoids
        // reading half the arguments.
        StepUntil(() => File.Exists(file) && File.ReadAllText(file).EndsWith("\n"));
        return File.ReadAllLines(file);
    }

    [Fact]
    public void AnOlderVersionIsOfferedTheNewestOfficialRelease()
    {
        var screen = Open("v1.0");
        // The v1.2-beta prerelease is skipped, so v1.1 is the newest release and the dropdown
        // lists official releases newest first.
        Assert.Equal("A new SenseCom update is available:\r\nSenseCom 1.1", screen.ReleaseText);
        Assert.True(Visible(screen, "installBtn"));
        Assert.Equal(new[] { "SenseCom 1.1", "SenseCom 1.0" }, Field<Dropdown>(screen, "versionDropDown").options);

        // "1.1" without a v still matches v1.1, so no install is offered.
        screen = Open("1.1");
        Assert.Equal("You are running the latest SenseCom version:\r\nSenseCom 1.1", screen.ReleaseText);
        Assert.False(Visible(screen, "installBtn"));
    }

    [Fact]
    public void BranchModeAndNoGitHubSayWhatWasFound()
    {
        SC_IniVars.SenseComSoftwareBranch = "dev";
        // The dev branch's versionInfo gives v1.3-dev, and branch releases have an empty title, so
        // the tag is shown.
        Assert.Equal("A new SenseCom update is available:\r\nv1.3-dev", Open("v1.1").ReleaseText);
        SC_IniVars.SenseComSoftwareBranch = "gone";
        Assert.Equal("No latest release could be dowloaded from gone", Open("v1.1").ReleaseText);

        SC_IniVars.SenseComSoftwareBranch = "main";
        // With the listener stopped, the releases request fails and officialReleases becomes null.
        github.Stop();
        Assert.StartsWith("No official releases available.", Open("v1.1").ReleaseText);
    }

    [Fact]
    public void InstallLaunchesTheUpdaterAndQuits()
    {
        var screen = Open("v1.0");
        Assert.True(SGConnect.Initialized);

        Player.Command("installBtn");
        Player.Step();

        // The empty tag means the newest release, and the path is built from dataPath plus "..".
        Assert.Equal(new[] { "--parentPID", Environment.ProcessId.ToString(), "--mode", "0", "--path", install + "/SenseCom_Data/..", "--branch", "main", "--tag", "" },
            UpdaterArguments());
        // The test expects the overlay to be shown, Application.Quit to have set quitting, and the
        // connections disposed before quitting.
        Assert.True(Field<GameObject>(screen, "installOverLay").activeSelf);
        Assert.True(Player.quitting);
        Assert.False(SGConnect.Initialized);
    }

    [Fact]
    public void AMissingUpdaterIsReported()
    {
        string updater = Path.Combine(install, "update", "sensecom-update.x86_64");
        File.Delete(updater);
        var screen = Open("v1.0");

        Player.Command("installBtn");
        Player.Step();

        // The error names the updater's full path, and the player keeps running.
        Assert.Equal("Executable not found: " + updater, screen.ReleaseText);
        Assert.False(Player.quitting);
    }

    [Fact]
    public void ASpecificReleaseIsInstalledFromMain()
    {
        SC_IniVars.SenseComSoftwareBranch = "dev";
        var screen = Open("v1.1");

        Player.Command("specificBtn");
        // Index 1 is SenseCom 1.0, because the dropdown lists newest first.
        Player.Command("versionDropDown 1");
        Player.Command("installSpecificBtn");

        Assert.Equal(new[] { "--branch", "main", "--tag", "v1.0" }, UpdaterArguments()[^4..]);
        // Installing an official release is expected to set the branch back to main and record the
        // running version as dismissed.
        Assert.Equal("main", SC_IniVars.SenseComSoftwareBranch);
        Assert.Equal("v1.1", SC_IniVars.LastDismissedVersionBranch);
    }

    [Fact]
    public void EscapeAndTheCloseButtonCloseTheMenu()
    {
        var screen = Open("v1.1");
        Player.Command("specificBtn");
        Assert.True(screen.SpecificInstallMenuEnabled);
        Player.Command("Escape");
        // Step clears Input.pressed after Update, so this frame is needed for the screen to see
        // Escape.
        Player.Step();
        Assert.False(screen.SpecificInstallMenuEnabled);

        Player.Command("specificBtn");
        Player.Command("closeSpecificBtn");
        Assert.False(screen.SpecificInstallMenuEnabled);
    }

    [Fact]
    public void BackClosesTheMenuThenGoesToTheMainMenu()
    {
        var screen = Open("v1.1");
        Player.Command("specificBtn");
        // The first back only closes the open menu and leaves the scene unchanged.
        Player.Command("backBtn");
        Assert.False(screen.SpecificInstallMenuEnabled);
        Assert.Equal("SoftwareInstallation", SceneManager.loadedScene);

        Player.Command("backBtn");
        Assert.Equal("MainMenu", SceneManager.loadedScene);
    }

    [Fact]
    public void ABackButtonGoesToTheMainMenu()
    {
        SceneManager.LoadScene("Settings");
        var back = new GameObject("SC_BackButton").AddComponent<SC_BackButton>();
        back.backBtn = new GameObject("backBtn").AddComponent<Button>();
        // The step sends OnEnable and Start before the click is typed.
        Player.Step();

        Player.Command("backBtn");
        Assert.Equal("MainMenu", SceneManager.loadedScene);
    }
}

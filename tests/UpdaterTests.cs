/*
 * Tests the built Linux updater binary by launching it with command-line arguments, and tests its
 * standalone scene by driving it in-process. RunUpdater collects the binary's stdout for the tests
 * to check. AssertInstalled checks the install folder the base class supplies after a run.
 * OpenStandalone rebuilds the scene for each standalone test and clears the shared Player.quitting
 * flag first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using SG.Util;
using SGCore.Util;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>The built updater, run with the arguments SenseCom passes; standalone, its scene as the start builds it.</summary>
public class UpdaterTests : OnlineTest
{
    /// <summary>Runs the updater until it quits, or until it shows the awaited text.</summary>
    static string RunUpdater(string arguments, string awaited = null)
    {
        // Standard output is redirected so the reader task below can collect every line the
        // updater prints.
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "sensecom-update.x86_64"), arguments) { RedirectStandardOutput = true, RedirectStandardInput = true };
        using var updater = Process.Start(start);
        var output = new StringBuilder();
        // Reading stops at end of stream, when the process closes its output, or at the first line
        // containing the awaited text. The Wait caps the whole run at 30 seconds.
        Task.Run(() =>
        {
            string line;
            while ((line = updater.StandardOutput.ReadLine()) != null)
            {
                output.AppendLine(line);
                if (awaited != null && line.Contains(awaited)) { return; }
            }
        }).Wait(TimeSpan.FromSeconds(30));
        // The updater can still be running after the awaited text appears or after the timeout, so
        // its whole process tree is killed before returning.
        updater.Kill(true);
        return output.ToString();
    }

    /// <summary>
    /// A successful install must record the release, write version info matching both version and
    /// branch, copy the updater into "update", and leave launched.txt behind.
    /// </summary>
    void AssertInstalled(string release, string version, string branch)
    {
        Assert.Equal(release, InstalledRelease);
        Assert.True(SC_VersionInfo.TryGetVersionInfo(install, out var info, out _));
        Assert.Equal((version, branch), (info.SenseComVersion, info.BranchName));
        Assert.True(File.Exists(Path.Combine(install, "update", "sensecom-update.x86_64")));
        Assert.True(File.Exists(Path.Combine(install, "launched.txt")));
    }

    [Fact]
    public void TheLatestReleaseIsInstalledOnceSenseComQuit()
    {
        // The updater is given the PID of a process that exits after three seconds, which makes it
        // print both waiting messages.
        using var senseCom = Process.Start("sleep", "3");
        // The path runs through SenseCom_Data/.. and so resolves to the install folder itself. An
        // empty tag in mode 0 is expected to install v1.1.
        string output = RunUpdater($"--parentPID {senseCom.Id} --mode 0 --path \"{install}/SenseCom_Data/..\" --branch \"main\" --tag \"\"");

        Assert.Contains("Waiting for SenseCom to shut down", output);
        Assert.Contains("SenseCom has shut down", output);
        AssertInstalled("v1.1", "v1.1", "main");
    }

    [Fact]
    public void ATaggedReleaseIsInstalled()
    {
        // With a non-empty tag, mode 0 installs that release instead of v1.1.
        RunUpdater($"--mode 0 --path \"{install}\" --branch \"main\" --tag \"v1.0\"");
        AssertInstalled("v1.0", "v1.0", "main");
    }

    [Fact]
    public void AnUnknownTagChangesNothing()
    {
        // Passing the error text as the awaited text lets RunUpdater return as soon as it is
        // printed, without waiting out the 30 seconds.
        string output = RunUpdater($"--mode 0 --path \"{install}\" --tag v9.9", "Update could not be applied");
        Assert.Contains("Target release v9.9 does not exist on Github! Update could not be applied", output);
        Assert.Equal("installed", InstalledRelease);
    }

    [Fact]
    public void ABranchIsInstalled()
    {
        // Mode 1 installs by branch, and the version info is expected to read v1.3-dev with branch
        // dev.
        RunUpdater($"--mode 1 --path \"{install}\" --branch dev");
        AssertInstalled("dev", "v1.3-dev", "dev");
    }

    [Fact]
    public void AMissingUnknownOrNonLinuxBranchChangesNothing()
    {
        Assert.Contains("No \"branch\" argument given, which is required for update mode 1",
            RunUpdater($"--mode 1 --path \"{install}\"", "No \"branch\" argument given"));
        Assert.Contains("Something went wrong while downloading / extracting. Update not applied",
            RunUpdater($"--mode 1 --path \"{install}\" --branch gone", "Update not applied"));
        // The "windows" branch folder holds only a Windows executable, and installing it must fail
        // like a branch that doesn't exist.
        Directory.CreateDirectory(Path.Combine(temp, "github", "heads", "windows", "Windows"));
        File.WriteAllText(Path.Combine(temp, "github", "heads", "windows", "Windows", "SenseCom.exe"), "");
        Assert.Contains("Something went wrong while downloading / extracting. Update not applied",
            RunUpdater($"--mode 1 --path \"{install}\" --branch windows", "Update not applied"));
        Assert.Equal("installed", InstalledRelease);
    }

    /// <summary>The updater's scene, started from a folder that isn't given as --path.</summary>
    static SC_AutoUpdater OpenStandalone(string folder)
    {
        // Pointing dataPath into the given folder makes the updater treat that folder's parent as
        // its location.
        Application.dataPath = Path.Combine(folder, "sensecom-update_Data");
        SceneManager.LoadScene("SenseComUpdater_Standalone");
        // The flag is cleared first so that a quit from an earlier test can't end this one at
        // once.
        Player.quitting = false;
        var updater = UpdaterProgram.BuildScene();
        // One step lets the scene run its start-up, which sets InstructionsText.
        Player.Step();
        return updater;
    }

    [Fact]
    public void OutsideSenseComItPointsToGitHub()
    {
        var updater = OpenStandalone(temp);
        Assert.StartsWith("This Updater is not meant to be run standalone like this.", updater.InstructionsText);

        // The button's effect is only visible as console output, so stdout is captured and then
        // restored.
        var console = new StringWriter();
        var stdout = Console.Out;
        Console.SetOut(console);
        Player.Command("gitButton");
        Console.SetOut(stdout);
        Assert.Contains("Opening https://github.com/ExampleOrg/SenseCom", console.ToString());
    }

    [Fact]
    public void InsideSenseComEachFixAsksFirst()
    {
        // Two paired devices are saved so that clearing the list shows up as a count going from 2
        // to 0.
        FileIO.SaveTxtFile(FileIO.GetSenseGloveCacheDirectory(), "PairedDevices.txt", new[] { "AA:BB:CC:DD:EE:01", "AA:BB:CC:DD:EE:02" }, false);
        var updater = OpenStandalone(Path.Combine(install, "update"));
        Assert.Equal("What would you like to do?", updater.InstructionsText);

        // Each action is opened and then cancelled. The check below proves that none of them
        // changed pairing, serial connections or the installed release.
        foreach (string fix in new[] { "clearPairedBtn", "disableLegacyButton", "updateLatestButton" })
        {
            Player.Command(fix);
            Player.Command("cancelBtn");
        }
        Player.Step();
        Assert.Equal((2, true, "installed"), (SG_PairingList.GetValidDeviceCount(), SC_IniVars.SerialConnectionsEnabled, InstalledRelease));

        Player.Command("clearPairedBtn");
        Player.Command("confirmBtn");
        Player.Command("disableLegacyButton");
        Player.Command("confirmBtn");
        Assert.Equal((0, false), (SG_PairingList.GetValidDeviceCount(), SC_IniVars.SerialConnectionsEnabled));

        Player.Command("updateLatestButton");
        Player.Command("confirmBtn");
        // Confirming an update ends with the player quitting, so stepping continues until that
        // happens.
        StepUntil(() => Player.quitting);
        AssertInstalled("v1.1", "v1.1", "main");
    }
}

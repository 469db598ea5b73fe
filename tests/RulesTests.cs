/*
 * Checks the settings file, version-tag matching, update mode, versionInfo reading and the
 * install-folder copy. Each test gets a fresh temporary folder from TestFolder, and XDG_DATA_HOME
 * points the SenseGlove cache directory inside it, so every test starts with no SenseCom.ini.
 * Tests run one at a time because the code keeps its state in statics and the environment.
 */
using System.IO;
using System.Linq;
using SGCore.Util;
using Xunit;

public class RulesTests : TestFolder
{
    [Fact]
    public void VersionTagsCompareWithoutTheirLeadingV()
    {
        // TrimStart('v') strips only leading v's, so "v1.0" and "1.0" both become "1.0".
        Assert.True(SC_VersionInfo.CompareVersionTags("v1.0", "1.0"));
        Assert.True(SC_VersionInfo.CompareVersionTags("v1.0", "v1.0"));
        // After trimming, "1.0" and "1.1" still differ.
        Assert.False(SC_VersionInfo.CompareVersionTags("v1.0", "v1.1"));
    }

    [Fact]
    public void UpdateModeFollowsTheBranchSetting()
    {
        // With no SenseCom.ini yet, the branch getter falls back to "main", which maps to Default.
        Assert.Equal(SC_AutoUpdater.UpdateOperation.Default, SC_VersionInfo.SenseComUpdateMode());
        SC_IniVars.SenseComSoftwareBranch = "dev";
        Assert.Equal(SC_AutoUpdater.UpdateOperation.UpdateFromBranch, SC_VersionInfo.SenseComUpdateMode());
        // This writes "SenseComSoftwareBranch=", which reads back as "" rather than the default,
        // and the IsNullOrEmpty check maps that to Default.
        SC_IniVars.SenseComSoftwareBranch = "";
        Assert.Equal(SC_AutoUpdater.UpdateOperation.Default, SC_VersionInfo.SenseComUpdateMode());
    }

    [Fact]
    public void SettingsAreReadBackFromTheFileWithDefaultsForTheRest()
    {
        // These are the getters' fallback values, because nothing has been written yet.
        Assert.Equal("main", SC_IniVars.SenseComSoftwareBranch);
        Assert.Equal("", SC_IniVars.LastDismissedVersionBranch);
        Assert.True(SC_IniVars.SerialConnectionsEnabled);

        // Each setter reads the whole file, changes one key and rewrites every line, so the second
        // set keeps the first.
        SC_IniVars.SerialConnectionsEnabled = false;
        SC_IniVars.LastDismissedVersionBranch = "v1.1";

        string file = File.ReadAllText(Path.Combine(FileIO.GetSenseGloveCacheDirectory(), SC_IniVars.iniFileName));
        Assert.Contains("SerialConnectionsEnabled=false", file);
        Assert.Contains("LastDismissedVersionBranch=v1.1", file);
        // The getter parses "false" with bool.TryParse; any value that fails to parse would read
        // as true.
        Assert.False(SC_IniVars.SerialConnectionsEnabled);
        Assert.Equal("v1.1", SC_IniVars.LastDismissedVersionBranch);
        Assert.Equal("main", SC_IniVars.SenseComSoftwareBranch);
    }

    [Fact]
    public void VersionInfoIsSavedAndReadBack()
    {
        SC_VersionInfo.SaveVersionInfo(new SenseComVersionInfo("v1.1", "dev"), temp);

        Assert.True(SC_VersionInfo.TryGetVersionInfo(temp, out var info, out var error));
        Assert.Equal("v1.1", info.SenseComVersion);
        Assert.Equal("dev", info.BranchName);
        Assert.Equal("", error);
    }

    [Fact]
    public void MissingOrBrokenVersionInfoGivesAnError()
    {
        // temp holds no versionInfo.txt yet, so the error is "No version info at " plus the path.
        Assert.False(SC_VersionInfo.TryGetVersionInfo(temp, out _, out var missing));
        Assert.Contains("versionInfo.txt", missing);

        // This test relies on ParseJSONString giving null for text that isn't JSON, which yields
        // the "Could not read " error.
        File.WriteAllText(Path.Combine(temp, "versionInfo.txt"), "v1.1 main");
        Assert.False(SC_VersionInfo.TryGetVersionInfo(temp, out _, out var broken));
        Assert.Contains("versionInfo.txt", broken);
    }

    [Fact]
    public void InstallFolderIsReplacedButItsUpdateFolderKept()
    {
        // The expected outcome is that install/update/updater survives, old and old.txt are
        // removed, release's update/other is skipped, and Data/Plugins/lib.so is copied.
        string install = Path.Combine(temp, "install"), release = Path.Combine(temp, "release");
        Directory.CreateDirectory(Path.Combine(install, "update"));
        Directory.CreateDirectory(Path.Combine(install, "old"));
        File.WriteAllText(Path.Combine(install, "update", "updater"), "");
        File.WriteAllText(Path.Combine(install, "old.txt"), "");
        Directory.CreateDirectory(Path.Combine(release, "update"));
        Directory.CreateDirectory(Path.Combine(release, "Data", "Plugins"));
        File.WriteAllText(Path.Combine(release, "update", "other"), "");
        File.WriteAllText(Path.Combine(release, "Data", "Plugins", "lib.so"), "new");

        SC_AutoUpdater.CleanDirectory_KeepFolder(install, "update");
        SC_AutoUpdater.CopyDirectory_SkipFolder(release, install, "update");

        // Descending order puts "update/updater" before "Data/Plugins/lib.so" because u sorts
        // after d.
        Assert.Equal(new[] { "update/updater", "Data/Plugins/lib.so" }, Directory.GetFiles(install, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(install, f)).OrderByDescending(f => f));
    }
}

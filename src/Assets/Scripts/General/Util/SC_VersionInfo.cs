using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using SGCore.Util;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

/// <summary>
/// A SenseCom release: an official one on GitHub, or the latest build of a branch.
/// </summary>
public class SC_ReleaseInfo
{
    public string Title { get; }
    public string ReleaseTag { get; }
    public string Branch { get; }

    public SC_ReleaseInfo(string title, string releaseTag, string branch)
    {
        Title = title;
        ReleaseTag = releaseTag;
        Branch = branch;
    }
}

/// <summary>
/// Which SenseCom version runs here (versionInfo.txt), and which ones are online.
/// </summary>
public static class SC_VersionInfo
{
    public const string versionInfoFileName = "versionInfo.txt";
    const string releasesUrl = "https://api.github.com/repos/ExampleOrg/SenseCom/releases";
    const string branchInfoUrl = "https://raw.githubusercontent.com/ExampleOrg/SenseCom/{0}/Linux/SenseCom_Linux_Latest/" + versionInfoFileName;

    static SC_ReleaseInfo[] officialReleases = null; // newest first, null until a check succeeded
    static SC_ReleaseInfo branchRelease = null;

    #region Online status

    /// <summary>
    /// Fires on the main thread when an online check is done.
    /// </summary>
    public static UnityEvent StatusChanged { get; } = new UnityEvent();

    /// <summary>
    /// True once an online check has ended, whether it succeeded or not.
    /// </summary>
    public static bool CheckedOnlineThisSession { get; private set; }

    /// <summary>
    /// Asks GitHub for the official releases and, when updating from a branch, that branch's versionInfo, without blocking.
    /// </summary>
    public static void CheckForSoftwareReleases()
    {
        SendRequest(releasesUrl, releasesRequest =>
        {
            officialReleases = releasesRequest.result == UnityWebRequest.Result.Success ? ParseOfficialReleases(releasesRequest.downloadHandler.text) : null;
            if (SenseComUpdateMode() != SC_AutoUpdater.UpdateOperation.UpdateFromBranch)
            {
                CheckDone();
                return;
            }
            string branch = SC_IniVars.SenseComSoftwareBranch;
            SendRequest(string.Format(branchInfoUrl, branch), branchRequest =>
            {
                SenseComVersionInfo info = branchRequest.result == UnityWebRequest.Result.Success ? SenseComVersionInfo.ParseJSONString(branchRequest.downloadHandler.text) : null;
                branchRelease = info != null ? new SC_ReleaseInfo("", info.SenseComVersion, branch) : null;
                CheckDone();
            });
        });
    }

    static void SendRequest(string url, Action<UnityWebRequest> onDone)
    {
        UnityWebRequest request = UnityWebRequest.Get(url);
        request.SetRequestHeader("User-Agent", "UnityApp");
        request.SendWebRequest().completed += operation => onDone(request);
    }

    static SC_ReleaseInfo[] ParseOfficialReleases(string json)
    {
        try
        {
            var releases = new List<SC_ReleaseInfo>();
            foreach (JObject release in JArray.Parse(json))
            {
                if (release.Value<bool?>("prerelease") == true || release.Value<bool?>("draft") == true) { continue; }
                releases.Add(new SC_ReleaseInfo(release.Value<string>("name") ?? "", release.Value<string>("tag_name"), "main"));
            }
            return releases.ToArray();
        }
        catch (Exception ex)
        {
            Debug.LogError("Could not parse the releases: " + ex.Message);
            return null;
        }
    }

    static void CheckDone()
    {
        CheckedOnlineThisSession = true;
        StatusChanged.Invoke();
    }

    /// <summary>
    /// The release to update to: the newest official one, or the branch's latest build when updating from a branch.
    /// </summary>
    public static bool GetLatestRelease(out SC_ReleaseInfo release)
    {
        if (SenseComUpdateMode() == SC_AutoUpdater.UpdateOperation.UpdateFromBranch) { release = branchRelease; }
        else { release = officialReleases != null && officialReleases.Length > 0 ? officialReleases[0] : null; }
        return release != null;
    }

    /// <summary>
    /// The number of official releases; false before a successful check.
    /// </summary>
    public static bool GetOfficialReleaseCount(out int count)
    {
        count = officialReleases != null ? officialReleases.Length : 0;
        return officialReleases != null;
    }

    /// <summary>
    /// The official releases, newest first; false before a successful check.
    /// </summary>
    public static bool GetLastOfficialReleases(out SC_ReleaseInfo[] releases)
    {
        releases = officialReleases;
        return releases != null;
    }

    /// <summary>
    /// Updating from a branch when the SenseComSoftwareBranch setting names one other than main.
    /// </summary>
    public static SC_AutoUpdater.UpdateOperation SenseComUpdateMode()
    {
        string branch = SC_IniVars.SenseComSoftwareBranch;
        return string.IsNullOrEmpty(branch) || branch == "main" ? SC_AutoUpdater.UpdateOperation.Default : SC_AutoUpdater.UpdateOperation.UpdateFromBranch;
    }

    #endregion

    #region Local version

    /// <summary>
    /// Reads the versionInfo.txt of a SenseCom folder.
    /// </summary>
    public static bool TryGetVersionInfo(string senseComDirectory, out SenseComVersionInfo info, out string error)
    {
        string path = Path.Combine(senseComDirectory, versionInfoFileName);
        info = File.Exists(path) ? SenseComVersionInfo.ParseJSONString(File.ReadAllText(path)) : null;
        error = info != null ? "" : (File.Exists(path) ? "Could not read " : "No version info at ") + path;
        return info != null;
    }

    /// <summary>
    /// Reads the versionInfo.txt beside this program.
    /// </summary>
    public static bool TryGetMyVersionInfo(out SenseComVersionInfo info, out string error)
    {
        return TryGetVersionInfo(Path.Combine(Application.dataPath, ".."), out info, out error);
    }

    /// <summary>
    /// Writes the versionInfo.txt of a SenseCom folder.
    /// </summary>
    public static void SaveVersionInfo(SenseComVersionInfo info, string senseComDirectory)
    {
        FileIO.SaveTxtFile(senseComDirectory, versionInfoFileName, new string[] { info.ToJSONString() }, false);
    }

    /// <summary>
    /// True when both tags name the same version, a leading v aside.
    /// </summary>
    public static bool CompareVersionTags(string tagA, string tagB)
    {
        return (tagA ?? "").TrimStart('v') == (tagB ?? "").TrimStart('v');
    }

    #endregion
}

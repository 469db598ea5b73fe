using System.Collections.Generic;
using System.IO;
using System.Linq;
using SGCore.Util;

/// <summary>
/// SenseCom's settings: one key=value file in the SenseGlove cache directory, shared by SenseCom and its updater.
/// Read on each get, written on each set.
/// </summary>
public static class SC_IniVars
{
    public const string iniFileName = "SenseCom.ini";

    #region Settings

    /// <summary>
    /// The branch SenseCom updates from; main means the official releases.
    /// </summary>
    public static string SenseComSoftwareBranch
    {
        get { return GetValue("SenseComSoftwareBranch", "main"); }
        set { SetValue("SenseComSoftwareBranch", value); }
    }

    /// <summary>
    /// The last version the user was told about, so the installation prompt won't appear again.
    /// </summary>
    public static string LastDismissedVersionBranch
    {
        get { return GetValue("LastDismissedVersionBranch", ""); }
        set { SetValue("LastDismissedVersionBranch", value); }
    }

    /// <summary>
    /// Whether SenseCom connects to Legacy (serial) devices.
    /// </summary>
    public static bool SerialConnectionsEnabled
    {
        get { return !bool.TryParse(GetValue("SerialConnectionsEnabled", "true"), out bool enabled) || enabled; }
        set { SetValue("SerialConnectionsEnabled", value ? "true" : "false"); }
    }

    #endregion

    #region File access

    static Dictionary<string, string> ReadAll()
    {
        var values = new Dictionary<string, string>();
        string path = Path.Combine(FileIO.GetSenseGloveCacheDirectory(), iniFileName);
        if (!File.Exists(path)) { return values; }
        foreach (string line in File.ReadAllLines(path))
        {
            int split = line.IndexOf('=');
            if (split > 0) { values[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim(); }
        }
        return values;
    }

    static string GetValue(string key, string defaultValue)
    {
        return ReadAll().TryGetValue(key, out string value) ? value : defaultValue;
    }

    static void SetValue(string key, string value)
    {
        var values = ReadAll();
        values[key] = value;
        FileIO.SaveTxtFile(FileIO.GetSenseGloveCacheDirectory(), iniFileName, values.Select(v => v.Key + "=" + v.Value).ToArray(), false);
    }

    #endregion
}

using SGCore.Util;

/// <summary>
/// SenseCom's log file, in the SenseGlove cache directory.
/// </summary>
public static class SC_Logging
{
    public const string logFileName = "SenseCom_Log.txt";

    /// <summary>
    /// Appends a line to SenseCom's log file.
    /// </summary>
    public static void Log(string message)
    {
        FileIO.SaveTxtFile(FileIO.GetSenseGloveCacheDirectory(), logFileName, new string[] { message }, true);
    }
}

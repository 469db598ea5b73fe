// Stand-in for SenseGlove's libraries (SGCore and the SG Unity plugin): only the members that SenseCom's scripts call.
// There are no gloves here: SGConnect logs and keeps its state; the pairing list is a plain file.
using System;
using System.IO;
using System.Linq;

namespace SGCore.Util
{
    public static class FileIO
    {
        /// <summary>The user's local application data folder + SenseGlove (XDG_DATA_HOME moves it on Linux).</summary>
        public static string GetSenseGloveCacheDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "SenseGlove");
        }

        /// <summary>Writes (or appends) lines to dir/fileName, creating the folder when needed.</summary>
        public static void SaveTxtFile(string dir, string fileName, string[] lines, bool append)
        {
            Directory.CreateDirectory(dir);
            if (append) { File.AppendAllLines(Path.Combine(dir, fileName), lines); }
            else { File.WriteAllLines(Path.Combine(dir, fileName), lines); }
        }
    }
}

namespace SGCore
{
    public static class SGConnect
    {
        /// <summary>Whether Init was called and Dispose not since.</summary>
        public static bool Initialized { get; private set; }

        public static int Init()
        {
            Initialized = true;
            Console.Error.WriteLine("SGConnect: connections started (no gloves in this stand-in)");
            return 1;
        }

        public static int Dispose()
        {
            Initialized = false;
            Console.Error.WriteLine("SGConnect: connections disposed");
            return 1;
        }
    }
}

namespace SG.Util
{
    public static class SG_PairingList
    {
        static string FilePath => Path.Combine(SGCore.Util.FileIO.GetSenseGloveCacheDirectory(), "PairedDevices.txt");

        /// <summary>The number of device addresses in the pairing list.</summary>
        public static int GetValidDeviceCount()
        {
            return File.Exists(FilePath) ? File.ReadAllLines(FilePath).Count(line => line.Trim().Length > 0) : 0;
        }

        public static void ClearPairingList()
        {
            if (File.Exists(FilePath)) { File.WriteAllText(FilePath, ""); }
        }
    }
}

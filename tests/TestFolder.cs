using System;
using System.IO;
using Xunit;

// The programs keep their state in statics and the environment, as Unity players do: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A temporary folder for each test, holding the SenseGlove cache directory (XDG_DATA_HOME).</summary>
public abstract class TestFolder : IDisposable
{
    protected readonly string temp = Directory.CreateTempSubdirectory("sensecom-test").FullName;

    protected TestFolder()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(temp, "data"));
    }

    public virtual void Dispose()
    {
        Directory.Delete(temp, true);
    }
}

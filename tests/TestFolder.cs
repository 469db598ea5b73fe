using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Xunit;

// The programs keep their state in statics and the environment, as Unity players do: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A temporary folder for each test, holding the SenseGlove cache directory (XDG_DATA_HOME).</summary>
public abstract class TestFolder : IDisposable
{
    /// <summary>
    /// The field initializer runs before the constructor, so temp exists before XDG_DATA_HOME
    /// points into it.
    /// </summary>
    protected readonly string temp = Directory.CreateTempSubdirectory("sensecom-test").FullName;

    protected TestFolder()
    {
        // The SenseGlove cache directory follows XDG_DATA_HOME, so ini and pairing files land
        // under temp and are deleted with it.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(temp, "data"));
    }

    public virtual void Dispose()
    {
        // The current directory may be inside temp, as SenseComTests sets it to install. It is
        // moved out first so later tests don't run in a deleted folder.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        Directory.Delete(temp, true);
    }
}

/// <summary>A GitHub stand-in on a free loopback port serving v1.0, v1.1, a v1.2-beta prerelease and a dev branch,
/// and an install folder whose updater records its arguments and whose SenseCom records that it was launched.</summary>
public abstract class OnlineTest : TestFolder
{
    protected readonly HttpListener github;
    protected readonly string install;

    protected OnlineTest()
    {
        string folder = Path.Combine(temp, "github");
        Directory.CreateDirectory(folder);
        // The prerelease is listed first. The tests expect it to be skipped, leaving v1.1 as the
        // newest official release.
        File.WriteAllText(Path.Combine(folder, "releases.json"), "[{ \"tag_name\": \"v1.2-beta\", \"name\": \"SenseCom 1.2 beta\", \"prerelease\": true }," +
            "{ \"tag_name\": \"v1.1\", \"name\": \"SenseCom 1.1\", \"prerelease\": false }, { \"tag_name\": \"v1.0\", \"name\": \"SenseCom 1.0\", \"prerelease\": false }]");
        foreach (string tree in new[] { "tags/v1.0", "tags/v1.1", "tags/v1.2-beta", "heads/dev" })
        {
            // Each tree holds a Linux/SenseCom_Linux_Latest folder. Its release.txt records which
            // tree was installed.
            string release = Path.Combine(folder, tree, "Linux", "SenseCom_Linux_Latest");
            Directory.CreateDirectory(release);
            File.WriteAllText(Path.Combine(release, "release.txt"), Path.GetFileName(tree));
            // The script writes launched.txt in its current directory, which proves SenseCom was
            // started after an install.
            File.WriteAllText(Path.Combine(release, "SenseCom.x86_64"), "#!/bin/sh\necho \"$@\" > launched.txt\n");
        }
        // In branch mode the dev version, v1.3-dev, comes from this file.
        File.WriteAllText(Path.Combine(folder, "heads", "dev", "Linux", "SenseCom_Linux_Latest", "versionInfo.txt"), "{\"senseComVersion\":\"v1.3-dev\",\"branchName\":\"dev\"}");

        // Binding port 0 lets the system pick a free port, which is released for the server to
        // take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        github = GitHubStub.Start(folder, port);
        Environment.SetEnvironmentVariable("UNITY_WEB_ROOT", "http://127.0.0.1:" + port);

        install = Path.Combine(temp, "install");
        Directory.CreateDirectory(Path.Combine(install, "update"));
        // printf writes one argument per line, so an empty argument such as --tag "" survives as a
        // blank line.
        File.WriteAllText(Path.Combine(install, "update", "sensecom-update.x86_64"), "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$(dirname \"$0\")/args.txt\"\n");
        File.WriteAllText(Path.Combine(install, "SenseCom.x86_64"), "#!/bin/sh\necho \"$@\" > launched.txt\n");
        File.WriteAllText(Path.Combine(install, "release.txt"), "installed");
        SC_VersionInfo.SaveVersionInfo(new SenseComVersionInfo("v1.0", "main"), install);
    }

    /// <summary>Steps the player until the condition holds, for at most 20 seconds.</summary>
    protected static void StepUntil(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        // The condition is checked again after the loop, so a 20 second timeout fails the test
        // instead of returning quietly.
        while (!condition() && clock.Elapsed.TotalSeconds < 20)
        {
            Player.Step();
            Thread.Sleep(10);
        }
        Assert.True(condition());
    }

    /// <summary>A [SerializeField] field that the scene wired.</summary>
    protected static T Field<T>(object owner, string field)
    {
        // Only non-public instance fields declared on the owner's own type are found. Any other
        // name makes GetField return null, which throws here.
        return (T)owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
    }

    protected string InstalledRelease => File.ReadAllText(Path.Combine(install, "release.txt"));

    public override void Dispose()
    {
        // The listener is closed before its folder is deleted.
        github.Close();
        base.Dispose();
    }
}

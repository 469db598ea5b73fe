// Stand-in for GitHub: a small HTTP server on 127.0.0.1 serving one folder (see README):
// releases.json ([{ "tag_name", "name", "prerelease" }], newest first), tags/<tag>/ and heads/<branch>/.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

public static class GitHubStub
{
    /// <summary>Arguments: the folder to serve and the port.</summary>
    public static void Main(string[] args)
    {
        Start(args[0], int.Parse(args[1]));
        Console.WriteLine("GitHub stand-in serving " + Path.GetFullPath(args[0]) + " on http://127.0.0.1:" + args[1]);
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Serves the folder on 127.0.0.1:port until the listener is stopped.</summary>
    public static HttpListener Start(string folder, int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                try
                {
                    var context = listener.GetContext();
                    Task.Run(() => Answer(folder, context));
                }
                catch (Exception) { }
            }
        }) { IsBackground = true }.Start();
        return listener;
    }

    static void Answer(string folder, HttpListenerContext context)
    {
        byte[] body = null;
        try { body = Route(folder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath)); }
        catch (Exception e) { Console.Error.WriteLine(e.Message); }
        context.Response.StatusCode = body != null ? 200 : 404;
        body ??= Encoding.UTF8.GetBytes("{\"message\":\"Not Found\"}");
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body);
        context.Response.Close();
    }

    /// <summary>The answer to a path (after the stand-in's own address), or null for 404.</summary>
    static byte[] Route(string folder, string path)
    {
        Match match = Regex.Match(path, @"^/api\.github\.com/repos/([^/]+/[^/]+)/releases(/latest|/tags/(.+))?$");
        if (match.Success)
        {
            var releases = JArray.Parse(File.ReadAllText(Path.Combine(folder, "releases.json")));
            foreach (var release in releases)
            {
                release["zipball_url"] = "https://api.github.com/repos/" + match.Groups[1].Value + "/zipball/" + release.Value<string>("tag_name");
            }
            // Here /latest skips only prereleases, while GitHub's latest release also excludes
            // drafts; GitHub also pages the release list, but this stub returns the whole file at
            // once.
            JToken answer = match.Groups[2].Value == "" ? releases
                : match.Groups[2].Value == "/latest" ? releases.FirstOrDefault(r => r.Value<bool?>("prerelease") != true)
                : releases.FirstOrDefault(r => r.Value<string>("tag_name") == match.Groups[3].Value);
            return answer != null ? Encoding.UTF8.GetBytes(answer.ToString()) : null;
        }
        match = Regex.Match(path, @"^/api\.github\.com/repos/[^/]+/[^/]+/zipball/(.+)$");
        if (match.Success) { return Zip(Path.Combine(folder, "tags", match.Groups[1].Value)); }
        match = Regex.Match(path, @"^/github\.com/[^/]+/[^/]+/archive/refs/heads/(.+)\.zip$");
        if (match.Success) { return Zip(Path.Combine(folder, "heads", match.Groups[1].Value)); }
        match = Regex.Match(path, @"^/raw\.githubusercontent\.com/[^/]+/[^/]+/([^/]+)/(.+)$");
        string file = match.Success ? Path.Combine(folder, "heads", match.Groups[1].Value, match.Groups[2].Value) : null;
        return file != null && File.Exists(file) ? File.ReadAllBytes(file) : null;
    }

    /// <summary>A zip of the folder's tree in one top folder, as GitHub's archives are.</summary>
    static byte[] Zip(string directory)
    {
        if (!Directory.Exists(directory)) { return null; }
        using var zip = new MemoryStream();
        // The top folder takes the tag or branch folder's name, while GitHub names it after owner,
        // repo and commit for a zipball, or repo and branch for an archive.
        ZipFile.CreateFromDirectory(directory, zip, CompressionLevel.Fastest, true);
        return zip.ToArray();
    }
}

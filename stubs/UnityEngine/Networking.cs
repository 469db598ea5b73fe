// Stand-in for UnityEngine.Networking: real HTTP through HttpClient. When UNITY_WEB_ROOT is set,
// https://HOST/PATH is asked of $UNITY_WEB_ROOT/HOST/PATH (how the programs reach the GitHub stand-in).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        static readonly HttpClient client = new HttpClient();

        readonly string url, method;
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        long contentLength;

        /// <summary>
        /// Unity's Result also has DataProcessingError, which this stub never gives.
        /// </summary>
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri)
        {
            // Unity's Get attaches a DownloadHandlerBuffer; here the base DownloadHandler keeps
            // the body itself.
            return new UnityWebRequest(uri, kHttpVerbGET) { downloadHandler = new DownloadHandler() };
        }

        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public ulong downloadedBytes { get; private set; }
        public float downloadProgress => contentLength > 0 ? (float)downloadedBytes / contentLength : 0f;

        public void SetRequestHeader(string name, string value) { headers[name] = value; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation { task = Send() };
            Player.operations.Add(operation);
            return operation;
        }

        async Task Send()
        {
            string root = Environment.GetEnvironmentVariable("UNITY_WEB_ROOT");
            string target = !string.IsNullOrEmpty(root) && url.StartsWith("https://") ? root.TrimEnd('/') + "/" + url.Substring("https://".Length) : url;
            try
            {
                using var request = new HttpRequestMessage(new HttpMethod(method), target);
                foreach (var header in headers) { request.Headers.TryAddWithoutValidation(header.Key, header.Value); }
                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                contentLength = response.Content.Headers.ContentLength ?? 0;
                using (var body = await response.Content.ReadAsStreamAsync())
                using (var destination = downloadHandler?.Open() ?? Stream.Null)
                {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await body.ReadAsync(buffer)) > 0)
                    {
                        await destination.WriteAsync(buffer.AsMemory(0, read));
                        downloadedBytes += (ulong)read;
                    }
                }
                error = response.IsSuccessStatusCode ? null : "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase;
                result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
            }
            catch (Exception e)
            {
                error = e.Message;
                result = Result.ConnectionError;
            }
        }

        /// <summary>
        /// This is empty here, while Unity's Dispose releases the request's resources.
        /// </summary>
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    /// <summary>Keeps the body in memory.</summary>
    public class DownloadHandler
    {
        readonly MemoryStream data = new MemoryStream();

        public string text => Encoding.UTF8.GetString(data.ToArray());

        internal virtual Stream Open() { return data; }
    }

    /// <summary>Writes the body to a file.</summary>
    public class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;

        public DownloadHandlerFile(string path) { this.path = path; }

        internal override Stream Open() { return File.Create(path); }
    }
}

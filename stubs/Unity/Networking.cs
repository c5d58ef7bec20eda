// Stand-in for UnityEngine.Networking (UnityWebRequest and its handlers) on HttpClient. Local paths
// and file:// read from disk. The setting UNITY_HOSTS maps the code's host names to this machine,
// e.g. "leaderboard.example:8080=127.0.0.1:8090,elronia.example=127.0.0.1:8091": a mapped https URL
// goes to that address over plain http. An unmapped host is refused without any network traffic.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal MemoryStream m_data = new MemoryStream();
        public byte[] data => m_data.ToArray();
        public string text => Encoding.UTF8.GetString(data);
        public bool isDone { get; internal set; }
        internal virtual void Receive(byte[] buf, int count) => m_data.Write(buf, 0, count);
        internal virtual void Complete(bool success) { }
        public void Dispose() { }
    }
    public class DownloadHandlerBuffer : DownloadHandler { }
    public class DownloadHandlerFile : DownloadHandler
    {
        readonly string m_path;
        FileStream m_file;
        public bool removeFileOnAbort;
        public DownloadHandlerFile(string path) { m_path = path; }
        internal override void Receive(byte[] buf, int count)
        {
            if (m_file == null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_path)));
                m_file = File.Create(m_path);
            }
            m_file.Write(buf, 0, count);
        }
        internal override void Complete(bool success)
        {
            if (m_file == null && success) File.WriteAllBytes(m_path, new byte[0]);
            m_file?.Dispose();
            m_file = null;
            if (!success && removeFileOnAbort && File.Exists(m_path)) File.Delete(m_path);
        }
    }
    public class UploadHandler : IDisposable
    {
        internal byte[] m_data;
        public string contentType;
        public void Dispose() { }
    }
    public class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) { m_data = data; } }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequest m_request;
        public override bool isDone { get => m_request.isDone; internal set { } }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";
        static readonly HttpClient s_client = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };

        readonly Dictionary<string, string> m_headers = new Dictionary<string, string>();
        readonly CancellationTokenSource m_cancel = new CancellationTokenSource();
        volatile bool m_done;
        long m_total = -1, m_received;

        public string url { get; set; }
        public string method { get; set; } = kHttpVerbGET;
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone => m_done;
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref m_received);
        public float downloadProgress => m_done ? 1f : m_total > 0 ? Interlocked.Read(ref m_received) / (float)m_total : 0f;
        public bool isNetworkError => result == Result.ConnectionError;
        public bool isHttpError => result == Result.ProtocolError;
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler download, UploadHandler upload) : this(url, method) { downloadHandler = download; uploadHandler = upload; }

        public static UnityWebRequest Get(string url) => new UnityWebRequest(url, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Post(string url, string data, string content_type) =>
            new UnityWebRequest(url, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(data)) { contentType = content_type });

        public void SetRequestHeader(string name, string value) => m_headers[name] = value;
        /// <summary>
        /// Always returns null here, whatever headers the response carried; Unity's
        /// GetResponseHeader gives the named header's value from the received response.
        /// </summary>
        public string GetResponseHeader(string name) => null;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Each call starts a new background run, even for a request that was already sent;
            // Unity throws an InvalidOperationException when the same request is sent a second
            // time.
            Task.Run(Run);
            return new UnityWebRequestAsyncOperation { m_request = this };
        }

        public void Abort()
        {
            if (m_done) return;
            m_cancel.Cancel();
        }

        /// <summary>
        /// Only cancels a run that is still going; disposeDownloadHandlerOnDispose is never read
        /// and neither handler is disposed, whereas Unity's Dispose also disposes the handlers.
        /// </summary>
        public void Dispose() => m_cancel.Cancel();

        /// <summary>The hosts setting: where a URL of the code is sent on this machine, or null when it may not be.</summary>
        internal static Uri MapUrl(string url)
        {
            var uri = new Uri(url);
            var hosts = Environment.GetEnvironmentVariable("UNITY_HOSTS") ?? "";
            foreach (var entry in hosts.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = entry.Split('=');
                if (parts.Length != 2) continue;
                var from = parts[0].Trim();
                if (from == uri.Authority || from == uri.Host)
                    return new Uri("http://" + parts[1].Trim() + uri.PathAndQuery);
            }
            return uri.IsLoopback ? uri : null;
        }

        async Task Run()
        {
            var buf = new byte[64 * 1024];
            try
            {
                if (!url.Contains("://") || url.StartsWith("file://"))
                {
                    var path = url.StartsWith("file://") ? new Uri(url).LocalPath : url;
                    var bytes = File.ReadAllBytes(path);
                    m_total = bytes.Length;
                    downloadHandler?.Receive(bytes, bytes.Length);
                    m_received = bytes.Length;
                    Finish(Result.Success, 200, null);
                    return;
                }
                var target = MapUrl(url);
                if (target == null) { Finish(Result.ConnectionError, 0, "Cannot resolve destination host"); return; }
                using var cancel = CancellationTokenSource.CreateLinkedTokenSource(m_cancel.Token);
                if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
                using var request = new HttpRequestMessage(new HttpMethod(method), target);
                // Only the bytes are sent: the upload handler's contentType never becomes a
                // Content-Type header here, whereas Unity sends it when the request has no
                // Content-Type header of its own.
                if (uploadHandler?.m_data != null) request.Content = new ByteArrayContent(uploadHandler.m_data);
                foreach (var h in m_headers)
                    if (!request.Headers.TryAddWithoutValidation(h.Key, h.Value) && request.Content != null)
                    {
                        request.Content.Headers.Remove(h.Key);
                        request.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                using var response = await s_client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel.Token);
                m_total = response.Content.Headers.ContentLength ?? -1;
                using var stream = await response.Content.ReadAsStreamAsync(cancel.Token);
                int n;
                while ((n = await stream.ReadAsync(buf, 0, buf.Length, cancel.Token)) > 0)
                {
                    downloadHandler?.Receive(buf, n);
                    Interlocked.Add(ref m_received, n);
                }
                var code = (int)response.StatusCode;
                Finish(code >= 400 ? Result.ProtocolError : Result.Success, code, code >= 400 ? "HTTP/1.1 " + code + " " + response.ReasonPhrase : null);
            }
            catch (OperationCanceledException) { Finish(Result.ConnectionError, 0, m_cancel.IsCancellationRequested ? "Request aborted" : "Request timeout"); }
            catch (Exception e) { Finish(Result.ConnectionError, 0, e is HttpRequestException ? "Cannot connect to destination host" : e.Message); }
        }

        void Finish(Result r, long code, string err)
        {
            responseCode = code;
            error = err;
            downloadHandler?.Complete(r == Result.Success);
            if (downloadHandler != null) downloadHandler.isDone = true;
            result = r;
            m_done = true;
        }
    }
}

namespace UnityEngine.Video
{
    public class VideoClip : Object { }
    public class VideoPlayer : Behaviour
    {
        public VideoClip clip;
        public bool isLooping;
        public double time;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Only sets the flag: no clip is decoded and time never advances, unlike Unity, where Play
        /// starts playback and time moves with it.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop() { isPlaying = false; time = 0; }
    }
}

// Imported by the levels' scripts, none of whose types they call: the mixer asset stands for it.
namespace UnityTemplateProjects
{
    using UnityEngine;

    /// <summary>Stand-in for the template project's free-fly camera controller: it keeps the camera's pose as its start state.</summary>
    public class SimpleCameraController : MonoBehaviour
    {
        public Vector3 m_start_position;
        public Quaternion m_start_rotation = Quaternion.identity;

        public void OnEnable()
        {
            m_start_position = transform.position;
            m_start_rotation = transform.rotation;
        }
    }
}

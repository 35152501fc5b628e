// Stand-in for the Unity engine (not the engine): UnityWebRequest doing real HTTP via System.Net.Http.
// The HTTP call runs in the background; isDone, result and the completed event change at the start of
// the next EngineLoop.Step after the call ends, as the engine updates them between frames.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal byte[] bytes;
        public byte[] data => bytes;
        public string text => bytes == null ? null : Encoding.UTF8.GetString(bytes);
        public bool isDone { get; internal set; }
        /// <summary>
        /// Dispose does nothing in this stub, while in Unity disposing a download handler frees its
        /// native buffer.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public class UploadHandler : IDisposable
    {
        internal byte[] payload;
        public byte[] data => payload;
        public string contentType { get; set; }
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { payload = data; }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        public override float progress => webRequest.downloadProgress;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        static readonly List<UnityWebRequest> inFlight = new List<UnityWebRequest>();

        readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly CancellationTokenSource abort = new CancellationTokenSource();
        UnityWebRequestAsyncOperation operation;
        volatile bool finished;
        long received, expected = -1;
        long code;
        string err;
        Result res = Result.InProgress;

        public UnityWebRequest() { method = "GET"; }
        public UnityWebRequest(string url) : this() { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
            : this(url, method) { this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET", new DownloadHandlerBuffer(), null);

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        /// <summary>Seconds; 0 means no timeout.</summary>
        public int timeout { get; set; }

        public bool isDone => operation != null && operation.isDone;
        public Result result => isDone ? res : Result.InProgress;
        public long responseCode => isDone ? code : 0;
        public string error => isDone ? err : null;
        public float downloadProgress => isDone ? 1f : expected > 0 ? Math.Min(1f, (float)Interlocked.Read(ref received) / expected) : 0f;

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a Request Header with a null or empty name");
            headers[name] = value;
        }

        string GetRequestHeader(string name) => headers.TryGetValue(name, out var v) ? v : null;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; a request can only be sent once");
            operation = new UnityWebRequestAsyncOperation { webRequest = this };
            lock (inFlight) inFlight.Add(this);
            _ = Task.Run(Run);
            return operation;
        }

        async Task Run()
        {
            CancellationTokenSource timer = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            try
            {
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(timer.Token, abort.Token);
                using var req = new HttpRequestMessage(new HttpMethod(method ?? "GET"), url);
                if (uploadHandler?.payload != null)
                {
                    req.Content = new ByteArrayContent(uploadHandler.payload);
                    string ct = GetRequestHeader("Content-Type") ?? uploadHandler.contentType ?? "application/octet-stream";
                    req.Content.Headers.TryAddWithoutValidation("Content-Type", ct);
                }
                foreach (var h in headers)
                {
                    if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) continue;
                    req.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                using var resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false);
                code = (long)resp.StatusCode;
                expected = resp.Content.Headers.ContentLength ?? -1;
                var body = new System.IO.MemoryStream();
                using (var stream = await resp.Content.ReadAsStreamAsync(linked.Token).ConfigureAwait(false))
                {
                    var buf = new byte[81920];
                    int n;
                    while ((n = await stream.ReadAsync(buf, 0, buf.Length, linked.Token).ConfigureAwait(false)) > 0)
                    {
                        body.Write(buf, 0, n);
                        Interlocked.Add(ref received, n);
                    }
                }
                if (downloadHandler != null) { downloadHandler.bytes = body.ToArray(); downloadHandler.isDone = true; }
                if (code >= 400)
                {
                    res = Result.ProtocolError;
                    err = "HTTP/1.1 " + code + " " + resp.ReasonPhrase;
                }
                else res = Result.Success;
            }
            catch (OperationCanceledException)
            {
                res = Result.ConnectionError;
                err = abort.IsCancellationRequested ? "Request aborted" : "Request timeout";
            }
            catch (Exception e)
            {
                res = Result.ConnectionError;
                err = e is HttpRequestException ? "Cannot connect to destination host (" + e.Message + ")" : e.Message;
            }
            finally
            {
                timer.Dispose();
                finished = true;
            }
        }

        // called by EngineLoop.Step: publishes requests that finished since the last frame
        internal static void DispatchCompleted()
        {
            List<UnityWebRequest> done = null;
            lock (inFlight)
            {
                for (int i = inFlight.Count - 1; i >= 0; i--)
                    if (inFlight[i].finished) { (done ??= new List<UnityWebRequest>()).Add(inFlight[i]); inFlight.RemoveAt(i); }
            }
            if (done == null) return;
            for (int i = done.Count - 1; i >= 0; i--)
            {
                done[i].operation.done = true;
                done[i].operation.SendCompleted();
            }
        }

        /// <summary>
        /// Dispose here only cancels a request still in flight, while Unity's Dispose also aborts
        /// the request and, by default, disposes the download and upload handlers; this stub leaves
        /// both handlers alone.
        /// </summary>
        public void Dispose() => abort.Cancel();
    }
}

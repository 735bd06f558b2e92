// Stand-in for UnityEngine.Networking (UnityWebRequest and its handlers): real HTTP through HttpClient on the thread
// pool; the answer is handed over on the main loop (PlayerLoop.Post), where the operation becomes done, so that
// `yield return request.SendWebRequest()` and `await request.SendWebRequest()` both continue on the frame loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Sends once and finishes on the main loop; unlike Unity's UnityWebRequest, it has no timeout,
    /// Abort or progress members.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        /// <summary>
        /// HttpClient's default timeout of 100 seconds applies to every request, which then ends as
        /// a ConnectionError with "Request timeout"; Unity's default timeout of 0 waits without
        /// limit.
        /// </summary>
        static readonly HttpClient client = new HttpClient(new HttpClientHandler { UseProxy = false });

        readonly string url;
        readonly string method;
        readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        UnityWebRequestAsyncOperation operation;

        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public void SetRequestHeader(string name, string value)
        {
            headers.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its request can't be sent again.");
            operation = new UnityWebRequestAsyncOperation();
            var body = uploadHandler?.data;
            var post = PlayerLoop.Poster();
            Task.Run(async () =>
            {
                var (code, data, res, err) = await Exchange(body);
                post(() =>
                {
                    responseCode = code;
                    result = res;
                    error = err;
                    downloadHandler?.Receive(data);
                    operation.Complete();
                });
            });
            return operation;
        }

        async Task<(long, byte[], Result, string)> Exchange(byte[] body)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.IsFile)
            {
                // a path or file:// URL, as Unity reads streaming assets on some platforms
                var path = uri != null && uri.IsFile ? uri.LocalPath : url;
                if (!File.Exists(path)) return (0, null, Result.ConnectionError, "Cannot connect to destination host");
                return (200, File.ReadAllBytes(path), Result.Success, null);
            }
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(method), uri);
                if (body != null) message.Content = new ByteArrayContent(body);
                foreach (var h in headers)
                {
                    if (h.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                    {
                        message.Content ??= new ByteArrayContent(Array.Empty<byte>());
                        message.Content.Headers.Remove(h.Key);
                        message.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                    else message.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                if (message.Content != null && message.Content.Headers.ContentType == null && body != null)
                    message.Content.Headers.TryAddWithoutValidation("Content-Type", "application/octet-stream");
                using var response = await client.SendAsync(message);
                var data = await response.Content.ReadAsByteArrayAsync();
                int code = (int)response.StatusCode;
                return code >= 400
                    ? (code, data, Result.ProtocolError, $"HTTP/1.1 {code} {response.ReasonPhrase}")
                    : (code, data, Result.Success, null);
            }
            catch (TaskCanceledException) { return (0, null, Result.ConnectionError, "Request timeout"); }
            catch (HttpRequestException) { return (0, null, Result.ConnectionError, "Cannot connect to destination host"); }
        }

        /// <summary>
        /// Only drops the references to the handlers; Unity's Dispose also releases the request's
        /// native resources and, by default, disposes its handlers.
        /// </summary>
        public void Dispose()
        {
            uploadHandler = null;
            downloadHandler = null;
        }
    }

    /// <summary>The send in progress: `yield return`-able (an AsyncOperation the coroutine runner polls) and awaitable.</summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        readonly object gate = new object();
        List<Action> continuations = new List<Action>();

        internal void Complete()
        {
            List<Action> run;
            lock (gate)
            {
                isDone = true;
                run = continuations;
                continuations = null;
            }
            foreach (var c in run) c();
        }

        public Awaiter GetAwaiter() => new Awaiter(this);

        public readonly struct Awaiter : INotifyCompletion
        {
            readonly UnityWebRequestAsyncOperation op;
            internal Awaiter(UnityWebRequestAsyncOperation op) { this.op = op; }
            public bool IsCompleted => op.isDone;
            public void GetResult() { }

            public void OnCompleted(Action continuation)
            {
                lock (op.gate)
                {
                    if (op.continuations != null) { op.continuations.Add(continuation); return; }
                }
                PlayerLoop.Post(continuation);
            }
        }
    }

    public abstract class UploadHandler
    {
        internal byte[] data;
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public abstract class DownloadHandler
    {
        byte[] bytes;
        internal void Receive(byte[] data) => bytes = data;
        public string text => bytes == null ? "" : Encoding.UTF8.GetString(bytes);
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }
}

// Part of the Unity stand-in (stubs/UnityEngine): UnityWebRequest and its handlers, doing real HTTP through
// System.Net.Http on a background task. The operation returned by SendWebRequest is done when the reply (or the
// failure) has arrived; a coroutine yielding it waits until then.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler
    {
        internal byte[] data;
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class DownloadHandler
    {
        internal volatile byte[] data;
        // The body received, as UTF-8 text ("" before a reply or when it had none).
        public string text => data == null ? "" : Encoding.UTF8.GetString(data);
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        public DownloadHandlerBuffer() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation() { }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        readonly string url, method;
        readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        readonly CancellationTokenSource abort = new CancellationTokenSource();
        UnityWebRequestAsyncOperation operation;
        volatile Result outcome = Result.InProgress;
        long code;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        // Seconds before the request is given up (a connection error); 0: no limit.
        public int timeout { get; set; }
        // The HTTP status of the reply; 0 until one arrives (and when none does).
        public long responseCode => Interlocked.Read(ref code);
        public Result result => outcome;

        public void SetRequestHeader(string name, string value) { headers.Add(new KeyValuePair<string, string>(name, value)); }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; it cannot be sent again");
            operation = new UnityWebRequestAsyncOperation();
            var op = operation;
            var body = uploadHandler?.data;
            var download = downloadHandler;
            int seconds = timeout;
            Task.Run(async () =>
            {
                try
                {
                    using var message = new HttpRequestMessage(new HttpMethod(method), url);
                    if (body != null)
                    {
                        message.Content = new ByteArrayContent(body);
                        message.Content.Headers.TryAddWithoutValidation("Content-Type", "application/octet-stream");
                    }
                    foreach (var h in headers)
                        if (!message.Headers.TryAddWithoutValidation(h.Key, h.Value) && message.Content != null)
                        {
                            message.Content.Headers.Remove(h.Key);
                            message.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                        }
                    using var limit = CancellationTokenSource.CreateLinkedTokenSource(abort.Token);
                    if (seconds > 0) limit.CancelAfter(TimeSpan.FromSeconds(seconds));
                    using var reply = await client.SendAsync(message, limit.Token);
                    var bytes = await reply.Content.ReadAsByteArrayAsync(limit.Token);
                    Interlocked.Exchange(ref code, (long)reply.StatusCode);
                    if (download != null) download.data = bytes;
                    // The only outcomes here are Success, ProtocolError (status 400 or above, as
                    // in Unity) and ConnectionError, which covers any exception, a timeout or
                    // Dispose's abort included. DataProcessingError, which Unity gives when a
                    // download handler fails to process the body, never occurs in this stub.
                    outcome = (int)reply.StatusCode >= 400 ? Result.ProtocolError : Result.Success;
                }
                catch (Exception)
                {
                    outcome = Result.ConnectionError;
                }
                finally
                {
                    op.done = true;
                }
            });
            return operation;
        }

        // Aborts a request still running.
        public void Dispose()
        {
            if (operation != null && !operation.isDone) abort.Cancel();
        }
    }
}

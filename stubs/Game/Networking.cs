// Stand-in for Unity's UnityWebRequest (UnityEngine.Networking): makes the real HTTP request with
// HttpClient and reports it the way Unity does.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;

namespace UnityEngine.Networking
{
    public class UploadHandler { public byte[] data; }
    public class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) { this.data = data; } }
    public class DownloadHandler { public string text; }
    public class DownloadHandlerBuffer : DownloadHandler { }
    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }
        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        readonly string url, method;
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        public UploadHandler uploadHandler;
        public DownloadHandler downloadHandler;
        public int timeout;
        public Result result;
        public string error;
        public long responseCode;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public void SetRequestHeader(string name, string value) { headers[name] = value; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            Run(op);
            return op;
        }

        // Success on a 2xx status, ProtocolError on another (the body is kept), ConnectionError when
        // nothing answers in time.
        async void Run(AsyncOperation op)
        {
            var msg = new HttpRequestMessage(new HttpMethod(method), url);
            if (uploadHandler != null) msg.Content = new ByteArrayContent(uploadHandler.data);
            foreach (var h in headers)
                if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value)) msg.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
            using (var cts = new CancellationTokenSource(timeout > 0 ? TimeSpan.FromSeconds(timeout) : Timeout.InfiniteTimeSpan))
            {
                try
                {
                    var res = await client.SendAsync(msg, cts.Token);
                    responseCode = (long)res.StatusCode;
                    var body = await res.Content.ReadAsStringAsync(cts.Token);
                    if (downloadHandler != null) downloadHandler.text = body;
                    result = res.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                    if (!res.IsSuccessStatusCode) error = "HTTP/1.1 " + responseCode + " " + res.ReasonPhrase;
                }
                catch (Exception e)
                {
                    result = Result.ConnectionError;
                    error = cts.IsCancellationRequested ? "Request timeout" : e.Message;
                }
            }
            op.isDone = true;
        }

        /// <summary>
        /// Dispose does nothing in this stub; Unity's frees the request's native memory and
        /// disposes its upload and download handlers.
        /// </summary>
        public void Dispose() { }
    }
}

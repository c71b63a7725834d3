// Stand-in for UnityEngine.Networking: Unity can't run here. SendWebRequest makes a real HTTP request
// with System.Net.Http in the background and feeds the body to the download handler as it arrives.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal byte[] Buffer = new byte[16 * 1024];

        protected internal virtual void ReceiveContentLengthHeader(ulong contentLength)
        {
        }

        protected internal virtual bool ReceiveData(byte[] data, int dataLength)
        {
            return true;
        }

        public virtual void Dispose()
        {
        }
    }

    public class DownloadHandlerScript : DownloadHandler
    {
        /// <summary>Every chunk is handed over in this buffer, so none is larger than it.</summary>
        public DownloadHandlerScript(byte[] preallocatedBuffer)
        {
            Buffer = preallocatedBuffer;
        }
    }

    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";

        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private readonly Dictionary<string, string> _requestHeaders = new Dictionary<string, string>();
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private Dictionary<string, string> _responseHeaders =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private volatile bool _isDone;
        private volatile bool _aborted;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        /// <summary>Seconds; 0 means no timeout.</summary>
        public int timeout { get; set; }
        /// <summary>0 follows no redirect.</summary>
        public int redirectLimit { get; set; } = 32;
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public bool disposeCertificateHandlerOnDispose { get; set; } = true;
        public bool isDone => _isDone;
        public Result result { get; private set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }

        public void SetRequestHeader(string name, string value)
        {
            _requestHeaders[name] = value;
        }

        public string GetResponseHeader(string name)
        {
            return _responseHeaders.TryGetValue(name, out var value) ? value : null;
        }

        /// <summary>
        /// Returns nothing here, whereas Unity's SendWebRequest returns an operation a coroutine
        /// can yield on; callers of this stub can only poll isDone.
        /// </summary>
        public void SendWebRequest()
        {
            result = Result.InProgress;
            // The transfer runs on the thread pool, so ReceiveContentLengthHeader and ReceiveData
            // are called off the caller's thread. Unity calls a DownloadHandlerScript's callbacks
            // on the main thread.
            Task.Run(TransferAsync);
        }

        public void Abort()
        {
            _aborted = true;
            _cancellation.Cancel();
        }

        public void Dispose()
        {
            _cancellation.Cancel();
            if (disposeDownloadHandlerOnDispose)
            {
                downloadHandler?.Dispose();
            }
        }

        private async Task TransferAsync()
        {
            var handler = new HttpClientHandler { AllowAutoRedirect = redirectLimit > 0 };
            if (redirectLimit > 0)
            {
                handler.MaxAutomaticRedirections = redirectLimit;
            }
            if (timeout > 0)
            {
                _cancellation.CancelAfter(TimeSpan.FromSeconds(timeout));
            }
            try
            {
                using (var client = new HttpClient(handler))
                using (var request = new HttpRequestMessage(new HttpMethod(method), url))
                {
                    client.Timeout = Timeout.InfiniteTimeSpan;
                    foreach (var header in _requestHeaders)
                    {
                        request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                    using (var response = await client.SendAsync(
                        request, HttpCompletionOption.ResponseHeadersRead, _cancellation.Token))
                    {
                        _responseHeaders = response.Headers.Concat(response.Content.Headers).ToDictionary(
                            pair => pair.Key, pair => string.Join(", ", pair.Value), StringComparer.OrdinalIgnoreCase);
                        responseCode = (long)response.StatusCode;
                        url = response.RequestMessage.RequestUri.AbsoluteUri;
                        if (!await ReceiveBodyAsync(response))
                        {
                            result = Result.DataProcessingError;
                            error = "Request aborted by download handler";
                        }
                        else if (responseCode >= 400)
                        {
                            result = Result.ProtocolError;
                            error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                        }
                        else
                        {
                            result = Result.Success;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                result = Result.ConnectionError;
                error = _aborted ? "Request aborted"
                    : _cancellation.IsCancellationRequested ? "Request timeout"
                    : "Cannot connect to destination host: " + (exception.GetBaseException().Message);
            }
            finally
            {
                _isDone = true;
            }
        }

        private async Task<bool> ReceiveBodyAsync(HttpResponseMessage response)
        {
            var contentLength = response.Content.Headers.ContentLength;
            if (contentLength.HasValue)
            {
                downloadHandler?.ReceiveContentLengthHeader((ulong)contentLength.Value);
            }
            var buffer = downloadHandler?.Buffer ?? new byte[16 * 1024];
            using (var stream = await response.Content.ReadAsStreamAsync())
            {
                int read;
                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, _cancellation.Token)) > 0)
                {
                    if (downloadHandler != null && !downloadHandler.ReceiveData(buffer, read))
                    {
                        return false;
                    }
                }
            }
            // Unity also calls the handler's CompleteContent after the last chunk; this stub makes
            // no such call.
            return true;
        }
    }
}

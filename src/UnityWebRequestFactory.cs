/*
 * Builds GET requests for update information on top of UnityWebRequest. CreateGet checks the URL,
 * timeout, redirect limit, size cap and ETag, then returns a wrapper that owns one request and a
 * download handler that refuses data past the byte cap. Callers send once, poll IsDone, read the
 * result properties and then dispose. After disposal the properties return null, zero or false
 * rather than touching the released request.
 */
using System;
using System.IO;
using UnityEngine.Networking;

namespace FenneDex.AvatarRecoveryUpdater
{
    /// <summary>
    /// UnityWebRequest を取得 GET 境界として包む実装。
    /// </summary>
    internal sealed class UnityWebRequestFactory : IUpdateWebRequestFactory
    {
        /// <summary>
        /// When true, plain http is also accepted for loopback hosts; the parameterless constructor
        /// leaves it false.
        /// </summary>
        private readonly bool _allowLoopbackHttpForTests;

        internal UnityWebRequestFactory()
            : this(false)
        {
        }

        internal UnityWebRequestFactory(bool allowLoopbackHttpForTests)
        {
            _allowLoopbackHttpForTests = allowLoopbackHttpForTests;
        }

        /// <inheritdoc/>
        public IUpdateWebRequest CreateGet(
            string url,
            int timeoutSeconds,
            int redirectLimit,
            int maximumResponseBytes,
            string ifNoneMatch)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var parsedUrl) ||
                (!string.Equals(parsedUrl.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
                 (!_allowLoopbackHttpForTests ||
                  !parsedUrl.IsLoopback ||
                  !string.Equals(parsedUrl.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))))
            {
                throw new ArgumentException("更新情報URLは固定HTTPS URLである必要があります。", nameof(url));
            }
            // A redirect limit of zero is allowed, while the timeout and size cap must be
            // positive.
            if (timeoutSeconds <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(timeoutSeconds));
            }
            if (redirectLimit < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(redirectLimit));
            }
            if (maximumResponseBytes <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maximumResponseBytes));
            }
            // Which ETag values pass is decided by UpdateCacheStore; an empty value simply adds no
            // header below.
            if (!UpdateCacheStore.IsValidEtag(ifNoneMatch))
            {
                throw new ArgumentException("If-None-Match の値が不正です。", nameof(ifNoneMatch));
            }

            // Passes the parsed absolute form of the URL rather than the caller's original string.
            return new UnityUpdateWebRequest(
                parsedUrl.AbsoluteUri,
                timeoutSeconds,
                redirectLimit,
                maximumResponseBytes,
                ifNoneMatch);
        }

        private sealed class UnityUpdateWebRequest : IUpdateWebRequest
        {
            private readonly UnityWebRequest _request;
            private readonly SizeLimitedDownloadHandler _downloadHandler;
            /// <summary>
            /// Guards against sending twice, since one UnityWebRequest can only be sent once.
            /// </summary>
            private bool _sent;
            private bool _disposed;

            internal UnityUpdateWebRequest(
                string url,
                int timeoutSeconds,
                int redirectLimit,
                int maximumResponseBytes,
                string ifNoneMatch)
            {
                _downloadHandler = new SizeLimitedDownloadHandler(maximumResponseBytes);
                // With these flags, disposing the request also disposes the size-limited handler.
                _request = new UnityWebRequest(url, UnityWebRequest.kHttpVerbGET)
                {
                    downloadHandler = _downloadHandler,
                    timeout = timeoutSeconds,
                    redirectLimit = redirectLimit,
                    disposeDownloadHandlerOnDispose = true,
                    disposeUploadHandlerOnDispose = true,
                    disposeCertificateHandlerOnDispose = true
                };
                _request.SetRequestHeader("Accept", "application/json");
                // The header is only added for a non-empty ETag, so the server can reply 304 when
                // the cached manifest is current.
                if (!string.IsNullOrEmpty(ifNoneMatch))
                {
                    _request.SetRequestHeader("If-None-Match", ifNoneMatch);
                }
            }

            /// <inheritdoc/>
            public bool IsDone => !_disposed && _request.isDone;

            /// <inheritdoc/>
            public bool Succeeded => !_disposed &&
                                     !_downloadHandler.LimitExceeded &&
                                     _request.result == UnityWebRequest.Result.Success;

            /// <inheritdoc/>
            public long ResponseCode => _disposed ? 0 : _request.responseCode;

            /// <inheritdoc/>
            public string FinalUrl => _disposed ? null : _request.url;

            /// <inheritdoc/>
            public string ResponseEtag => _disposed ? null : _request.GetResponseHeader("ETag");

            /// <inheritdoc/>
            public string Error => _downloadHandler.LimitExceeded
                ? "応答サイズが上限を超えています。"
                : _disposed ? "リクエストは破棄済みです。" : _request.error;

            /// <inheritdoc/>
            public byte[] ResponseBytes => _disposed ? null : _downloadHandler.GetBytes();

            /// <inheritdoc/>
            public void Send()
            {
                // Send is refused after disposal and on a second call.
                if (_disposed)
                {
                    throw new ObjectDisposedException(nameof(UnityUpdateWebRequest));
                }
                if (_sent)
                {
                    throw new InvalidOperationException("リクエストはすでに送信済みです。");
                }

                _sent = true;
                _request.SendWebRequest();
            }

            /// <inheritdoc/>
            public void Abort()
            {
                // Abort only acts on a sent, unfinished request; in every other state it does
                // nothing.
                if (!_disposed && _sent && !_request.isDone)
                {
                    _request.Abort();
                }
            }

            /// <inheritdoc/>
            public void Dispose()
            {
                if (_disposed)
                {
                    return;
                }

                // The flag is set first so that repeated calls return early. The memory stream is
                // freed separately because the request's disposal only covers the handler.
                _disposed = true;
                _request.Dispose();
                _downloadHandler.DisposeStorage();
            }
        }

        /// <summary>
        /// Collects the response in memory and stops the transfer once the byte cap is passed.
        /// </summary>
        private sealed class SizeLimitedDownloadHandler : DownloadHandlerScript
        {
            private const int TransferBufferBytes = 64 * 1024;

            private readonly int _maximumResponseBytes;
            private readonly MemoryStream _stream;

            /// <summary>
            /// The transfer buffer is the smaller of the cap and 64 KiB: a cap of 10,000 gives a
            /// 10,000-byte buffer, and a cap of 1,000,000 gives 65,536.
            /// </summary>
            internal SizeLimitedDownloadHandler(int maximumResponseBytes)
                : base(new byte[Math.Min(maximumResponseBytes, TransferBufferBytes)])
            {
                _maximumResponseBytes = maximumResponseBytes;
                _stream = new MemoryStream(Math.Min(maximumResponseBytes, TransferBufferBytes));
            }

            /// <summary>
            /// Once set it never resets, so Error reports the size message and GetBytes returns
            /// null, even after disposal.
            /// </summary>
            internal bool LimitExceeded { get; private set; }

            internal byte[] GetBytes()
            {
                return LimitExceeded ? null : _stream.ToArray();
            }

            internal void DisposeStorage()
            {
                _stream.Dispose();
            }

            protected override void ReceiveContentLengthHeader(ulong contentLength)
            {
                // A declared Content-Length above the cap marks the response as too large up
                // front, so the next ReceiveData call rejects the data.
                if (contentLength > (ulong)_maximumResponseBytes)
                {
                    LimitExceeded = true;
                }
            }

            protected override bool ReceiveData(byte[] data, int dataLength)
            {
                // Returning false tells Unity to stop the download.
                if (LimitExceeded || data == null || dataLength < 0 || dataLength > data.Length)
                {
                    return false;
                }
                if (dataLength == 0)
                {
                    return true;
                }
                // Written as a subtraction so the sum cannot overflow int. With a cap of 100 and
                // 90 bytes stored, a 20-byte chunk gives 90 > 80 and is rejected, while a 10-byte
                // chunk gives 90 > 90, which is false, so exactly 100 bytes are allowed.
                if (_stream.Length > _maximumResponseBytes - dataLength)
                {
                    LimitExceeded = true;
                    return false;
                }

                _stream.Write(data, 0, dataLength);
                return true;
            }
        }
    }
}

/*
 * Returns an identifier that stays fixed for the rest of the current Unity Editor session. A new
 * GUID in 32-hex-digit form is created on the first request and stored in SessionState.
 */
using System;
using UnityEditor;

namespace FenneDex.AvatarRecoveryUpdater
{
    /// <summary>
    /// Unity の SessionState を使って Editor セッションごとの識別子を返す。
    /// </summary>
    internal sealed class UnityEditorSessionIdProvider : IEditorSessionIdProvider
    {
        private const string SessionIdKey = "FenneDex.AvatarRecoveryUpdater.EditorSessionId";

        /// <inheritdoc/>
        public string GetSessionId()
        {
            // An empty string means no ID has been stored yet in this session; SessionState values
            // do not survive an Editor restart.
            var existing = SessionState.GetString(SessionIdKey, string.Empty);
            if (!string.IsNullOrEmpty(existing))
            {
                return existing;
            }

            existing = Guid.NewGuid().ToString("N");
            SessionState.SetString(SessionIdKey, existing);
            return existing;
        }
    }
}

using System;
using System.Collections.Generic;
using UnityEngine;

namespace FenneDex.AvatarRecoveryUpdater
{
    /// <summary>
    /// Keeps update notifications at one visible logical notification per Editor session and version.
    /// </summary>
    internal sealed class UpdateNotificationSessionGuard
    {
        private readonly IUpdateCheckCache _cache;
        private readonly IEditorSessionIdProvider _sessionIdProvider;
        private readonly IUpdateClock _clock;
        /// <summary>
        /// Reservations made by this instance, keyed by session id and version. The persisted
        /// LastNotificationSessionId and LastNotifiedVersion carry the same fact across new
        /// instances within one session.
        /// </summary>
        private readonly HashSet<string> _reservedNotifications =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Create a session guard.</summary>
        /// <param name="cache">User-local update cache boundary.</param>
        /// <param name="sessionIdProvider">Provider returning the current Editor session identifier.</param>
        /// <param name="clock">Current UTC time source.</param>
        internal UpdateNotificationSessionGuard(
            IUpdateCheckCache cache,
            IEditorSessionIdProvider sessionIdProvider,
            IUpdateClock clock)
        {
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _sessionIdProvider = sessionIdProvider
                ?? throw new ArgumentNullException(nameof(sessionIdProvider));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        }

        /// <summary>
        /// Reserve exactly one update notification per Editor session and version.
        /// </summary>
        /// <param name="result">Completed check result to notify.</param>
        /// <param name="allowExistingReservation">
        /// Manual checks can reuse an already-reserved notification while still showing the user result.
        /// </param>
        /// <returns>True only when this result may be shown now.</returns>
        internal bool TryReserve(
            UpdateCheckResult result,
            bool allowExistingReservation = false)
        {
            // Only UpdateAvailable results with a parseable version, a parseable sequence and a
            // lowercase hash may be shown.
            if (!IsVerifiedUpdateResult(result))
                return false;

            try
            {
                // The session identifier is intentionally minimal metadata. It is not a credential,
                // a security boundary, or a substitute for cache ownership and rollback checks.
                var sessionId = _sessionIdProvider.GetSessionId();
                if (string.IsNullOrEmpty(sessionId))
                    return false;

                // Session "s1" and version 1.3.0 give the key "s1\n1.3.0", so a different version
                // in the same session gets its own notification.
                var notificationKey = sessionId + "\n" + result.LatestVersion;
                if (!_cache.TryLoadState(out var state, out var loadError) || state == null)
                {
                    LogStateLoadFailure(loadError);
                    return false;
                }
                // A result whose version, sequence or hash no longer matches the stored verified
                // values has been superseded and is not shown.
                if (!MatchesVerifiedResult(state, result))
                    return false;
                // A repeat returns false for automatic callers; a manual caller passing
                // allowExistingReservation may show it again.
                if (_reservedNotifications.Contains(notificationKey))
                    return allowExistingReservation;
                if (string.Equals(
                        state.LastNotificationSessionId,
                        sessionId,
                        StringComparison.Ordinal)
                    && string.Equals(
                        state.LastNotifiedVersion,
                        result.LatestVersion,
                        StringComparison.Ordinal))
                {
                    // The stored record shows this session already reserved the version, so the
                    // set is refilled without another save.
                    _reservedNotifications.Add(notificationKey);
                    return allowExistingReservation;
                }

                // Do not mutate the freshly loaded object. The cache fingerprint protects other
                // concurrent state fields from being overwritten by this save.
                var updatedState = CloneState(state);
                updatedState.LastNotificationSessionId = sessionId;
                updatedState.LastNotifiedVersion = result.LatestVersion;
                if (!_cache.TrySaveState(updatedState, out var saveError))
                {
                    if (!string.IsNullOrEmpty(saveError))
                    {
                        Debug.LogWarning(
                            $"[AvatarRecovery Updater] 通知済み状態を保存できませんでした: {saveError}");
                    }
                    return false;
                }

                // Read back now: there is no UI side effect until this reservation is durable.
                if (!_cache.TryLoadState(out var confirmedState, out var confirmationError)
                    || confirmedState == null)
                {
                    LogStateLoadFailure(confirmationError);
                    return false;
                }

                // Every verified field and both notification fields must read back as written; any
                // difference means nothing is shown.
                if (!MatchesVerifiedResult(confirmedState, result)
                    || !string.Equals(
                        confirmedState.LastNotificationSessionId,
                        sessionId,
                        StringComparison.Ordinal)
                    || !string.Equals(
                        confirmedState.LastNotifiedVersion,
                        result.LatestVersion,
                        StringComparison.Ordinal))
                {
                    return false;
                }

                // The key enters the set only after a confirmed save, so a failed attempt can be
                // tried again later.
                _reservedNotifications.Add(notificationKey);
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                return false;
            }
        }

        /// <summary>
        /// Moves the next automatic check to now+24h after a notification result.
        /// </summary>
        /// <param name="result">Completed check result whose notification path owns the state update.</param>
        internal bool TrySuppressAutomaticChecks(UpdateCheckResult result)
        {
            if (!IsVerifiedUpdateResult(result))
                return false;

            try
            {
                // The result may have been created before a manual check waited for a response.
                // Reload the durable state and update only a verified result for its current mirror.
                if (!_cache.TryLoadState(out var state, out var loadError) || state == null)
                {
                    LogStateLoadFailure(loadError);
                    return false;
                }
                if (!MatchesVerifiedResult(state, result))
                    return false;

                var now = _clock.UtcNow;
                var nextAutomaticCheck = now + UpdaterConstants.AutomaticCheckInterval;
                var updatedState = CloneState(state);
                // This only extends the window: a stored next check later than now plus the
                // interval is kept.
                if (updatedState.NextAutomaticCheckUtc == null
                    || updatedState.NextAutomaticCheckUtc.Value < nextAutomaticCheck)
                {
                    updatedState.NextAutomaticCheckUtc = nextAutomaticCheck;
                }
                if (!_cache.TrySaveState(updatedState, out var saveError))
                {
                    if (!string.IsNullOrEmpty(saveError))
                    {
                        Debug.LogWarning(
                            $"[AvatarRecovery Updater] 通知後の24時間抑止を保存できませんでした: {saveError}");
                    }
                    return false;
                }

                if (!_cache.TryLoadState(out var confirmedState, out var confirmationError)
                    || confirmedState == null)
                {
                    LogStateLoadFailure(confirmationError);
                    return false;
                }

                // True only when the read-back state still matches and its next check is at or
                // after the target time.
                return MatchesVerifiedResult(confirmedState, result)
                    && confirmedState.NextAutomaticCheckUtc != null
                    && confirmedState.NextAutomaticCheckUtc.Value >= nextAutomaticCheck;
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                return false;
            }
        }

        private static void LogStateLoadFailure(string error)
        {
            // Persistent state matters even when the shared cache emits no diagnostic.
            Debug.LogWarning(
                "[AvatarRecovery Updater] 保存済み状態を安全に読み込めないため、通知状態を変更しませんでした。"
                + (string.IsNullOrWhiteSpace(error) ? string.Empty : " " + error));
        }

        private static bool IsVerifiedUpdateResult(UpdateCheckResult result)
        {
            return result != null
                && result.Status == UpdateCheckStatus.UpdateAvailable
                && SemanticVersion.TryParse(result.LatestVersion, out var latestVersion)
                && ManifestSequenceUtility.TryParse(
                    result.VerifiedManifestSequence,
                    out var sequence)
                && IsLowerHexSha256(result.VerifiedManifestPayloadSha256);
        }

        private static bool MatchesVerifiedResult(
            UpdateCheckState state,
            UpdateCheckResult result)
        {
            return state != null
                && result != null
                && string.Equals(
                    state.LastVerifiedLatestVersion,
                    result.LatestVersion,
                    StringComparison.Ordinal)
                && string.Equals(
                    state.LastVerifiedManifestSequence,
                    result.VerifiedManifestSequence,
                    StringComparison.Ordinal)
                && string.Equals(
                    state.LastVerifiedManifestPayloadSha256,
                    result.VerifiedManifestPayloadSha256,
                    StringComparison.Ordinal);
        }

        private static bool IsLowerHexSha256(string value)
        {
            if (value == null
                || value.Length != UpdaterConstants.Sha256HexLength)
            {
                return false;
            }

            foreach (var character in value)
            {
                if ((character < '0' || character > '9')
                    && (character < 'a' || character > 'f'))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Every field of UpdateCheckState must be copied here. A field left out would be saved
        /// with its default value.
        /// </summary>
        private static UpdateCheckState CloneState(UpdateCheckState source)
        {
            return new UpdateCheckState
            {
                SchemaVersion = source.SchemaVersion,
                StateKey = source.StateKey,
                NextAutomaticCheckUtc = source.NextAutomaticCheckUtc,
                LastSuccessfulCheckUtc = source.LastSuccessfulCheckUtc,
                LastVerifiedLatestVersion =
                    source.LastVerifiedLatestVersion,
                LastVerifiedManifestSequence =
                    source.LastVerifiedManifestSequence,
                LastVerifiedManifestPayloadSha256 =
                    source.LastVerifiedManifestPayloadSha256,
                LastNotifiedVersion = source.LastNotifiedVersion,
                LastNotificationSessionId = source.LastNotificationSessionId
            };
        }
    }
}

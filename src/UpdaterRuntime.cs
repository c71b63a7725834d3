/*
 * Keeps the editor's single update-check service alive and routes its results to the notification
 * UI. It also holds one pending manual result that waits until the editor can show it.
 * EnsureInitialized builds the service, the notification guard and the revalidator on first use,
 * shares one cache, clock and manifest processor between them, and restores any pending result
 * saved in SessionState. While a check is running or a result is pending, Poll is hooked to
 * EditorApplication.update; it advances the service and tries to show the pending result, and
 * unhooks itself once neither remains. The pending result is mirrored in SessionState so it can
 * outlive an assembly reload, and Shutdown decides whether to keep it.
 */
using System;
using UnityEditor;
using UnityEngine;

namespace FenneDex.AvatarRecoveryUpdater
{
    /// <summary>Owns the Updater runtime lifetime and forwards check results to UI.</summary>
    internal static class UpdaterRuntime
    {
        /// <summary>
        /// This flag marks that the other pending keys hold a result. The other keys are read only
        /// while it is true.
        /// </summary>
        private const string PendingManualResultKey = "FenneDex.AvatarRecoveryUpdater.PendingManualResult";
        private const string PendingManualInstalledVersionKey = "FenneDex.AvatarRecoveryUpdater.PendingManualInstalledVersion";
        private const string PendingManualLatestVersionKey = "FenneDex.AvatarRecoveryUpdater.PendingManualLatestVersion";
        private const string PendingManualErrorKey = "FenneDex.AvatarRecoveryUpdater.PendingManualError";
        private const string PendingManualStatusKey = "FenneDex.AvatarRecoveryUpdater.PendingManualStatus";
        private const string PendingManualManifestSequenceKey = "FenneDex.AvatarRecoveryUpdater.PendingManualManifestSequence";
        private const string PendingManualManifestPayloadSha256Key = "FenneDex.AvatarRecoveryUpdater.PendingManualManifestPayloadSha256";
        /// <summary>
        /// An environment variable that may hold a loopback http URL of a stand-in update server.
        /// </summary>
        private const string NotificationManifestUrlVariable = "FENNEDEX_AVATAR_RECOVERY_UPDATER_NOTIFICATION_MANIFEST_URL";
        /// <summary>
        /// These are null until EnsureInitialized runs and again after Shutdown.
        /// </summary>
        private static UpdateCheckService? _service;
        private static UpdateNotificationSessionGuard? _notificationGuard;
        private static PendingUpdateResultRevalidator? _pendingResultRevalidator;
        /// <summary>
        /// This is the in-memory copy of the SessionState record; both are cleared together once
        /// the result is shown.
        /// </summary>
        private static UpdateCheckResult? _pendingManualResult;
        /// <summary>
        /// This flag keeps Poll from being subscribed to EditorApplication.update more than once.
        /// </summary>
        private static bool _polling;

        internal static bool IsChecking => _service != null && _service.IsRunning;

        /// <summary>
        /// The result is copied with its trigger changed to Manual. When it is shown later, it
        /// takes the manual path, so a refused reservation still produces a dialog instead of
        /// disappearing.
        /// </summary>
        internal static void DeferUpdateNotification(UpdateCheckResult result)
        {
            if (result == null || result.Status != UpdateCheckStatus.UpdateAvailable) return;
            _pendingManualResult = new UpdateCheckResult(
                UpdateCheckStatus.UpdateAvailable,
                UpdateCheckTrigger.Manual,
                result.InstalledVersion,
                result.LatestVersion,
                result.CheckedAtUtc,
                result.UsedCachedManifest,
                result.Error,
                result.VerifiedManifestSequence,
                result.VerifiedManifestPayloadSha256);
            PersistPendingManualResult(_pendingManualResult);
            StartPolling();
        }

        /// <summary>
        /// This method does nothing unless SessionState holds a pending result. EnsureInitialized
        /// loads that result into memory before the first attempt to show it. Polling starts only
        /// if the editor is not yet ready to show it.
        /// </summary>
        internal static void ResumePendingManualResult()
        {
            if (!SessionState.GetBool(PendingManualResultKey, false)) return;
            EnsureInitialized();
            ShowPendingManualResultWhenSafe();
            if (_pendingManualResult != null) StartPolling();
        }

        internal static void StartCheck(UpdateCheckTrigger trigger)
        {
            EnsureInitialized();
            // This is captured before the StartCheck call. The "already checking" message needs a
            // check that was running both before and after the call; a check that just ended gets
            // no message.
            bool wasRunning = _service!.IsRunning;
            bool started = _service.StartCheck(trigger);
            // Polling also resumes when a result is waiting, even if no new check started.
            if (_service.IsRunning || _pendingManualResult != null) StartPolling();

            if (trigger == UpdateCheckTrigger.Manual)
            {
                // Both outcomes give visible feedback.
                if (started) ShowManualCheckFeedback(UpdaterLocalization.CheckStartedTitle, UpdaterLocalization.CheckStartedMessage);
                else if (wasRunning && _service.IsRunning) ShowManualCheckFeedback(UpdaterLocalization.CheckStartedTitle, UpdaterLocalization.AlreadyCheckingMessage);
            }
        }

        /// <summary>
        /// Cancelling an in-flight check can yield an interrupted result, which is saved only when
        /// preserve is true. The in-memory pending result is always dropped. When preserve is true,
        /// the SessionState record survives for RestorePendingManualResult. When preserve is false,
        /// that record is wiped as well.
        /// </summary>
        internal static void Shutdown(bool preserveInterruptedManualResult)
        {
            StopPolling();
            if (_service != null)
            {
                if (_service.TryCancelForEditorTransition(out UpdateCheckResult interruptedResult) && preserveInterruptedManualResult)
                {
                    _pendingManualResult = interruptedResult;
                    PersistPendingManualResult(interruptedResult);
                }

                _service.CheckCompleted -= OnCheckCompleted;
                _service.Dispose();
                _service = null;
            }
            if (!preserveInterruptedManualResult) ClearPendingManualResult();
            _notificationGuard = null;
            _pendingResultRevalidator = null;
            _pendingManualResult = null;
        }

        private static void EnsureInitialized()
        {
            if (_service != null) return;

            // One cache, clock and manifest processor instance are shared by the guard, the
            // service and the revalidator. Two separate InstalledPackageVersionSource instances
            // are created.
            var cache = new UpdateCheckCacheAdapter();
            var clock = new UnityUpdateClock();
            var manifestProcessor = new DefaultUpdateManifestProcessor();
            // When this variable is non-empty, its value is passed to the service as the manifest
            // URL, and the request factory receives true. When it is unset or empty, null and
            // false are passed.
            var manifestUrl = Environment.GetEnvironmentVariable(NotificationManifestUrlVariable);
            _notificationGuard = new UpdateNotificationSessionGuard(cache, new UnityEditorSessionIdProvider(), clock);
            _service = new UpdateCheckService(
                new UnityWebRequestFactory(!string.IsNullOrEmpty(manifestUrl)),
                UnityEditorEnvironmentProbe.Instance,
                clock,
                new InstalledPackageVersionSource(),
                manifestProcessor,
                cache,
                string.IsNullOrEmpty(manifestUrl) ? null : manifestUrl);
            _pendingResultRevalidator = new PendingUpdateResultRevalidator(
                new InstalledPackageVersionSource(),
                manifestProcessor,
                cache,
                clock);
            _service.CheckCompleted += OnCheckCompleted;
            // The service must exist before this call. A restored result is shown later by
            // ShowPendingManualResultWhenSafe from Poll or from ResumePendingManualResult.
            RestorePendingManualResult();
        }

        private static void StartPolling()
        {
            if (_polling) return;
            _polling = true;
            EditorApplication.update += Poll;
        }

        private static void StopPolling()
        {
            if (!_polling) return;
            _polling = false;
            EditorApplication.update -= Poll;
        }

        /// <summary>
        /// If the service is gone, for example after Shutdown, the poll unhooks itself. Otherwise
        /// it keeps running until the service is idle and nothing is pending.
        /// </summary>
        private static void Poll()
        {
            if (_service == null)
            {
                StopPolling();
                return;
            }

            _service.Poll();
            ShowPendingManualResultWhenSafe();

            if (!_service.IsRunning && _pendingManualResult == null) StopPolling();
        }

        private static void OnCheckCompleted(UpdateCheckResult result)
        {
            // This applies to a manual result that arrives while the editor cannot start a check.
            // The result is parked and shown by a later poll, or only logged if the editor is in
            // batch mode or quitting.
            if (result != null
                && result.Trigger == UpdateCheckTrigger.Manual
                && !UnityEditorEnvironmentProbe.Instance.CanStartCheck)
            {
                if (!UnityEditorEnvironmentProbe.Instance.IsBatchMode
                    && !UnityEditorEnvironmentProbe.Instance.IsQuitting)
                {
                    // A deferred update notice is kept; a result that only says this check could
                    // not run must not take its place.
                    if (_pendingManualResult?.Status != UpdateCheckStatus.UpdateAvailable)
                    {
                        _pendingManualResult = result;
                        PersistPendingManualResult(result);
                    }
                    StartPolling();
                }
                else
                {
                    Debug.LogWarning("[AvatarRecovery Updater] 手動更新確認の結果を表示できませんでした: " + result.Error);
                }
                return;
            }

            // An idle service stops polling at this point, even if a result is still pending.
            if (_service == null || !_service.IsRunning) StopPolling();
            if (result != null && result.Status == UpdateCheckStatus.UpdateAvailable)
            {
                // The network completes in the background. Revalidate on the Editor thread
                // immediately before showing the prompt so an update installed in the gap
                // suppresses the stale notification instead of presenting it to the user.
                if (_pendingResultRevalidator == null)
                {
                    Debug.LogWarning("[AvatarRecovery Updater] 表示直前の更新情報を再確認できないため、通知を中止しました。");
                    return;
                }
                result = _pendingResultRevalidator.Revalidate(result);
                // A null result from Revalidate means the update no longer applies, so nothing is
                // shown.
                if (result == null) return;
            }

            UpdateCheckUiController.HandleResult(result, _notificationGuard);
        }

        private static void ShowPendingManualResultWhenSafe()
        {
            // This waits until the editor can start a check again. Until then, the result stays
            // pending and the poll keeps calling this method.
            if (_pendingManualResult == null || !UnityEditorEnvironmentProbe.Instance.CanStartCheck) return;

            UpdateCheckResult resultToShow = _pendingManualResult;
            if (resultToShow.Status == UpdateCheckStatus.UpdateAvailable)
            {
                // Revalidate on the Editor thread immediately before the deferred presentation.
                resultToShow = _pendingResultRevalidator!.Revalidate(resultToShow);
            }

            // The result is cleared from memory and SessionState before it is presented. As a
            // result, a presentation that throws is not retried on the next poll.
            _pendingManualResult = null;
            ClearPendingManualResult();
            if (resultToShow == null) return;

            try { UpdateCheckUiController.HandleResult(resultToShow, _notificationGuard); }
            catch (Exception e)
            {
                // SessionState has already been cleared. Surface presentation failures in
                // the Console.
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// A null string is stored as empty. The flag is written last, so the record counts as
        /// present only after every field has been written.
        /// </summary>
        private static void PersistPendingManualResult(UpdateCheckResult result)
        {
            SessionState.SetString(PendingManualInstalledVersionKey, result.InstalledVersion ?? string.Empty);
            SessionState.SetString(PendingManualLatestVersionKey, result.LatestVersion ?? string.Empty);
            SessionState.SetString(PendingManualErrorKey, result.Error ?? string.Empty);
            SessionState.SetInt(PendingManualStatusKey, (int)result.Status);
            SessionState.SetString(PendingManualManifestSequenceKey, result.VerifiedManifestSequence ?? string.Empty);
            SessionState.SetString(PendingManualManifestPayloadSha256Key, result.VerifiedManifestPayloadSha256 ?? string.Empty);
            SessionState.SetBool(PendingManualResultKey, true);
        }

        private static void RestorePendingManualResult()
        {
            // An in-memory result takes precedence, and a missing flag means there is nothing to
            // restore.
            if (_pendingManualResult != null || !SessionState.GetBool(PendingManualResultKey, false)) return;

            string installed = SessionState.GetString(PendingManualInstalledVersionKey, string.Empty);
            string latest = SessionState.GetString(PendingManualLatestVersionKey, string.Empty);
            string error = SessionState.GetString(PendingManualErrorKey, string.Empty);
            string manifestSequence = SessionState.GetString(PendingManualManifestSequenceKey, string.Empty);
            string manifestPayloadSha256 = SessionState.GetString(PendingManualManifestPayloadSha256Key, string.Empty);
            UpdateCheckStatus status = (UpdateCheckStatus)SessionState.GetInt(PendingManualStatusKey, 0);
            // Only Skipped and UpdateAvailable are brought back; any other stored status clears
            // the record. For example, a stored Failed result is discarded.
            if (status != UpdateCheckStatus.Skipped
                && status != UpdateCheckStatus.UpdateAvailable)
            {
                ClearPendingManualResult();
                return;
            }

            // Empty strings become null again, except the error text, which stays empty. The check
            // time becomes the restore time, and the cached-manifest flag becomes false.
            _pendingManualResult = new UpdateCheckResult(
                status,
                UpdateCheckTrigger.Manual,
                string.IsNullOrEmpty(installed) ? null : installed,
                string.IsNullOrEmpty(latest) ? null : latest,
                DateTime.UtcNow,
                false,
                error,
                string.IsNullOrEmpty(manifestSequence) ? null : manifestSequence,
                string.IsNullOrEmpty(manifestPayloadSha256) ? null : manifestPayloadSha256);
        }

        private static void ClearPendingManualResult()
        {
            // The flag is cleared first, so a partly cleared record already reads as absent.
            SessionState.SetBool(PendingManualResultKey, false);
            SessionState.SetString(PendingManualInstalledVersionKey, string.Empty);
            SessionState.SetString(PendingManualLatestVersionKey, string.Empty);
            SessionState.SetString(PendingManualErrorKey, string.Empty);
            SessionState.SetInt(PendingManualStatusKey, 0);
            SessionState.SetString(PendingManualManifestSequenceKey, string.Empty);
            SessionState.SetString(PendingManualManifestPayloadSha256Key, string.Empty);
        }

        /// <summary>
        /// The notification is shown over the focused window and fades after four seconds. With no
        /// focused window, only the message goes to the Console, without the title.
        /// </summary>
        private static void ShowManualCheckFeedback(string title, string message)
        {
            // A UI failure must not impede the actual update request.
            try
            {
                string notificationText = title + "\n" + message;
                EditorWindow focusedWindow = EditorWindow.focusedWindow;
                if (focusedWindow != null)
                {
                    focusedWindow.ShowNotification(new GUIContent(notificationText), 4);
                }
                else Debug.Log("[AvatarRecovery Updater] " + message);
            }
            catch (Exception e)
            {
                // Preserve the update flow even if an EditorWindow-specific UI call fails.
                Debug.LogException(e);
            }
        }
    }
}

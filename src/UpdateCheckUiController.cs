/*
 * Declares the abstractions the update check is built on (preferences, session id, installed
 * version, process lock, cache and clock), and turns a finished check result into editor UI.
 * HandleResult sends automatic results down a quiet path that only shows the update window or logs
 * a failure. Every other trigger goes down the manual path, which always gives the user a dialog
 * or the update window. In both paths, the notification guard must accept a reservation before the
 * update window opens. Its two callbacks route a dismissal to the guard's suppression and a
 * deferral back to UpdaterRuntime.
 */
using System;
using UnityEditor;
using UnityEngine;

namespace FenneDex.AvatarRecoveryUpdater
{
    /// <summary>
    /// This interface is a key/value store for string preferences, read and written by key.
    /// </summary>
    internal interface IEditorPreferenceStore
    {
        bool HasKey(string key);
        string GetString(string key);
        void SetString(string key, string value);
    }

    internal interface IEditorSessionIdProvider
    {
        string GetSessionId();
    }

    internal interface IInstalledPackageVersionSource
    {
        /// <summary>
        /// The method returns a status and reports the version or an error through out parameters.
        /// </summary>
        InstalledPackageVersionStatus GetInstalledVersion(out string version, out string error);
    }

    internal interface IRollbackFloorProcessLock
    {
        /// <summary>
        /// On success, the caller owns the returned lease and releases it by disposing it.
        /// </summary>
        bool TryAcquire(out IDisposable lease, out string error);
    }

    /// <summary>
    /// The methods follow a try pattern: each returns false and sets error instead of throwing.
    /// </summary>
    internal interface IUpdateCheckCache
    {
        bool TryLoadState(out UpdateCheckState state, out string error);
        bool TrySaveState(UpdateCheckState state, out string error);
        bool TrySaveVerifiedCheck(UpdateCheckState state, SignedManifestCache cache, out string error);
        bool TryLoadManifestCache(out SignedManifestCache cache, out string error);
        bool TrySaveManifestCache(SignedManifestCache cache, out string error);
        bool TryDeleteManifestCache(out string error);
    }

    /// <summary>
    /// This separates wall-clock UTC time from editor uptime, so both can be supplied from outside.
    /// </summary>
    internal interface IUpdateClock
    {
        DateTime UtcNow { get; }
        double TimeSinceStartup { get; }
    }

    internal static class UpdateCheckUiController
    {
        /// <summary>
        /// A null result is ignored. Any trigger other than Automatic goes down the manual path.
        /// </summary>
        internal static void HandleResult(UpdateCheckResult result, UpdateNotificationSessionGuard? notificationGuard)
        {
            if (result == null) return;

            if (result.Trigger == UpdateCheckTrigger.Automatic)
            {
                HandleAutomaticResult(result, notificationGuard);
                return;
            }

            HandleManualResult(result, notificationGuard);
        }

        /// <summary>
        /// Statuses other than UpdateAvailable and Failed end here with no output. An update the
        /// guard refuses to reserve, or that has no guard, is also dropped silently.
        /// </summary>
        private static void HandleAutomaticResult(UpdateCheckResult result, UpdateNotificationSessionGuard? notificationGuard)
        {
            if (result.Status == UpdateCheckStatus.UpdateAvailable
                && notificationGuard != null
                && notificationGuard.TryReserve(result, false))
            {
                // Closing by the user asks the guard to suppress automatic checks. An editor
                // transition hands the result to UpdaterRuntime, which shows it again later as a
                // manual result.
                UpdateAvailableWindow.ShowModal(
                    result,
                    () => notificationGuard.TrySuppressAutomaticChecks(result),
                    () => UpdaterRuntime.DeferUpdateNotification(result));
            }
            else if (result.Status == UpdateCheckStatus.Failed)
            {
                Debug.LogWarning("[AvatarRecovery Updater] 自動更新確認に失敗しました: " + result.Error);
            }
        }

        private static void HandleManualResult(UpdateCheckResult result, UpdateNotificationSessionGuard? notificationGuard)
        {
            switch (result.Status)
            {
                case UpdateCheckStatus.UpdateAvailable:
                    // The second argument is true on this path and false on the automatic one. A
                    // refused reservation is reported as a failed check, not as a silent drop.
                    if (notificationGuard == null || !notificationGuard.TryReserve(result, true))
                    {
                        Debug.LogWarning("[AvatarRecovery Updater] 表示直前の再確認で更新情報が変更されたため、通知を中止しました。");
                        EditorUtility.DisplayDialog(
                            UpdaterLocalization.CheckFailedTitle,
                            UpdaterLocalization.CheckFailedMessage,
                            "OK");
                        break;
                    }

                    UpdateAvailableWindow.ShowModal(
                        result,
                        () => { notificationGuard?.TrySuppressAutomaticChecks(result); },
                        () => UpdaterRuntime.DeferUpdateNotification(result));
                    break;
                case UpdateCheckStatus.UpToDate:
                    EditorUtility.DisplayDialog(
                        UpdaterLocalization.UpToDateTitle,
                        UpdaterLocalization.UpToDateMessage(result.InstalledVersion),
                        "OK");
                    break;
                case UpdateCheckStatus.NotInstalled:
                    EditorUtility.DisplayDialog(
                        UpdaterLocalization.NotInstalledTitle,
                        UpdaterLocalization.NotInstalledMessage,
                        "OK");
                    break;
                // Skipped means the editor was not in a state to run a check, so the dialog
                // explains that instead of reporting a failure.
                case UpdateCheckStatus.Skipped:
                    EditorUtility.DisplayDialog(
                        UpdaterLocalization.CheckFailedTitle,
                        UpdaterLocalization.UnsafeEnvironmentMessage,
                        "OK");
                    break;
                case UpdateCheckStatus.Failed:
                    // Detailed causes stay out of the dialog; the Console retains the cause.
                    Debug.LogWarning("[AvatarRecovery Updater] 手動更新確認に失敗しました: " + result.Error);
                    EditorUtility.DisplayDialog(
                        UpdaterLocalization.CheckFailedTitle,
                        UpdaterLocalization.CheckFailedMessage,
                        "OK");
                    break;
                // Any status not listed above falls back to the generic failure dialog.
                default:
                    EditorUtility.DisplayDialog(
                        UpdaterLocalization.CheckFailedTitle,
                        UpdaterLocalization.CheckFailedMessage,
                        "OK");
                    break;
            }
        }
    }
}

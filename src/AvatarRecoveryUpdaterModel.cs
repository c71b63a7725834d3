/*
 * Defines the updater's shared enums for check outcome, trigger, UI language, window-close result
 * and installed-package state, plus interfaces for probing the host environment's state and
 * verifying manifest bytes.
 */
namespace FenneDex.AvatarRecoveryUpdater
{
    public enum UpdateCheckStatus { NotChecked, Skipped, NotInstalled, UpToDate, UpdateAvailable, Failed }
    public enum UpdateCheckTrigger { Automatic, Manual }
    internal enum UpdaterLanguage { Japanese, English }
    internal enum UpdateAvailableWindowCloseDisposition { None, Dismissed, Deferred }
    internal enum InstalledPackageVersionStatus { Installed, NotInstalled, Failed }

    internal interface IUpdateEnvironmentProbe
    {
        bool IsBatchMode { get; }
        bool IsCompiling { get; }
        bool IsUpdating { get; }
        bool IsPlayingOrWillChangePlaymode { get; }
        bool IsQuitting { get; }
        bool CanStartCheck { get; }
    }

    internal interface IUpdateManifestProcessor
    {
        /// <summary>
        /// The current UTC time is taken as an argument rather than read inside, so the caller
        /// supplies the clock used during verification.
        /// </summary>
        bool TryVerify(byte[] manifestBytes, System.DateTime utcNow, out VerifiedUpdateManifest manifest, out string error);
    }
}

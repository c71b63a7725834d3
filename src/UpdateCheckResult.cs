/*
 * Immutable outcome of an update check: status, trigger, installed and latest versions, check
 * time, whether a cached manifest was used, and an error. The public constructor passes null for
 * the two internal fields, so only code in this assembly can attach a manifest sequence and
 * payload hash.
 */
using System;

namespace FenneDex.AvatarRecoveryUpdater
{
    public sealed class UpdateCheckResult
    {
        public UpdateCheckResult(
            UpdateCheckStatus status,
            UpdateCheckTrigger trigger,
            string installedVersion,
            string latestVersion,
            DateTime checkedAtUtc,
            bool usedCachedManifest,
            string error)
            : this(
                status,
                trigger,
                installedVersion,
                latestVersion,
                checkedAtUtc,
                usedCachedManifest,
                error,
                null,
                null)
        {
        }

        internal UpdateCheckResult(
            UpdateCheckStatus status,
            UpdateCheckTrigger trigger,
            string installedVersion,
            string latestVersion,
            DateTime checkedAtUtc,
            bool usedCachedManifest,
            string error,
            string verifiedManifestSequence,
            string verifiedManifestPayloadSha256)
        {
            Status = status;
            Trigger = trigger;
            InstalledVersion = installedVersion;
            LatestVersion = latestVersion;
            // Any Kind other than Utc is converted with ToUniversalTime, which treats Unspecified
            // as local time, so the stored CheckedAtUtc always has Kind Utc.
            CheckedAtUtc = checkedAtUtc.Kind == DateTimeKind.Utc
                ? checkedAtUtc
                : checkedAtUtc.ToUniversalTime();
            UsedCachedManifest = usedCachedManifest;
            Error = error;
            VerifiedManifestSequence = verifiedManifestSequence;
            VerifiedManifestPayloadSha256 = verifiedManifestPayloadSha256;
        }

        public UpdateCheckStatus Status { get; }
        public UpdateCheckTrigger Trigger { get; }
        public string InstalledVersion { get; }
        public string LatestVersion { get; }
        public DateTime CheckedAtUtc { get; }
        public bool UsedCachedManifest { get; }
        public string Error { get; }
        internal string VerifiedManifestSequence { get; }
        internal string VerifiedManifestPayloadSha256 { get; }
    }
}

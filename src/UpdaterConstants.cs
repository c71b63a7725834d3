/*
 * Shared fixed settings: the target package ID, remote addresses, check and retry intervals,
 * clock-skew allowances, byte and length limits for inputs, schema versions, and the file names
 * and keys for persisted state and the manifest cache.
 */
using System;

namespace FenneDex.AvatarRecoveryUpdater
{
    public static class UpdaterConstants
    {
        public const string TargetPackageId = "com.fennedex.avatar-recovery";

        public const string NotificationManifestUrl =
            "https://updates.example/avatar-recovery-unity/update-manifest.json";
        public const string UpdateGuideUrl =
            "https://updates.example/avatar-recovery-updater-unity/update/";

        public static readonly TimeSpan AutomaticCheckInterval = TimeSpan.FromHours(24);
        public static readonly TimeSpan FailedCheckRetryInterval = TimeSpan.FromMinutes(30);
        public static readonly TimeSpan MaximumStateFutureSkew = TimeSpan.FromHours(48);
        public static readonly TimeSpan MaximumManifestClockSkew = TimeSpan.FromMinutes(15);
        /// <summary>
        /// RequestTimeout can use RequestTimeoutSeconds even though it is declared later, because a
        /// const is fixed at compile time and does not depend on static initialization order.
        /// </summary>
        public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(RequestTimeoutSeconds);

        public const int RequestTimeoutSeconds = 10;
        public const int MaxSemanticVersionLength = 4096;
        /// <summary>
        /// Limits are in bytes: 512 * 1024 is 524288, 64 * 1024 is 65536, and 6 * 1024 * 1024 is
        /// 6291456.
        /// </summary>
        public const int MaxNotificationManifestBytes = 512 * 1024;
        public const int MaxManifestPayloadBytes = 64 * 1024;
        public const int MaxAuthorizationPayloadBytes = 64 * 1024;
        public const int MaxSignatureBytes = 16 * 1024;
        public const int MaxCertificateBytes = 64 * 1024;
        public const int MaxPackageManifestBytes = 256 * 1024;
        public const int MaxStateFileBytes = 64 * 1024;
        public const int MaxCacheFileBytes = 6 * 1024 * 1024;
        public const int MaxJsonDepth = 32;
        public const int MaxEtagLength = 512;
        /// <summary>
        /// Two hexadecimal characters for each of the 32 bytes in a SHA-256 digest.
        /// </summary>
        public const int Sha256HexLength = 64;
        public const int StateSchemaVersion = 2;
        public const int LegacyStateSchemaVersion = 1;
        public const int ManifestCacheSchemaVersion = 1;
        public const string LibraryRelativeDirectory = "Library/AvatarRecoveryUpdateNotifier";
        public const string StateFileName = "state.json";
        public const string ManifestCacheFileName = "signed-manifest-cache.json";
        public const string StateKey = "FenneDex.AvatarRecoveryUpdater.State.v2";
        public const string LegacyStateKey = "FenneDex.AvatarRecoveryUpdater.State.v1";
        public const string ManifestCacheKey = "FenneDex.AvatarRecoveryUpdater.SignedManifestCache.v1";
    }
}

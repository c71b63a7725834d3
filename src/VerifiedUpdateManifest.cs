/*
 * Immutable set of manifest values: sequence, latest stable version, publish and expiry times, and
 * three SHA-256 strings. Its constructor is internal, so only code in this assembly can create
 * one, and it stores its arguments without checking them.
 */
using System;

namespace FenneDex.AvatarRecoveryUpdater
{
    public sealed class VerifiedUpdateManifest
    {
        internal VerifiedUpdateManifest(
            ulong sequence,
            string latestStableVersion,
            DateTime publishedAtUtc,
            DateTime expiresAtUtc,
            string sourceIndexSha256,
            string packageSha256,
            string payloadSha256)
        {
            Sequence = sequence;
            LatestStableVersion = latestStableVersion;
            PublishedAtUtc = publishedAtUtc;
            ExpiresAtUtc = expiresAtUtc;
            SourceIndexSha256 = sourceIndexSha256;
            PackageSha256 = packageSha256;
            PayloadSha256 = payloadSha256;
        }

        public ulong Sequence { get; }
        public string LatestStableVersion { get; }
        public DateTime PublishedAtUtc { get; }
        public DateTime ExpiresAtUtc { get; }
        public string SourceIndexSha256 { get; }
        public string PackageSha256 { get; }
        public string PayloadSha256 { get; }
    }
}

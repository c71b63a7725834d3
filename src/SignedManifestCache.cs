/*
 * Mutable record of cached manifest bytes with their ETag and verification time; the constructor
 * makes a new instance carry the current cache schema version and key.
 */
using System;

namespace FenneDex.AvatarRecoveryUpdater
{
    public sealed class SignedManifestCache
    {
        public SignedManifestCache()
        {
            SchemaVersion = UpdaterConstants.ManifestCacheSchemaVersion;
            CacheKey = UpdaterConstants.ManifestCacheKey;
        }

        public int SchemaVersion { get; set; }
        public string CacheKey { get; set; }
        public byte[] ManifestBytes { get; set; }
        public string ManifestEtag { get; set; }
        public DateTime VerifiedAtUtc { get; set; }
    }
}

/*
 * Mutable update-check state, in which a null time or string means nothing has been recorded yet.
 * The constructor sets schema version 2 and the v2 state key rather than the legacy values also
 * kept in UpdaterConstants.
 */
using System;

namespace FenneDex.AvatarRecoveryUpdater
{
    public sealed class UpdateCheckState
    {
        public UpdateCheckState()
        {
            SchemaVersion = UpdaterConstants.StateSchemaVersion;
            StateKey = UpdaterConstants.StateKey;
        }

        public int SchemaVersion { get; set; }
        public string StateKey { get; set; }
        public DateTime? NextAutomaticCheckUtc { get; set; }
        public DateTime? LastSuccessfulCheckUtc { get; set; }
        public string LastVerifiedLatestVersion { get; set; }
        public string LastVerifiedManifestSequence { get; set; }
        public string LastVerifiedManifestPayloadSha256 { get; set; }
        public string LastNotifiedVersion { get; set; }
        public string LastNotificationSessionId { get; set; }
    }
}

/*
 * Stores the updater's check state and a cache of a signed notification manifest as compact JSON
 * files in a directory that must lie inside the project root, and keeps a rollback floor in step
 * with a second floor store. Each public Try operation first takes an inter-process lock and then
 * calls a matching UnderLock helper, which never takes the lock itself. Loading parses strictly,
 * accepts two schema/key pairs, merges the file's floor with the persisted floor and raises the
 * persisted floor monotonically. Saving reloads the current state under the same lock, refuses
 * when a newer floor already exists, persists the floor first and then writes each file atomically
 * through a temporary file. Every future-time check compares against an injected clock that must
 * return UTC.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FenneDex.AvatarRecoveryUpdater
{
    /// <summary>
    /// All members report failure through a false return and an error string. File-system
    /// exceptions are caught, and lock leases are disposed through using blocks.
    /// </summary>
    public sealed class UpdateCacheStore
    {
        /// <summary>
        /// Only the v2 key is ever written or accepted for saving; the v1 key is recognised only
        /// when loading, and a loaded v1 state is returned carrying the v2 key.
        /// </summary>
        private const string StateKeyV2 = UpdaterConstants.StateKey;
        private const string StateKeyV1 = UpdaterConstants.LegacyStateKey;
        private const string ManifestCacheKey = UpdaterConstants.ManifestCacheKey;

        /// <summary>
        /// No byte order mark is emitted, and invalid data throws: GetBytes raises
        /// EncoderFallbackException on a lone surrogate and GetString raises
        /// DecoderFallbackException on malformed bytes, both of which the read and write helpers
        /// turn into errors.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Read on every date validation rather than cached, so each check sees the current time;
        /// it must return a Utc-kind value or validation fails.
        /// </summary>
        private readonly Func<DateTime> _utcNowProvider;
        /// <summary>
        /// A second store for the rollback floor, outside the Library files; it is consulted on
        /// every load and raised on every save, so a deleted or older state file cannot lower the
        /// floor.
        /// </summary>
        private readonly IUpdateRollbackFloorStore _rollbackFloorStore;
        /// <summary>
        /// Serialises state and manifest-cache access across processes; every public Try method
        /// holds it for the whole operation.
        /// </summary>
        private readonly IRollbackFloorProcessLock _stateProcessLock;

        /// <summary>
        /// Each convenience constructor chains to the full internal one, supplying the real UTC
        /// clock, the EditorPrefs floor store and the named-mutex lock where none is given.
        /// </summary>
        public UpdateCacheStore()
            : this(UnityProjectPath.GetProjectRoot(), () => DateTime.UtcNow, new EditorPrefsUpdateRollbackFloorStore(), new NamedMutexRollbackFloorProcessLock())
        {
        }

        public UpdateCacheStore(string projectRoot)
            : this(projectRoot, () => DateTime.UtcNow, new EditorPrefsUpdateRollbackFloorStore(), new NamedMutexRollbackFloorProcessLock())
        {
        }

        public UpdateCacheStore(string projectRoot, Func<DateTime> utcNowProvider)
            : this(projectRoot, utcNowProvider, new EditorPrefsUpdateRollbackFloorStore(), new NamedMutexRollbackFloorProcessLock())
        {
        }

        internal UpdateCacheStore(
            string projectRoot,
            Func<DateTime> utcNowProvider,
            IUpdateRollbackFloorStore rollbackFloorStore)
            : this(projectRoot, utcNowProvider, rollbackFloorStore, new NamedMutexRollbackFloorProcessLock())
        {
        }

        internal UpdateCacheStore(
            string projectRoot,
            Func<DateTime> utcNowProvider,
            IUpdateRollbackFloorStore rollbackFloorStore,
            IRollbackFloorProcessLock stateProcessLock)
        {
            // Null and empty are both rejected here; the later path checks would not give a clear
            // message for them.
            if (string.IsNullOrEmpty(projectRoot))
            {
                throw new ArgumentException("プロジェクトルートが空です。", nameof(projectRoot));
            }

            _utcNowProvider = utcNowProvider ?? throw new ArgumentNullException(nameof(utcNowProvider));
            _rollbackFloorStore = rollbackFloorStore ?? throw new ArgumentNullException(nameof(rollbackFloorStore));
            _stateProcessLock = stateProcessLock ?? throw new ArgumentNullException(nameof(stateProcessLock));

            // Normalised to an absolute path so the containment check below compares resolved
            // paths rather than relative or dotted forms.
            ProjectRoot = Path.GetFullPath(projectRoot);
            StorageDirectory = Path.GetFullPath(Path.Combine(ProjectRoot, UpdaterConstants.LibraryRelativeDirectory));
            // Appending a separator stops sibling directories from passing the prefix test: with a
            // root of C:\P the prefix becomes C:\P\, so C:\P2\Library is rejected, and a storage
            // path equal to the root itself is rejected too.
            string rootPrefix = ProjectRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                                + Path.DirectorySeparatorChar;
            // Case-insensitive comparison, so a difference only in letter case between the two
            // resolved paths does not cause a rejection.
            if (!StorageDirectory.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("キャッシュ保存先がプロジェクト外です。");
            }

            // Both file paths are fixed at construction from the checked directory, so later reads
            // and writes cannot point outside it.
            StatePath = Path.Combine(StorageDirectory, UpdaterConstants.StateFileName);
            ManifestCachePath = Path.Combine(StorageDirectory, UpdaterConstants.ManifestCacheFileName);
        }

        public string ProjectRoot { get; }
        public string StorageDirectory { get; }
        public string StatePath { get; }
        public string ManifestCachePath { get; }

        /// <summary>
        /// Public entry point for loading: takes the lock, delegates to the UnderLock loader and
        /// releases the lease when the using block ends, including on exceptions.
        /// </summary>
        public bool TryLoadState(out UpdateCheckState state, out string error)
        {
            state = null;
            IDisposable stateLock;
            // A null lease is treated as failure even on a true return, so the using block below
            // never runs without a held lock.
            if (!TryAcquireStateProcessLock(out stateLock, out error) || stateLock == null)
            {
                return false;
            }

            using (stateLock)
            {
                return TryLoadStateUnderLock(out state, out error);
            }
        }

        /// <summary>
        /// Loads the Library state file, then reconciles its floor with the persisted floor, raises
        /// the persisted floor if needed and returns the state carrying the final floor. Save
        /// preparation also calls it, so every save starts from a freshly reconciled state.
        /// </summary>
        private bool TryLoadStateUnderLock(out UpdateCheckState state, out string error)
        {
            state = null;
            error = null;

            UpdateCheckState loadedState;
            bool requiresDerivedTimeRepair;
            if (!TryLoadLibraryState(out loadedState, out requiresDerivedTimeRepair, out error))
            {
                return false;
            }

            UpdateRollbackFloor persistedFloor;
            string floorError;
            // A persisted floor that cannot be read fails the whole load instead of falling back
            // to the file's own floor, which could be older.
            if (!_rollbackFloorStore.TryLoad(out persistedFloor, out floorError))
            {
                error = "永続巻き戻し下限を安全に読み込めません。" + FormatOptionalDetail(floorError);
                return false;
            }

            UpdateRollbackFloor libraryFloor;
            UpdateRollbackFloor mergedFloor;
            // The floor is derived from the file's state and merged with the persisted one; either
            // failure is reported under one message, with the inner error appended as detail.
            if (!UpdateRollbackFloor.TryFromState(loadedState, out libraryFloor, out error)
                || !UpdateRollbackFloor.TryMerge(libraryFloor, persistedFloor, out mergedFloor, out error))
            {
                error = "巻き戻し下限を安全に統合できません。" + FormatOptionalDetail(error);
                return false;
            }

            UpdateRollbackFloor actualFloor;
            string saveError;
            UpdateRollbackFloor revalidatedMergedFloor;
            // TrySaveMonotonic reports the floor actually held by the store, which can be higher
            // if another process raised it. Merging again folds that value in, so the result is
            // never below what is stored.
            if (!_rollbackFloorStore.TrySaveMonotonic(mergedFloor, out actualFloor, out saveError)
                || !UpdateRollbackFloor.TryMerge(mergedFloor, actualFloor, out revalidatedMergedFloor, out error))
            {
                // The store's own error is preferred; the merge error is used only when the store
                // gave none.
                error = "巻き戻し下限を永続領域へ安全に昇格できません。"
                        + FormatOptionalDetail(string.IsNullOrEmpty(saveError) ? error : saveError);
                return false;
            }

            // True when the file's floor was behind the merged floor, for example when another
            // editor stored a newer floor in the persisted store but this Library file is older.
            bool floorAdvanced = !libraryFloor.HasSameValues(revalidatedMergedFloor);
            if (floorAdvanced)
            {
                // 下限が進んだ場合はLibrary由来の派生時刻と通知状態を引き継がず、再検査可能にする。
                loadedState.NextAutomaticCheckUtc = null;
                loadedState.LastSuccessfulCheckUtc = null;
                loadedState.LastNotifiedVersion = null;
                loadedState.LastNotificationSessionId = null;
            }

            // Copies the final floor's values into the returned state in either case, so callers
            // always see the reconciled floor rather than the file's own.
            revalidatedMergedFloor.ApplyTo(loadedState);
            // Runs only when a derived time was discarded as too far in the future. The rewrite
            // also carries the applied floor. Its failure is ignored and the load still succeeds,
            // leaving the file to be repaired on a later write.
            if (requiresDerivedTimeRepair)
            {
                string ignoredRepairError;
                TryWritePreparedState(loadedState, out ignoredRepairError);
            }

            state = loadedState;
            return true;
        }

        /// <summary>
        /// Reads and validates the state file without touching the floor store. A missing file is
        /// not an error: it yields a new default state with no repair needed.
        /// </summary>
        private bool TryLoadLibraryState(out UpdateCheckState state, out bool requiresDerivedTimeRepair, out string error)
        {
            state = null;
            requiresDerivedTimeRepair = false;
            error = null;

            if (!File.Exists(StatePath))
            {
                state = new UpdateCheckState();
                return true;
            }

            string content;
            JObject root;
            // Both the raw byte read and the JSON parse are bounded by the same size limit.
            if (!TryReadUtf8File(StatePath, UpdaterConstants.MaxStateFileBytes, out content, out error)
                || !StrictJsonUtility.TryParseObject(content, UpdaterConstants.MaxStateFileBytes, out root, out error))
            {
                return false;
            }

            int schemaVersion;
            string key;
            // The schema version must be a JSON integer token and the key a string; any failure
            // here, including the string helper's own error, is replaced by one generic schema/key
            // message.
            if (!TryGetExactInteger(root, "schemaVersion", out schemaVersion)
                || !StrictJsonUtility.TryGetRequiredString(root, "stateKey", out key, out error))
            {
                error = "状態ファイルのschemaまたはkeyが一致しません。";
                return false;
            }

            // Only matching pairs are accepted: the current schema number with the v2 key, or the
            // legacy number with the v1 key. A current schema number with the v1 key fails both
            // tests and is rejected.
            bool v2State = schemaVersion == UpdaterConstants.StateSchemaVersion
                           && string.Equals(key, StateKeyV2, StringComparison.Ordinal);
            bool v1State = schemaVersion == UpdaterConstants.LegacyStateSchemaVersion
                           && string.Equals(key, StateKeyV1, StringComparison.Ordinal);
            if (!v2State && !v1State)
            {
                error = "状態ファイルのschemaまたはkeyが一致しません。";
                return false;
            }

            DateTime? nextCheck;
            DateTime? lastSuccess;
            string latestVersion;
            string notifiedVersion;
            string sessionId;
            // Each of these fields must be present as a key but may be JSON null; a missing key
            // fails the load rather than defaulting to null.
            if (!TryGetOptionalUtcDateTime(root, "nextAutomaticCheckUtc", out nextCheck, out error)
                || !TryGetOptionalUtcDateTime(root, "lastSuccessfulCheckUtc", out lastSuccess, out error)
                || !TryGetOptionalString(root, "lastVerifiedLatestVersion", out latestVersion, out error)
                || !TryGetOptionalString(root, "lastNotifiedVersion", out notifiedVersion, out error)
                || !TryGetOptionalString(root, "lastNotificationSessionId", out sessionId, out error))
            {
                return false;
            }

            string manifestSequence = null;
            string manifestPayloadSha256 = null;
            // The manifest sequence and payload hash exist only in v2 files, so for a v1 file they
            // are neither read nor required and stay null.
            if (v2State
                && (!TryGetOptionalString(root, "lastVerifiedManifestSequence", out manifestSequence, out error)
                    || !TryGetOptionalString(root, "lastVerifiedManifestPayloadSha256", out manifestPayloadSha256, out error)))
            {
                return false;
            }

            bool nextCheckRepaired;
            bool lastSuccessRepaired;
            // Derived times too far in the future are dropped rather than failing the load;
            // versions, the sequence/hash pair and the session id must still be valid.
            if (!TryNormalizeLoadedDerivedUtcDateTime(
                    nextCheck,
                    "nextAutomaticCheckUtc",
                    out nextCheck,
                    out nextCheckRepaired,
                    out error)
                || !TryNormalizeLoadedDerivedUtcDateTime(
                    lastSuccess,
                    "lastSuccessfulCheckUtc",
                    out lastSuccess,
                    out lastSuccessRepaired,
                    out error)
                || !TryValidateVersionsAndSequence(latestVersion, manifestSequence, manifestPayloadSha256, notifiedVersion, out error)
                || !IsValidSessionId(sessionId))
            {
                // Only the session id check leaves the error unset, so this default message
                // applies to that case alone.
                if (string.IsNullOrEmpty(error))
                {
                    error = "通知セッションIDが不正です。";
                }

                return false;
            }

            // Repair is requested if either derived time was dropped.
            requiresDerivedTimeRepair = nextCheckRepaired || lastSuccessRepaired;
            // Always built as v2 whatever the file's schema, so a v1 file becomes a v2 file the
            // next time it is written.
            state = new UpdateCheckState
            {
                SchemaVersion = UpdaterConstants.StateSchemaVersion,
                StateKey = StateKeyV2,
                NextAutomaticCheckUtc = nextCheck,
                LastSuccessfulCheckUtc = lastSuccess,
                LastVerifiedLatestVersion = latestVersion,
                LastVerifiedManifestSequence = manifestSequence,
                LastVerifiedManifestPayloadSha256 = manifestPayloadSha256,
                LastNotifiedVersion = notifiedVersion,
                LastNotificationSessionId = sessionId
            };
            return true;
        }

        // 許容範囲を超えた未来の派生時刻は破棄し、修復が必要であることを返す。
        private bool TryNormalizeLoadedDerivedUtcDateTime(
            DateTime? value,
            string propertyName,
            out DateTime? normalizedValue,
            out bool repaired,
            out string error)
        {
            // Starts as the input value, so null values and values within range come back
            // unchanged and with repaired set to false.
            normalizedValue = value;
            repaired = false;
            error = null;
            if (value == null)
            {
                return true;
            }

            // Values parsed from the file already have Utc kind, so this rejects only values
            // reaching the method some other way.
            if (value.Value.Kind != DateTimeKind.Utc)
            {
                error = "'" + propertyName + "'はUTC日時である必要があります。";
                return false;
            }

            DateTime now;
            try
            {
                now = _utcNowProvider();
            }
            catch (Exception exception)
            {
                error = "現在時刻を取得できません: " + exception.GetType().Name;
                return false;
            }

            // A clock returning local or unspecified time would make the tick comparison below
            // meaningless, so it fails instead.
            if (now.Kind != DateTimeKind.Utc)
            {
                error = "現在時刻プロバイダーがUTCを返しませんでした。";
                return false;
            }

            // Only future values are compared. If the allowed skew were one day, a value 25 hours
            // ahead would be dropped and one 23 hours ahead kept; past values are never touched.
            // TryValidateStoredUtcDateTime uses the same threshold but rejects instead of
            // dropping.
            if (value.Value > now
                && value.Value.Ticks - now.Ticks > UpdaterConstants.MaximumStateFutureSkew.Ticks)
            {
                normalizedValue = null;
                repaired = true;
            }

            return true;
        }

        /// <summary>
        /// Public save of the check state alone; takes the lock and runs prepare, floor persist and
        /// file write as one locked sequence.
        /// </summary>
        public bool TrySaveState(UpdateCheckState state, out string error)
        {
            IDisposable stateLock;
            if (!TryAcquireStateProcessLock(out stateLock, out error) || stateLock == null)
            {
                return false;
            }

            using (stateLock)
            {
                return TrySaveStateUnderLock(state, out error);
            }
        }

        /// <summary>
        /// Saves the check state and the manifest cache under a single lock hold, so no other
        /// process sees one updated without the other having been attempted.
        /// </summary>
        public bool TrySaveVerifiedCheck(UpdateCheckState state, SignedManifestCache cache, out string error)
        {
            IDisposable stateLock;
            if (!TryAcquireStateProcessLock(out stateLock, out error) || stateLock == null)
            {
                return false;
            }

            using (stateLock)
            {
                UpdateCheckState stateToSave;
                UpdateRollbackFloor requestedFloor;
                UpdateRollbackFloor mergedFloor;
                // The cache is validated before the state is prepared, so an invalid cache stops
                // the save before anything is written.
                if (!TryValidateManifestCache(cache, out error)
                    || !TryPrepareStateForSaveUnderLock(
                        state,
                        out stateToSave,
                        out requestedFloor,
                        out mergedFloor,
                        out error))
                {
                    return false;
                }

                // Fixed order: floor store, then manifest cache, then state file. If a later step
                // fails, the raised floor remains stored, and the next load treats the older state
                // file as behind that floor.
                if (!TryPersistPreparedFloor(state, stateToSave, requestedFloor, mergedFloor, out error)
                    || !TrySaveManifestCacheUnderLock(cache, out error)
                    || !TryWritePreparedState(stateToSave, out error))
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Same three steps as the verified-check save, without the manifest cache; each step runs
        /// only if the previous one succeeded.
        /// </summary>
        private bool TrySaveStateUnderLock(UpdateCheckState state, out string error)
        {
            UpdateCheckState stateToSave;
            UpdateRollbackFloor requestedFloor;
            UpdateRollbackFloor mergedFloor;
            if (!TryPrepareStateForSaveUnderLock(state, out stateToSave, out requestedFloor, out mergedFloor, out error)
                || !TryPersistPreparedFloor(state, stateToSave, requestedFloor, mergedFloor, out error)
                || !TryWritePreparedState(stateToSave, out error))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Validates the caller's state, reloads and reconciles the current state, and checks that
        /// the requested floor is not below the merged floor. On success stateToSave is a copy; the
        /// caller's object is changed only on the stale-floor failure.
        /// </summary>
        private bool TryPrepareStateForSaveUnderLock(
            UpdateCheckState state,
            out UpdateCheckState stateToSave,
            out UpdateRollbackFloor requestedFloor,
            out UpdateRollbackFloor mergedFloor,
            out string error)
        {
            stateToSave = null;
            requestedFloor = null;
            mergedFloor = null;
            if (!TryValidateState(state, out error))
            {
                return false;
            }

            UpdateCheckState currentState;
            UpdateRollbackFloor currentFloor;
            if (!TryLoadStateUnderLock(out currentState, out error)
                || !UpdateRollbackFloor.TryFromState(currentState, out currentFloor, out error)
                || !UpdateRollbackFloor.TryFromState(state, out requestedFloor, out error)
                || !UpdateRollbackFloor.TryMerge(currentFloor, requestedFloor, out mergedFloor, out error))
            {
                // Any failure in load, floor derivation or merge is reported under one message,
                // with the inner error appended as detail.
                error = "保存前に巻き戻し下限を安全に確認できません。" + FormatOptionalDetail(error);
                return false;
            }

            // When the merge raised the floor, the request is stale. The newer floor is written
            // into the caller's object so a retry can start from it, and the save is refused.
            if (!requestedFloor.HasSameValues(mergedFloor))
            {
                mergedFloor.ApplyTo(state);
                error = "別のUnity Editorがより新しい更新情報を先に保存したため、状態を再読込する必要があります。";
                return false;
            }

            // Copying lets the derived-state merge below change what is written without altering
            // the caller's object.
            stateToSave = CloneState(state);
            // Derived times and notification data are merged only when the floors match; a save
            // that raises the floor keeps the request's derived values as given.
            if (currentFloor.HasSameValues(requestedFloor))
            {
                MergeSameFloorDerivedState(currentState, stateToSave);
            }

            return true;
        }

        /// <summary>
        /// Raises the persisted floor to the merged value and checks that the store did not already
        /// hold something newer than the request. On success both the copy and the caller's state
        /// carry the final floor.
        /// </summary>
        private bool TryPersistPreparedFloor(
            UpdateCheckState state,
            UpdateCheckState stateToSave,
            UpdateRollbackFloor requestedFloor,
            UpdateRollbackFloor mergedFloor,
            out string error)
        {
            error = null;

            UpdateRollbackFloor actualPersistedFloor;
            string floorError;
            UpdateRollbackFloor finalFloor;
            // The floor actually held by the store is merged back in, because another process may
            // have raised it after the reload in the prepare step.
            if (!_rollbackFloorStore.TrySaveMonotonic(mergedFloor, out actualPersistedFloor, out floorError)
                || !UpdateRollbackFloor.TryMerge(mergedFloor, actualPersistedFloor, out finalFloor, out error))
            {
                error = "永続巻き戻し下限を安全に保存できません。"
                        + FormatOptionalDetail(string.IsNullOrEmpty(floorError) ? error : floorError);
                return false;
            }
            else if (!requestedFloor.HasSameValues(finalFloor))
            {
                finalFloor.ApplyTo(state);
                error = "別のUnity Editorがより新しい更新情報を先に保存したため、状態を再読込する必要があります。";
                return false;
            }

            finalFloor.ApplyTo(stateToSave);
            finalFloor.ApplyTo(state);
            return true;
        }

        private bool TryWritePreparedState(UpdateCheckState stateToSave, out string error)
        {
            // Every field is written, using explicit nulls, because the loader requires each key
            // to be present. Empty strings are written as null, so empty and null are equivalent
            // on disk.
            JObject root = new JObject
            {
                ["schemaVersion"] = stateToSave.SchemaVersion,
                ["stateKey"] = stateToSave.StateKey,
                ["nextAutomaticCheckUtc"] = ToOptionalUtcValue(stateToSave.NextAutomaticCheckUtc),
                ["lastSuccessfulCheckUtc"] = ToOptionalUtcValue(stateToSave.LastSuccessfulCheckUtc),
                ["lastVerifiedLatestVersion"] = ToOptionalStringValue(stateToSave.LastVerifiedLatestVersion),
                ["lastVerifiedManifestSequence"] = ToOptionalStringValue(stateToSave.LastVerifiedManifestSequence),
                ["lastVerifiedManifestPayloadSha256"] = ToOptionalStringValue(stateToSave.LastVerifiedManifestPayloadSha256),
                ["lastNotifiedVersion"] = ToOptionalStringValue(stateToSave.LastNotifiedVersion),
                ["lastNotificationSessionId"] = ToOptionalStringValue(stateToSave.LastNotificationSessionId)
            };

            // Compact output keeps the file small against the byte limit the loader enforces.
            if (!TryWriteAtomicUtf8(StatePath, root.ToString(Formatting.None), UpdaterConstants.MaxStateFileBytes, out error))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Public load of the manifest cache under the state lock; the same lock is used so a cache
        /// read cannot interleave with a verified-check save.
        /// </summary>
        public bool TryLoadManifestCache(out SignedManifestCache cache, out string error)
        {
            cache = null;
            IDisposable stateLock;
            if (!TryAcquireStateProcessLock(out stateLock, out error) || stateLock == null)
            {
                return false;
            }

            using (stateLock)
            {
                return TryLoadManifestCacheUnderLock(out cache, out error);
            }
        }

        private bool TryLoadManifestCacheUnderLock(out SignedManifestCache cache, out string error)
        {
            cache = null;
            error = null;
            // Unlike the state file, a missing cache is reported as an error; there is no default
            // cache.
            if (!File.Exists(ManifestCachePath))
            {
                error = "署名済み通知マニフェストのキャッシュがありません。";
                return false;
            }

            string content;
            JObject root;
            if (!TryReadUtf8File(ManifestCachePath, UpdaterConstants.MaxCacheFileBytes, out content, out error)
                || !StrictJsonUtility.TryParseObject(content, UpdaterConstants.MaxCacheFileBytes, out root, out error))
            {
                return false;
            }

            // Unknown properties are rejected; this check does not require presence, which is
            // enforced by the field reads below.
            if (!HasOnlyProperties(
                    root,
                    "schemaVersion",
                    "cacheKey",
                    "verifiedAtUtc",
                    "manifestBase64",
                    "manifestEtag"))
            {
                error = "通知マニフェストキャッシュに未対応のフィールドがあります。";
                return false;
            }

            int schemaVersion;
            string key;
            string base64;
            string etag;
            DateTime verifiedAtUtc;
            // Schema number and key mismatches leave the error unset, so the generic message is
            // used for them; field-read failures keep their own messages.
            if (!TryGetExactInteger(root, "schemaVersion", out schemaVersion)
                || schemaVersion != UpdaterConstants.ManifestCacheSchemaVersion
                || !StrictJsonUtility.TryGetRequiredString(root, "cacheKey", out key, out error)
                || !string.Equals(key, ManifestCacheKey, StringComparison.Ordinal)
                || !StrictJsonUtility.TryGetRequiredString(root, "manifestBase64", out base64, out error)
                || !TryGetOptionalString(root, "manifestEtag", out etag, out error)
                || !TryGetRequiredUtcDateTime(root, "verifiedAtUtc", out verifiedAtUtc, out error))
            {
                if (string.IsNullOrEmpty(error))
                {
                    error = "通知マニフェストキャッシュのschemaまたはkeyが一致しません。";
                }

                return false;
            }

            byte[] bytes;
            try
            {
                // Invalid base64 raises FormatException, which is reported as a format error.
                bytes = Convert.FromBase64String(base64);
            }
            catch (FormatException)
            {
                error = "manifestBase64の形式が不正です。";
                return false;
            }

            // The round-trip comparison rejects any text that decodes to the same bytes but is
            // spelled differently, such as valid base64 with whitespace inserted, which the
            // decoder skips. Empty and oversize payloads, a bad ETag and a verification time too
            // far in the future are also rejected here.
            if (bytes.Length == 0
                || bytes.Length > UpdaterConstants.MaxNotificationManifestBytes
                || !string.Equals(Convert.ToBase64String(bytes), base64, StringComparison.Ordinal)
                || !IsValidEtag(etag)
                || !TryValidateStoredUtcDateTime(verifiedAtUtc, "verifiedAtUtc", out error))
            {
                if (string.IsNullOrEmpty(error))
                {
                    error = "通知マニフェストキャッシュの内容が不正です。";
                }

                return false;
            }

            // The cache object is built only after every check has passed; on any failure cache
            // stays null.
            cache = new SignedManifestCache
            {
                SchemaVersion = schemaVersion,
                CacheKey = key,
                ManifestBytes = bytes,
                ManifestEtag = etag,
                VerifiedAtUtc = verifiedAtUtc
            };
            return true;
        }

        /// <summary>
        /// Public save of the manifest cache alone, under the state lock.
        /// </summary>
        public bool TrySaveManifestCache(SignedManifestCache cache, out string error)
        {
            IDisposable stateLock;
            if (!TryAcquireStateProcessLock(out stateLock, out error) || stateLock == null)
            {
                return false;
            }

            using (stateLock)
            {
                return TrySaveManifestCacheUnderLock(cache, out error);
            }
        }

        private bool TrySaveManifestCacheUnderLock(SignedManifestCache cache, out string error)
        {
            error = null;
            // Validated again here even when the verified-check save has already done so, because
            // this helper is also reached from the standalone save path.
            if (!TryValidateManifestCache(cache, out error))
            {
                return false;
            }

            JObject root = new JObject
            {
                ["schemaVersion"] = cache.SchemaVersion,
                ["cacheKey"] = cache.CacheKey,
                ["verifiedAtUtc"] = cache.VerifiedAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
                ["manifestBase64"] = Convert.ToBase64String(cache.ManifestBytes),
                ["manifestEtag"] = ToOptionalStringValue(cache.ManifestEtag)
            };
            return TryWriteAtomicUtf8(ManifestCachePath, root.ToString(Formatting.None), UpdaterConstants.MaxCacheFileBytes, out error);
        }

        /// <summary>
        /// Public delete of the manifest cache, under the state lock.
        /// </summary>
        public bool TryDeleteManifestCache(out string error)
        {
            IDisposable stateLock;
            if (!TryAcquireStateProcessLock(out stateLock, out error) || stateLock == null)
            {
                return false;
            }

            using (stateLock)
            {
                return TryDeleteManifestCacheUnderLock(out error);
            }
        }

        private bool TryDeleteManifestCacheUnderLock(out string error)
        {
            error = null;
            try
            {
                // A missing file counts as success, so deleting twice is not an error.
                if (File.Exists(ManifestCachePath))
                {
                    File.Delete(ManifestCachePath);
                }

                return true;
            }
            catch (IOException exception)
            {
                error = "通知マニフェストキャッシュを削除できません: " + exception.Message;
                return false;
            }
            catch (UnauthorizedAccessException exception)
            {
                error = "通知マニフェストキャッシュを削除できません: " + exception.Message;
                return false;
            }
            catch (Exception exception)
            {
                error = "通知マニフェストキャッシュを安全に削除できません: " + exception.GetType().Name;
                return false;
            }
        }

        /// <summary>
        /// Accepts a missing ETag, a strong form "x" or a weak form W/"x". For W/"abc" the offset
        /// is 2, value[2] is the opening quote, the last character is the closing quote, and the
        /// checked body is abc.
        /// </summary>
        internal static bool IsValidEtag(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return true;
            }

            if (value.Length > UpdaterConstants.MaxEtagLength)
            {
                return false;
            }

            // The offset skips the W/ prefix, so the opening-quote test below lands on the quote
            // after it.
            int offset = value.StartsWith("W/\"", StringComparison.Ordinal) ? 2 : 0;
            // The length test rejects a lone quote, which would otherwise count as both the
            // opening and the closing quote; two quotes with an empty body pass.
            if (value.Length <= offset + 1 || value[offset] != '"' || value[value.Length - 1] != '"')
            {
                return false;
            }

            for (int index = offset + 1; index < value.Length - 1; index++)
            {
                char character = value[index];
                // Body characters may not be quotes, spaces, control characters below 0x21, or
                // DEL; characters above 0x7F are allowed.
                if (character == '"' || character < 0x21 || character == 0x7F)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Field-by-field copy of the state; a property not listed here is left at its default in
        /// the copy and so is not written by the save.
        /// </summary>
        private static UpdateCheckState CloneState(UpdateCheckState source)
        {
            return new UpdateCheckState
            {
                SchemaVersion = source.SchemaVersion,
                StateKey = source.StateKey,
                NextAutomaticCheckUtc = source.NextAutomaticCheckUtc,
                LastSuccessfulCheckUtc = source.LastSuccessfulCheckUtc,
                LastVerifiedLatestVersion = source.LastVerifiedLatestVersion,
                LastVerifiedManifestSequence = source.LastVerifiedManifestSequence,
                LastVerifiedManifestPayloadSha256 = source.LastVerifiedManifestPayloadSha256,
                LastNotifiedVersion = source.LastNotifiedVersion,
                LastNotificationSessionId = source.LastNotificationSessionId
            };
        }

        /// <summary>
        /// Combines an accepted save request with the state already on disk when both carry the
        /// same floor: for each derived time the later value wins, and an empty notification
        /// request inherits the stored notification.
        /// </summary>
        private static void MergeSameFloorDerivedState(UpdateCheckState currentState, UpdateCheckState requestedState)
        {
            requestedState.NextAutomaticCheckUtc = SelectLaterUtc(
                currentState.NextAutomaticCheckUtc,
                requestedState.NextAutomaticCheckUtc);
            requestedState.LastSuccessfulCheckUtc = SelectLaterUtc(
                currentState.LastSuccessfulCheckUtc,
                requestedState.LastSuccessfulCheckUtc);

            // 通知情報を持たない保存要求が、既に保存済みの通知状態を消さないようにする。
            if (string.IsNullOrEmpty(requestedState.LastNotifiedVersion)
                && string.IsNullOrEmpty(requestedState.LastNotificationSessionId))
            {
                requestedState.LastNotifiedVersion = currentState.LastNotifiedVersion;
                requestedState.LastNotificationSessionId = currentState.LastNotificationSessionId;
            }
        }

        /// <summary>
        /// Null never wins over a value. On equal values left is returned, which is the current
        /// state's time in MergeSameFloorDerivedState.
        /// </summary>
        private static DateTime? SelectLaterUtc(DateTime? left, DateTime? right)
        {
            if (left == null)
            {
                return right;
            }

            if (right == null)
            {
                return left;
            }

            return left.Value >= right.Value ? left : right;
        }

        private bool TryAcquireStateProcessLock(out IDisposable lease, out string error)
        {
            lease = null;
            error = null;
            try
            {
                string detail;
                // A true result with a null lease is treated as failure, matching the callers' own
                // null check.
                if (_stateProcessLock.TryAcquire(out lease, out detail) && lease != null)
                {
                    return true;
                }

                error = "更新状態のプロセス間ロックを取得できません。" + FormatOptionalDetail(detail);
                return false;
            }
            catch (Exception exception)
            {
                error = "更新状態のプロセス間ロックを安全に取得できません: "
                        + exception.GetType().Name;
                return false;
            }
        }

        /// <summary>
        /// Adds a leading space before the detail so it can be appended straight to a message; null
        /// or whitespace-only detail adds nothing.
        /// </summary>
        private static string FormatOptionalDetail(string detail)
        {
            return string.IsNullOrWhiteSpace(detail) ? string.Empty : " " + detail;
        }

        /// <summary>
        /// Checks the caller's state before a save. Only the v2 schema and key may be saved, and
        /// future times beyond the skew are rejected here instead of being dropped as on load.
        /// </summary>
        private bool TryValidateState(UpdateCheckState state, out string error)
        {
            error = null;
            if (state == null)
            {
                error = "保存する状態がnullです。";
                return false;
            }

            if (state.SchemaVersion != UpdaterConstants.StateSchemaVersion
                || !string.Equals(state.StateKey, StateKeyV2, StringComparison.Ordinal))
            {
                error = "保存する状態のschemaまたはkeyが一致しません。";
                return false;
            }

            if (!TryValidateStoredUtcDateTime(state.NextAutomaticCheckUtc, "nextAutomaticCheckUtc", out error)
                || !TryValidateStoredUtcDateTime(state.LastSuccessfulCheckUtc, "lastSuccessfulCheckUtc", out error)
                || !TryValidateVersionsAndSequence(
                    state.LastVerifiedLatestVersion,
                    state.LastVerifiedManifestSequence,
                    state.LastVerifiedManifestPayloadSha256,
                    state.LastNotifiedVersion,
                    out error))
            {
                return false;
            }

            // A null or empty session id passes; see IsValidSessionId for the other rules.
            if (!IsValidSessionId(state.LastNotificationSessionId))
            {
                error = "通知セッションIDが不正です。";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks a cache before it is written: schema and key must match, the payload must be
        /// non-empty and within the size limit, the verification time must be set and not too far
        /// in the future, and the ETag must be well formed.
        /// </summary>
        private bool TryValidateManifestCache(SignedManifestCache cache, out string error)
        {
            error = null;
            if (cache == null)
            {
                error = "保存する通知マニフェストキャッシュがnullです。";
                return false;
            }

            if (cache.SchemaVersion != UpdaterConstants.ManifestCacheSchemaVersion
                || !string.Equals(cache.CacheKey, ManifestCacheKey, StringComparison.Ordinal)
                || cache.ManifestBytes == null
                || cache.ManifestBytes.Length == 0
                || cache.ManifestBytes.Length > UpdaterConstants.MaxNotificationManifestBytes)
            {
                error = "保存する通知マニフェストキャッシュの内容が不正です。";
                return false;
            }

            // The default value is caught first so that the specific missing-time message is used;
            // the error stays unset on this path, which selects that message below.
            if (cache.VerifiedAtUtc == default(DateTime)
                || !TryValidateStoredUtcDateTime(cache.VerifiedAtUtc, "verifiedAtUtc", out error))
            {
                if (string.IsNullOrEmpty(error))
                {
                    error = "通知マニフェストキャッシュの検証日時がありません。";
                }

                return false;
            }

            if (!IsValidEtag(cache.ManifestEtag))
            {
                error = "通知マニフェストキャッシュのETagが不正です。";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Shared by load and save. The latest version must be a stable SemVer, whereas the
        /// notified version may be any SemVer. The sequence and payload hash must be both present
        /// or both absent, and a present hash must be lowercase hex.
        /// </summary>
        private static bool TryValidateVersionsAndSequence(
            string latestVersion,
            string manifestSequence,
            string manifestPayloadSha256,
            string notifiedVersion,
            out string error)
        {
            error = null;
            if (!string.IsNullOrEmpty(latestVersion))
            {
                SemanticVersion parsed;
                if (!SemanticVersion.TryParse(latestVersion, out parsed) || !parsed.IsStable)
                {
                    error = "前回検証済み最新版が安定版SemVer 2.0ではありません。";
                    return false;
                }
            }

            ulong sequence;
            // The parsed value is not used; only the sequence's format is checked.
            if (!string.IsNullOrEmpty(manifestSequence) && !ManifestSequenceUtility.TryParse(manifestSequence, out sequence))
            {
                error = "前回検証済みマニフェストのsequenceが不正です。";
                return false;
            }

            // For example, a sequence with a null hash fails here even when the sequence itself
            // parsed.
            if ((string.IsNullOrEmpty(manifestSequence) != string.IsNullOrEmpty(manifestPayloadSha256)))
            {
                error = "前回検証済みマニフェストのsequenceとpayload hashが揃っていません。";
                return false;
            }

            if (!string.IsNullOrEmpty(manifestPayloadSha256) && !IsLowerHexSha256(manifestPayloadSha256))
            {
                error = "前回検証済みマニフェストのpayload SHA-256が不正です。";
                return false;
            }

            if (!string.IsNullOrEmpty(notifiedVersion))
            {
                SemanticVersion parsed;
                if (!SemanticVersion.TryParse(notifiedVersion, out parsed))
                {
                    error = "通知済みバージョンがSemVer 2.0ではありません。";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Requires exactly the configured length and the characters 0-9 and a-f only, so an
        /// uppercase A fails.
        /// </summary>
        internal static bool IsLowerHexSha256(string value)
        {
            if (value == null || value.Length != UpdaterConstants.Sha256HexLength)
            {
                return false;
            }

            foreach (char character in value)
            {
                if ((character < '0' || character > '9') && (character < 'a' || character > 'f'))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Writes the text as strict UTF-8 by way of a temporary file that is then swapped into
        /// place, so readers see either the old content or the new, not a partial file.
        /// </summary>
        private static bool TryWriteAtomicUtf8(
            string destinationPath,
            string content,
            int maxUtf8Bytes,
            out string error)
        {
            error = null;
            byte[] bytes;
            try
            {
                bytes = StrictUtf8.GetBytes(content);
            }
            catch (EncoderFallbackException exception)
            {
                error = "保存内容をUTF-8に変換できません: " + exception.Message;
                return false;
            }

            // Empty and oversize content is rejected before the disk is touched; the limit is the
            // same one the reader enforces.
            if (bytes.Length == 0 || bytes.Length > maxUtf8Bytes)
            {
                error = "保存内容のサイズが上限を超えています。";
                return false;
            }

            string directory = Path.GetDirectoryName(destinationPath);
            // The temporary file sits in the destination's directory with a unique suffix, keeping
            // the replace or move within that directory.
            string temporaryPath = destinationPath + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                Directory.CreateDirectory(directory);
                // CreateNew fails rather than overwriting if the name already exists; WriteThrough
                // and Flush(true) push the bytes to disk before the swap.
                using (FileStream stream = new FileStream(
                    temporaryPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    4096,
                    FileOptions.WriteThrough))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }

                if (File.Exists(destinationPath))
                {
                    // File.Replace swaps the new file in over the existing one; a null backup path
                    // means no backup copy is kept.
                    File.Replace(temporaryPath, destinationPath, null);
                }
                else
                {
                    try
                    {
                        File.Move(temporaryPath, destinationPath);
                    }
                    catch (IOException)
                    {
                        // A competing writer may create the target after the exists check.  If
                        // so this becomes the safe paired replacement path; otherwise preserve
                        // the original collision error without overwriting anything.
                        if (!File.Exists(destinationPath))
                        {
                            throw;
                        }
                        File.Replace(temporaryPath, destinationPath, null);
                    }
                }
                // After a successful replace or move the temporary path no longer exists, so the
                // cleanup in finally finds nothing to delete.
                return true;
            }
            catch (IOException exception)
            {
                error = "キャッシュを原子的に保存できません: " + exception.Message;
                return false;
            }
            catch (UnauthorizedAccessException exception)
            {
                error = "キャッシュを保存できません: " + exception.Message;
                return false;
            }
            catch (Exception exception)
            {
                error = "キャッシュを安全に保存できません: " + exception.GetType().Name;
                return false;
            }
            finally
            {
                try
                {
                    // On a failed write the temporary file may remain, so it is removed here;
                    // errors from that removal are swallowed.
                    if (File.Exists(temporaryPath))
                    {
                        File.Delete(temporaryPath);
                    }
                }
                catch (Exception)
                {
                    // 一時ファイルの掃除失敗は保存結果の主エラーを隠さない。
                }
            }
        }

        /// <summary>
        /// Reads a whole file as strict UTF-8, rejecting empty or oversize files, short reads and
        /// files that grow while being read.
        /// </summary>
        private static bool TryReadUtf8File(string path, int maxBytes, out string content, out string error)
        {
            content = null;
            error = null;
            try
            {
                // FileShare.Read lets other readers in but not writers while this handle is open.
                using (FileStream stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    4096,
                    FileOptions.SequentialScan))
                {
                    // Zero-length files fail here. Because the length is at most maxBytes, the int
                    // cast below cannot overflow.
                    if (stream.Length <= 0 || stream.Length > maxBytes)
                    {
                        error = "キャッシュファイルのサイズが不正です。";
                        return false;
                    }

                    byte[] bytes = new byte[(int)stream.Length];
                    int offset = 0;
                    // Read may return fewer bytes than requested, so the loop continues until the
                    // buffer is full; a 0 return means the file ended early.
                    while (offset < bytes.Length)
                    {
                        int read = stream.Read(bytes, offset, bytes.Length - offset);
                        if (read == 0)
                        {
                            error = "キャッシュファイルを最後まで読み込めません。";
                            return false;
                        }

                        offset += read;
                    }

                    // A further byte after the expected length means the file grew after its
                    // length was taken.
                    if (stream.ReadByte() >= 0)
                    {
                        error = "キャッシュファイルのサイズが読み込み中に変化しました。";
                        return false;
                    }

                    content = StrictUtf8.GetString(bytes);
                    return true;
                }
            }
            catch (IOException exception)
            {
                error = "キャッシュファイルを読み込めません: " + exception.Message;
                return false;
            }
            catch (UnauthorizedAccessException exception)
            {
                error = "キャッシュファイルを読み込めません: " + exception.Message;
                return false;
            }
            catch (DecoderFallbackException exception)
            {
                error = "キャッシュファイルが正しいUTF-8ではありません: " + exception.Message;
                return false;
            }
            catch (Exception exception)
            {
                error = "キャッシュファイルを安全に読み込めません: " + exception.GetType().Name;
                return false;
            }
        }

        /// <summary>
        /// Writes null for a missing time, otherwise the round-trip format of the UTC value.
        /// </summary>
        private static JToken ToOptionalUtcValue(DateTime? value)
        {
            return value == null
                ? JValue.CreateNull()
                : new JValue(value.Value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        }

        private static JToken ToOptionalStringValue(string value)
        {
            return string.IsNullOrEmpty(value) ? JValue.CreateNull() : new JValue(value);
        }

        /// <summary>
        /// Only a JSON integer token counts, so 2.0 or "2" fails; an integer outside the int range
        /// makes the conversion throw, which is reported as false.
        /// </summary>
        private static bool TryGetExactInteger(JObject root, string propertyName, out int value)
        {
            value = 0;
            JProperty property = root.Property(propertyName, StringComparison.Ordinal);
            if (property == null || property.Value.Type != JTokenType.Integer)
            {
                return false;
            }

            try
            {
                value = property.Value.Value<int>();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The key must exist, with case-sensitive matching; JSON null is accepted and leaves value
        /// null, while numbers, booleans and other tokens are rejected.
        /// </summary>
        private static bool TryGetOptionalString(JObject root, string propertyName, out string value, out string error)
        {
            value = null;
            error = null;
            JProperty property = root.Property(propertyName, StringComparison.Ordinal);
            if (property == null)
            {
                error = "状態ファイルに'" + propertyName + "'がありません。";
                return false;
            }

            if (property.Value.Type == JTokenType.Null)
            {
                return true;
            }

            if (property.Value.Type != JTokenType.String)
            {
                error = "'" + propertyName + "'は文字列またはnullである必要があります。";
                return false;
            }

            value = (string)property.Value;
            return true;
        }

        /// <summary>
        /// Same presence rules as TryGetOptionalString; a null value stays null, and a string must
        /// parse as a zero-offset round-trip timestamp.
        /// </summary>
        private static bool TryGetOptionalUtcDateTime(
            JObject root,
            string propertyName,
            out DateTime? value,
            out string error)
        {
            value = null;
            string text;
            if (!TryGetOptionalString(root, propertyName, out text, out error))
            {
                return false;
            }

            if (text == null)
            {
                return true;
            }

            DateTime parsed;
            if (!TryParseUtcDateTime(text, out parsed))
            {
                error = "'" + propertyName + "'がUTC日時ではありません。";
                return false;
            }

            value = parsed;
            return true;
        }

        /// <summary>
        /// Like the optional version, but the value must be a string; its reading and presence
        /// rules come from StrictJsonUtility.
        /// </summary>
        private static bool TryGetRequiredUtcDateTime(
            JObject root,
            string propertyName,
            out DateTime value,
            out string error)
        {
            value = default(DateTime);
            string text;
            if (!StrictJsonUtility.TryGetRequiredString(root, propertyName, out text, out error))
            {
                return false;
            }

            if (!TryParseUtcDateTime(text, out value))
            {
                error = "'" + propertyName + "'がUTC日時ではありません。";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Accepts only text in the round-trip pattern whose offset is zero; a value with +09:00 is
        /// rejected even though it names a valid instant. The result is taken from UtcDateTime, so
        /// its Kind is Utc.
        /// </summary>
        internal static bool TryParseUtcDateTime(string value, out DateTime result)
        {
            result = default(DateTime);
            DateTimeOffset parsedOffset;
            if (!DateTimeOffset.TryParseExact(
                    value,
                    "O",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out parsedOffset)
                || parsedOffset.Offset != TimeSpan.Zero)
            {
                return false;
            }

            result = parsedOffset.UtcDateTime;
            return true;
        }

        // UTCでない日時や許容範囲を超えた未来日時を拒否する。
        private bool TryValidateStoredUtcDateTime(DateTime? value, string propertyName, out string error)
        {
            // A null time has nothing to check and is accepted.
            error = null;
            if (value == null)
            {
                return true;
            }

            if (value.Value.Kind != DateTimeKind.Utc)
            {
                error = "'" + propertyName + "'はUTC日時である必要があります。";
                return false;
            }

            DateTime now;
            try
            {
                now = _utcNowProvider();
            }
            catch (Exception exception)
            {
                error = "現在時刻を取得できません: " + exception.GetType().Name;
                return false;
            }

            if (now.Kind != DateTimeKind.Utc)
            {
                error = "現在時刻プロバイダーがUTCを返しませんでした。";
                return false;
            }

            // Same threshold as the load-time normalisation, but here an out-of-range value fails
            // validation instead of being dropped.
            if (value.Value > now
                && value.Value.Ticks - now.Ticks > UpdaterConstants.MaximumStateFutureSkew.Ticks)
            {
                error = "'" + propertyName + "'が許容範囲を超えた未来日時です。";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns false on the first property whose name is not in the list, using case-sensitive
        /// matching; an object with no properties passes.
        /// </summary>
        private static bool HasOnlyProperties(JObject root, params string[] allowedNames)
        {
            foreach (JProperty property in root.Properties())
            {
                bool allowed = false;
                foreach (string name in allowedNames)
                {
                    if (string.Equals(property.Name, name, StringComparison.Ordinal))
                    {
                        allowed = true;
                        break;
                    }
                }

                if (!allowed)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Null and empty mean no session and are accepted. Otherwise the value may have at most
        /// 256 UTF-16 characters and no control characters.
        /// </summary>
        private static bool IsValidSessionId(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return true;
            }

            if (value.Length > 256)
            {
                return false;
            }

            foreach (char character in value)
            {
                if (char.IsControl(character))
                {
                    return false;
                }
            }

            return true;
        }
    }
}

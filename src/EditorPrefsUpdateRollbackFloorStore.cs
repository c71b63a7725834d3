/*
 * Stores one floor record in per-user EditorPrefs as a JSON object: a stable version, plus an
 * optional manifest sequence and payload hash. Every read or write runs inside a static in-process
 * lock and then a per-user named mutex that is tried without waiting. TrySaveMonotonic reads the
 * stored floor and merges it with the request through UpdateRollbackFloor.TryMerge. It writes only
 * when the merge changed something, then reads the record back and checks that it still covers the
 * merged values. Loading rejects any record whose property set, schema version or fixed key
 * differs from what TrySerialize writes, and an absent preference loads as the empty floor.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEditor;
using UnityEngine;

namespace FenneDex.AvatarRecoveryUpdater
{
    /// <summary>
    /// 現在のユーザー単位の名前付きMutexで、巻き戻し下限の読み書きをプロセス間で直列化します。
    /// </summary>
    internal sealed class NamedMutexRollbackFloorProcessLock : IRollbackFloorProcessLock
    {
        /// <summary>
        /// The base name that every mutex name shares; the per-user hash is appended to it after a
        /// dot.
        /// </summary>
        private const string MutexBaseName = "FenneDex.AvatarRecoveryUpdater.RollbackFloor.v1";
        /// <summary>
        /// The Global\ namespace makes the name visible across all Windows sessions, so the user
        /// hash, not the session, decides which processes contend for the lock.
        /// </summary>
        private const string WindowsGlobalMutexPrefix = "Global\\";

        /// <summary>
        /// Zero makes WaitOne test the mutex once and return at once, so when another Editor holds
        /// it the caller fails immediately and the Editor thread is not blocked.
        /// </summary>
        private static readonly TimeSpan AcquireTimeout = TimeSpan.Zero;

        /// <summary>ユーザー識別情報のハッシュを含むMutex名を返します。</summary>
        internal static string GetMutexNameForCurrentUser()
        {
            // Domain, user name and local application data path together form the identity. Two
            // accounts with the same user name in different domains or profiles therefore get
            // different mutexes.
            string domainName = Environment.UserDomainName;
            string userName = Environment.UserName;
            // DoNotVerify gives the same path whether or not the folder exists yet, so a profile
            // without it still gets a lock instead of an empty identity.
            string localApplicationData = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.DoNotVerify);
            // The name is refused if any part is missing, and TryAcquire turns this exception into
            // a false result that names the exception type.
            if (String.IsNullOrEmpty(domainName) ||
                String.IsNullOrEmpty(userName) ||
                String.IsNullOrEmpty(localApplicationData))
            {
                throw new InvalidOperationException("現在のWindowsユーザー識別情報を取得できません。");
            }

            // Only a hash of the account data goes into the kernel object name. The full name is
            // the prefix, the base name, a dot and the hex digest.
            string identity = domainName + "\\" + userName + "\n" + localApplicationData;
            return WindowsGlobalMutexPrefix + MutexBaseName + "." + ComputeIdentityHash(identity);
        }

        public bool TryAcquire(out IDisposable lease, out string error)
        {
            lease = null;
            error = null;
            Mutex mutex = null;
            bool acquired = false;
            try
            {
                // The mutex is created unowned, so ownership comes only from WaitOne below. If a
                // mutex with this name already exists, this opens it.
                mutex = new Mutex(false, GetMutexNameForCurrentUser());
                try
                {
                    acquired = mutex.WaitOne(AcquireTimeout);
                }
                catch (AbandonedMutexException)
                {
                    // A mutex abandoned by a process that ended while holding it is still handed
                    // to this thread, so it counts as acquired. The stored record is then read and
                    // validated like any other.
                    acquired = true;
                }
                if (!acquired)
                {
                    error = "巻き戻し下限のプロセス間ロックは別のUnity Editorが使用中です。";
                    return false;
                }

                // Ownership moves to the lease. Clearing the local keeps the finally block from
                // releasing or disposing the handle the caller now holds.
                lease = new MutexLease(mutex);
                mutex = null;
                return true;
            }
            catch (Exception caught)
            {
                error = "巻き戻し下限のプロセス間ロックを取得できません: "
                    + caught.GetType().Name;
                return false;
            }
            finally
            {
                // The mutex is non-null here only on failure paths. A handle that was never
                // acquired is just disposed. One acquired before a later exception is released
                // first, and release errors are swallowed so disposal still runs.
                if (mutex != null)
                {
                    if (acquired)
                    {
                        try
                        {
                            mutex.ReleaseMutex();
                        }
                        catch (Exception)
                        {
                        }
                    }
                    mutex.Dispose();
                }
            }
        }

        private static string ComputeIdentityHash(string identity)
        {
            // An empty identity would hash to one fixed name shared by every caller passing it, so
            // it is refused.
            if (String.IsNullOrEmpty(identity))
            {
                throw new ArgumentException("ユーザー識別子が空です。", "identity");
            }

            const string hexDigits = "0123456789abcdef";
            byte[] hash;
            using (SHA256 sha256 = SHA256.Create())
            {
                hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(identity));
            }

            // Each byte becomes two lowercase hex characters, high nibble first; 0xA7 gives 'a'
            // then '7'. The 32-byte SHA-256 digest therefore yields 64 characters.
            StringBuilder builder = new StringBuilder(hash.Length * 2);
            foreach (byte value in hash)
            {
                builder.Append(hexDigits[value >> 4]);
                builder.Append(hexDigits[value & 15]);
            }
            return builder.ToString();
        }

        private sealed class MutexLease : IDisposable
        {
            /// <summary>
            /// Cleared on the first Dispose, so a second Dispose returns early instead of releasing
            /// twice.
            /// </summary>
            private Mutex _mutex;

            internal MutexLease(Mutex mutex)
            {
                _mutex = mutex ?? throw new ArgumentNullException("mutex");
            }

            public void Dispose()
            {
                Mutex mutex = _mutex;
                if (mutex == null)
                {
                    return;
                }
                _mutex = null;
                try
                {
                    // ReleaseMutex must run on the thread that acquired the mutex, and the finally
                    // still closes the handle if the release throws.
                    mutex.ReleaseMutex();
                }
                finally
                {
                    mutex.Dispose();
                }
            }
        }
    }

    /// <summary>Unity EditorのEditorPreferencesを扱います。</summary>
    internal sealed class UnityEditorPreferenceStore : IEditorPreferenceStore
    {
        /// <summary>
        /// Plain pass-throughs to EditorPrefs behind IEditorPreferenceStore, so
        /// EditorPrefsUpdateRollbackFloorStore can be constructed with a different preference
        /// source.
        /// </summary>
        public bool HasKey(string key)
        {
            return EditorPrefs.HasKey(key);
        }

        public string GetString(string key)
        {
            return EditorPrefs.GetString(key);
        }

        public void SetString(string key, string value)
        {
            EditorPrefs.SetString(key, value);
        }
    }

    /// <summary>
    /// ユーザー単位のEditorPrefsに巻き戻し下限を保持します。読み書きはプロセス内ロックと
    /// 名前付きMutexによるプロセス間排他の内側で行い、保存時は既存値と統合して小さくしません。
    /// EditorPrefsの改ざん防止機能ではありません。
    /// </summary>
    internal sealed class EditorPrefsUpdateRollbackFloorStore : IUpdateRollbackFloorStore
    {
        /// <summary>
        /// Must equal the stored schemaVersion exactly; any other value makes TryLoadUnsafe fail
        /// instead of converting the record.
        /// </summary>
        private const int SchemaVersion = 1;
        private const string PreferenceKey = "FenneDex.AvatarRecoveryUpdater.RollbackFloor.v1";
        /// <summary>
        /// Written into the record's floorKey property and compared ordinally on load, so an object
        /// with the same shape but another floorKey value is rejected.
        /// </summary>
        private const string FloorKey = "FenneDex.AvatarRecoveryUpdater.RollbackFloor.Record.v1";

        /// <summary>
        /// Static, so every store instance in this Editor process shares one lock. It is taken
        /// before the named mutex, which itself never waits.
        /// </summary>
        private static readonly object SyncRoot = new object();

        private readonly IEditorPreferenceStore _preferenceStore;
        private readonly IRollbackFloorProcessLock _processLock;

        /// <summary>
        /// Default wiring uses the real EditorPrefs and the per-user named mutex.
        /// </summary>
        internal EditorPrefsUpdateRollbackFloorStore()
            : this(new UnityEditorPreferenceStore(), new NamedMutexRollbackFloorProcessLock())
        {
        }

        internal EditorPrefsUpdateRollbackFloorStore(IEditorPreferenceStore preferenceStore)
            : this(preferenceStore, new NamedMutexRollbackFloorProcessLock())
        {
        }

        internal EditorPrefsUpdateRollbackFloorStore(
            IEditorPreferenceStore preferenceStore,
            IRollbackFloorProcessLock processLock)
        {
            _preferenceStore = preferenceStore ?? throw new ArgumentNullException("preferenceStore");
            _processLock = processLock ?? throw new ArgumentNullException("processLock");
        }

        public bool TryLoad(out UpdateRollbackFloor floor, out string error)
        {
            // Threads of this process queue on SyncRoot. If another Editor holds the mutex, this
            // call fails at once with no floor rather than waiting.
            lock (SyncRoot)
            {
                floor = null;
                error = null;
                IDisposable processLockLease;
                // A true result without a lease is treated as a failure, so the using block below
                // always has a lease to dispose.
                if (!TryAcquireProcessLock(out processLockLease, out error) ||
                    processLockLease == null)
                {
                    if (String.IsNullOrEmpty(error))
                    {
                        error = "巻き戻し下限のプロセス間ロックを取得できません。";
                    }
                    return false;
                }

                // Disposing the lease releases the mutex on every exit from this block, before the
                // in-process lock is released.
                using (processLockLease)
                {
                    return TryLoadUnsafe(out floor, out error);
                }
            }
        }

        public bool TrySaveMonotonic(
            UpdateRollbackFloor requestedFloor,
            out UpdateRollbackFloor persistedFloor,
            out string error)
        {
            persistedFloor = null;
            error = null;
            // A null request fails before any lock is taken.
            if (requestedFloor == null)
            {
                error = "保存する巻き戻し下限がnullです。";
                return false;
            }

            lock (SyncRoot)
            {
                IDisposable processLockLease;
                if (!TryAcquireProcessLock(out processLockLease, out error) ||
                    processLockLease == null)
                {
                    if (String.IsNullOrEmpty(error))
                    {
                        error = "巻き戻し下限のプロセス間ロックを取得できません。";
                    }
                    return false;
                }

                using (processLockLease)
                {
                    UpdateRollbackFloor loaded;
                    // The read happens under the same locks that cover the write below. No other
                    // store instance using this mutex can change the record between this read and
                    // SetString.
                    if (!TryLoadUnsafe(out loaded, out error))
                    {
                        return false;
                    }

                    UpdateRollbackFloor merged;
                    // TryMerge keeps the larger version and the higher sequence, so the stored
                    // floor does not decrease, and conflicting values for one sequence fail here
                    // with nothing written. For example, stored 1.2.0 with sequence 5 and
                    // requested 1.3.0 with sequence 7 merge to 1.3.0 with sequence 7.
                    if (!UpdateRollbackFloor.TryMerge(loaded, requestedFloor, out merged, out error))
                    {
                        return false;
                    }
                    // When the stored floor already covers the request, the write is skipped and
                    // the stored instance is returned as the persisted floor.
                    if (loaded.HasSameValues(merged))
                    {
                        persistedFloor = loaded;
                        return true;
                    }

                    string json;
                    if (!TrySerialize(merged, out json, out error))
                    {
                        return false;
                    }
                    try
                    {
                        _preferenceStore.SetString(PreferenceKey, json);
                    }
                    catch (Exception caught)
                    {
                        error = "巻き戻し下限をEditorPrefsへ保存できません: "
                            + caught.GetType().Name;
                        return false;
                    }

                    UpdateRollbackFloor savedFloor;
                    // The record is read back and merged with what was written. If that merge
                    // would raise the saved floor, EditorPrefs did not keep the requested values,
                    // and the save is reported as failed.
                    if (!TryLoadUnsafe(out savedFloor, out error))
                    {
                        return false;
                    }
                    UpdateRollbackFloor savedMerge;
                    if (!UpdateRollbackFloor.TryMerge(savedFloor, merged, out savedMerge, out error))
                    {
                        return false;
                    }
                    if (!savedFloor.HasSameValues(savedMerge))
                    {
                        error = "EditorPrefsへ保存した巻き戻し下限が要求値を保持していません。";
                        return false;
                    }
                    // On success the caller receives the floor parsed from storage, not the
                    // in-memory merge.
                    persistedFloor = savedFloor;
                    return true;
                }
            }
        }

        /// <summary>
        /// プロセス内同期の内側で、ユーザー単位の排他境界を呼び出しごとに取得します。
        /// 所有権をTryLoad/TrySaveMonotonicの外へ残しません。
        /// </summary>
        private bool TryAcquireProcessLock(out IDisposable lease, out string error)
        {
            lease = null;
            error = null;
            try
            {
                // Exceptions thrown by the lock implementation become a false result, so both
                // callers handle lock failure on one path.
                return _processLock.TryAcquire(out lease, out error);
            }
            catch (Exception caught)
            {
                error = "巻き戻し下限のプロセス間ロックを取得できません: "
                    + caught.GetType().Name;
                return false;
            }
        }

        /// <summary>
        /// 呼び出し元が名前付きプロセス間排他境界を保持している間だけ読み込みます。
        /// </summary>
        private bool TryLoadUnsafe(out UpdateRollbackFloor floor, out string error)
        {
            floor = null;
            error = null;
            string json;
            try
            {
                // An absent preference loads as the empty floor. A present value that is empty or
                // does not parse is an error instead.
                if (!_preferenceStore.HasKey(PreferenceKey))
                {
                    floor = UpdateRollbackFloor.Empty;
                    return true;
                }
                json = _preferenceStore.GetString(PreferenceKey);
            }
            catch (Exception caught)
            {
                error = "巻き戻し下限をEditorPrefsから読み込めません: "
                    + caught.GetType().Name;
                return false;
            }
            JObject root;
            if (String.IsNullOrEmpty(json) ||
                !StrictJsonUtility.TryParseObject(json, 64 * 1024, out root, out error))
            {
                if (String.IsNullOrEmpty(error))
                {
                    error = "EditorPrefsの巻き戻し下限が空です。";
                }
                return false;
            }

            string floorKey;
            int schemaVersion;
            string latestStableVersion;
            string manifestSequence;
            string manifestPayloadSha256;
            // The checks run left to right and stop at the first failure. They reject unknown
            // properties, a non-integer or wrong schemaVersion, and a floorKey other than
            // FloorKey. The three value fields must each be present, though they may be null.
            if (!HasOnlyProperties(
                    root,
                    "schemaVersion",
                    "floorKey",
                    "latestStableVersion",
                    "manifestSequence",
                    "manifestPayloadSha256") ||
                !TryGetExactInteger(root, "schemaVersion", out schemaVersion) ||
                schemaVersion != SchemaVersion ||
                !StrictJsonUtility.TryGetRequiredString(root, "floorKey", out floorKey, out error) ||
                !String.Equals(floorKey, FloorKey, StringComparison.Ordinal) ||
                !TryGetOptionalString(root, "latestStableVersion", out latestStableVersion, out error) ||
                !TryGetOptionalString(root, "manifestSequence", out manifestSequence, out error) ||
                !TryGetOptionalString(root, "manifestPayloadSha256", out manifestPayloadSha256, out error))
            {
                // Checks that fail without setting an error get this generic message.
                if (String.IsNullOrEmpty(error))
                {
                    error = "EditorPrefsの巻き戻し下限のschemaまたはkeyが一致しません。";
                }
                return false;
            }

            // TryCreate applies the cross-field rules, so a record edited by hand to hold, for
            // example, a sequence but no hash is refused.
            return UpdateRollbackFloor.TryCreate(
                latestStableVersion,
                manifestSequence,
                manifestPayloadSha256,
                out floor,
                out error);
        }

        private static bool TrySerialize(
            UpdateRollbackFloor floor,
            out string json,
            out string error)
        {
            json = null;
            error = null;
            try
            {
                JObject root = new JObject();
                // These property names must match those accepted by HasOnlyProperties and read in
                // TryLoadUnsafe, or saved records would fail to load.
                root["schemaVersion"] = SchemaVersion;
                root["floorKey"] = FloorKey;
                root["latestStableVersion"] = ToOptionalStringValue(floor.LatestStableVersion);
                // The sequence is stored as a JSON string, not a number, and TryLoadUnsafe reads
                // it with TryGetOptionalString, which rejects non-string tokens.
                root["manifestSequence"] = ToOptionalStringValue(
                    floor.ManifestSequence.HasValue
                        ? ManifestSequenceUtility.ToText(floor.ManifestSequence.Value)
                        : null);
                root["manifestPayloadSha256"] = ToOptionalStringValue(floor.ManifestPayloadSha256);
                json = root.ToString(Formatting.None);
                // Output over 64 KiB is refused here, so anything written is also within the load
                // limit.
                if (json.Length == 0 || Encoding.UTF8.GetByteCount(json) > 64 * 1024)
                {
                    error = "EditorPrefsへ保存する巻き戻し下限のサイズが不正です。";
                    return false;
                }
                return true;
            }
            catch (Exception caught)
            {
                error = "巻き戻し下限をJSONへ変換できません: " + caught.GetType().Name;
                return false;
            }
        }

        private static bool TryGetExactInteger(JObject root, string propertyName, out int value)
        {
            value = 0;
            JProperty property = root.Property(propertyName, StringComparison.Ordinal);
            // Only a JSON integer token passes, so 1.0 or "1" are rejected. An integer outside the
            // Int32 range throws in Value<int> and also returns false.
            if (property == null || property.Value.Type != JTokenType.Integer)
            {
                return false;
            }
            try
            {
                value = property.Value.Value<int>();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>省略できない項目でnullを許すための読み取り専用helperです。</summary>
        private static bool TryGetOptionalString(
            JObject root,
            string propertyName,
            out string value,
            out string error)
        {
            value = null;
            error = null;
            JProperty property = root.Property(propertyName, StringComparison.Ordinal);
            // An absent property is an error, while a present null is accepted; every record
            // written by TrySerialize has all three value keys.
            if (property == null)
            {
                error = "EditorPrefsの巻き戻し下限に'" + propertyName + "'がありません。";
                return false;
            }
            if (property.Value.Type == JTokenType.Null)
            {
                return true;
            }
            if (property.Value.Type != JTokenType.String)
            {
                error = "EditorPrefsの'" + propertyName + "'は文字列またはnullである必要があります。";
                return false;
            }
            // An empty string is returned as is, and TryCreate treats it the same as null.
            value = (string)property.Value;
            return true;
        }

        /// <summary>許可された名前以外のプロパティがないことを確認する読み取り専用helperです。</summary>
        private static bool HasOnlyProperties(JObject root, params string[] allowedNames)
        {
            // Names compare ordinally, so a property that differs from an allowed name only in
            // case counts as unknown and fails the load.
            foreach (JProperty property in root.Properties())
            {
                bool allowed = false;
                foreach (string allowedName in allowedNames)
                {
                    if (String.Equals(property.Name, allowedName, StringComparison.Ordinal))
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

        private static JToken ToOptionalStringValue(string value)
        {
            // Null and empty both become JSON null, which TryGetOptionalString reads back as null,
            // so an empty floor round-trips as empty.
            return String.IsNullOrEmpty(value)
                ? JValue.CreateNull()
                : new JValue(value);
        }
    }
}

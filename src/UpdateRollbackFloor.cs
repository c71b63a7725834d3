/*
 * Holds an immutable floor: a stable SemVer version, plus an optional manifest sequence with its
 * lowercase SHA-256 payload hash. Floors are created only through TryCreate, which requires
 * sequence and hash together and a version whenever there is a sequence. TryMerge combines two
 * floors field by field so neither version nor sequence goes down. It rejects one sequence
 * recorded with different hashes, or with different but equally ranked version texts. TryFromState
 * and ApplyTo convert to and from UpdateCheckState's string fields, and HasSameValues is the exact
 * comparison the store uses to decide whether to write.
 */
using System;

namespace FenneDex.AvatarRecoveryUpdater
{
    /// <summary>
    /// 一度検証または適用に成功した最も新しい安定版下限です。小さくならない値同士は
    /// 常に安全側へ統合し、同じsequenceで異なるversionまたはpayload SHA-256は拒否します。
    /// </summary>
    internal sealed class UpdateRollbackFloor
    {
        /// <summary>
        /// The one instance returned for an empty floor; TryCreate hands it back whenever neither a
        /// version nor a sequence is given.
        /// </summary>
        private static readonly UpdateRollbackFloor EmptyFloor = new UpdateRollbackFloor(null, null, null);

        private UpdateRollbackFloor(
            string latestStableVersion,
            ulong? manifestSequence,
            string manifestPayloadSha256)
        {
            LatestStableVersion = latestStableVersion;
            ManifestSequence = manifestSequence;
            ManifestPayloadSha256 = manifestPayloadSha256;
        }

        /// <summary>記録がない下限を表します。</summary>
        internal static UpdateRollbackFloor Empty
        {
            get { return EmptyFloor; }
        }

        /// <summary>検証済み最新安定版を表します。記録がない場合はnullです。</summary>
        internal string LatestStableVersion
        {
            get;
        }

        /// <summary>旧式マニフェストで記録がない場合はnullです。</summary>
        internal ulong? ManifestSequence
        {
            get;
        }

        /// <summary>旧式マニフェストで記録がない場合はnullです。</summary>
        internal string ManifestPayloadSha256
        {
            get;
        }

        /// <summary>下限記録を持たない場合trueです。</summary>
        internal bool IsEmpty
        {
            get
            {
                // TryCreate rejects a hash without a sequence, so the version and sequence alone
                // decide emptiness.
                return String.IsNullOrEmpty(LatestStableVersion) && !ManifestSequence.HasValue;
            }
        }

        /// <summary>永続化済みの更新確認状態から下限を作ります。</summary>
        internal static bool TryFromState(
            UpdateCheckState state,
            out UpdateRollbackFloor floor,
            out string error)
        {
            floor = null;
            error = null;
            if (state == null)
            {
                error = "巻き戻し下限へ変換する状態がnullです。";
                return false;
            }
            return TryCreate(
                state.LastVerifiedLatestVersion,
                state.LastVerifiedManifestSequence,
                state.LastVerifiedManifestPayloadSha256,
                out floor,
                out error);
        }

        /// <summary>永続化値から下限を検証して生成します。</summary>
        internal static bool TryCreate(
            string latestStableVersion,
            string manifestSequence,
            string manifestPayloadSha256,
            out UpdateRollbackFloor floor,
            out string error)
        {
            floor = null;
            error = null;

            SemanticVersion parsedVersion = null;
            // Null and empty both mean no version. Anything else must parse as a stable SemVer, so
            // 1.2.0-beta is refused.
            if (!String.IsNullOrEmpty(latestStableVersion))
            {
                if (!SemanticVersion.TryParse(latestStableVersion, out parsedVersion) ||
                    !parsedVersion.IsStable)
                {
                    error = "巻き戻し下限のversionが安定版SemVer 2.0ではありません。";
                    return false;
                }
            }

            bool hasSequence = !String.IsNullOrEmpty(manifestSequence);
            bool hasPayloadSha256 = !String.IsNullOrEmpty(manifestPayloadSha256);
            // The sequence and hash must both be present or both absent.
            if (hasSequence != hasPayloadSha256)
            {
                error = "巻き戻し下限のsequenceとpayload SHA-256が揃っていません。";
                return false;
            }

            ulong? parsedSequence = null;
            if (hasSequence)
            {
                // A sequence without a version is refused, so every floor that has a sequence also
                // has a version to compare.
                if (parsedVersion == null)
                {
                    error = "sequenceを持つ巻き戻し下限にversionがありません。";
                    return false;
                }

                ulong sequence;
                if (!ManifestSequenceUtility.TryParse(manifestSequence, out sequence))
                {
                    error = "巻き戻し下限のsequenceがUInt64として不正です。";
                    return false;
                }
                if (!IsLowerHexSha256(manifestPayloadSha256))
                {
                    error = "巻き戻し下限のpayload SHA-256が不正です。";
                    return false;
                }
                parsedSequence = sequence;
            }

            // When nothing is given, the result is the shared Empty instance.
            if (parsedVersion == null && !parsedSequence.HasValue)
            {
                floor = Empty;
                return true;
            }

            // The version text is stored as given, so HasSameValues and the store compare that
            // exact text.
            floor = new UpdateRollbackFloor(latestStableVersion, parsedSequence, manifestPayloadSha256);
            return true;
        }

        /// <summary>2つの下限から、小さくならない最も安全な値を作ります。</summary>
        internal static bool TryMerge(
            UpdateRollbackFloor left,
            UpdateRollbackFloor right,
            out UpdateRollbackFloor merged,
            out string error)
        {
            merged = null;
            error = null;
            if (left == null || right == null)
            {
                error = "統合する巻き戻し下限がnullです。";
                return false;
            }

            string latestStableVersion;
            // Version and sequence are chosen independently, so the result can mix sides. Left
            // 1.4.0 with sequence 9 and right 1.5.0 with sequence 8 merge to 1.5.0 with sequence 9
            // and the left hash.
            if (!TrySelectMaximumVersion(left, right, out latestStableVersion, out error))
            {
                return false;
            }

            ulong? manifestSequence = null;
            string payloadSha256 = null;
            if (left.ManifestSequence.HasValue && right.ManifestSequence.HasValue)
            {
                if (left.ManifestSequence.Value == right.ManifestSequence.Value)
                {
                    // Equal sequences must carry identical hashes; otherwise the two floors name
                    // different payloads for one sequence, and the merge fails.
                    if (!String.Equals(
                            left.ManifestPayloadSha256,
                            right.ManifestPayloadSha256,
                            StringComparison.Ordinal))
                    {
                        error = "同じsequenceに異なるpayload SHA-256が保存されています。";
                        return false;
                    }
                    manifestSequence = left.ManifestSequence;
                    payloadSha256 = left.ManifestPayloadSha256;
                }
                else if (left.ManifestSequence.Value > right.ManifestSequence.Value)
                {
                    manifestSequence = left.ManifestSequence;
                    payloadSha256 = left.ManifestPayloadSha256;
                }
                else
                {
                    manifestSequence = right.ManifestSequence;
                    payloadSha256 = right.ManifestPayloadSha256;
                }
            }
            else if (left.ManifestSequence.HasValue)
            {
                // A sequence on only one side is kept, so merging with a floor that lacks a
                // sequence never drops one.
                manifestSequence = left.ManifestSequence;
                payloadSha256 = left.ManifestPayloadSha256;
            }
            else if (right.ManifestSequence.HasValue)
            {
                manifestSequence = right.ManifestSequence;
                payloadSha256 = right.ManifestPayloadSha256;
            }

            // The merged parts pass through TryCreate again, so the result obeys the same rules as
            // a loaded record.
            return TryCreate(
                latestStableVersion,
                manifestSequence.HasValue ? ManifestSequenceUtility.ToText(manifestSequence.Value) : null,
                payloadSha256,
                out merged,
                out error);
        }

        /// <summary>値が完全に同じ下限ならtrue。</summary>
        internal bool HasSameValues(UpdateRollbackFloor other)
        {
            // Two missing sequences compare equal. Strings compare ordinally, so version texts
            // must match character for character.
            return other != null &&
                String.Equals(
                    LatestStableVersion,
                    other.LatestStableVersion,
                    StringComparison.Ordinal) &&
                ManifestSequence == other.ManifestSequence &&
                String.Equals(
                    ManifestPayloadSha256,
                    other.ManifestPayloadSha256,
                    StringComparison.Ordinal);
        }

        /// <summary>下限だけを永続化済み更新確認状態へ反映します。</summary>
        internal void ApplyTo(UpdateCheckState state)
        {
            if (state == null)
            {
                throw new ArgumentNullException("state");
            }
            // All three verified fields are overwritten; for the empty floor each is set to null.
            state.LastVerifiedLatestVersion = LatestStableVersion;
            state.LastVerifiedManifestSequence = ManifestSequence.HasValue
                ? ManifestSequenceUtility.ToText(ManifestSequence.Value)
                : null;
            state.LastVerifiedManifestPayloadSha256 = ManifestPayloadSha256;
        }

        private static bool TrySelectMaximumVersion(
            UpdateRollbackFloor leftFloor,
            UpdateRollbackFloor rightFloor,
            out string maximum,
            out string error)
        {
            maximum = null;
            error = null;
            string left = leftFloor.LatestStableVersion;
            string right = rightFloor.LatestStableVersion;

            // If one side has no version, the other side's text is returned, which may itself be
            // null.
            if (String.IsNullOrEmpty(left))
            {
                maximum = right;
                return true;
            }
            if (String.IsNullOrEmpty(right))
            {
                maximum = left;
                return true;
            }

            SemanticVersion leftVersion;
            SemanticVersion rightVersion;
            // Both texts must still parse as stable SemVer before they are compared.
            if (!SemanticVersion.TryParse(left, out leftVersion) || !leftVersion.IsStable ||
                !SemanticVersion.TryParse(right, out rightVersion) || !rightVersion.IsStable)
            {
                error = "統合する巻き戻し下限のversionが不正です。";
                return false;
            }

            int result = leftVersion.CompareTo(rightVersion);
            if (result > 0)
            {
                maximum = left;
            }
            else if (result < 0)
            {
                maximum = right;
            }
            else
            {
                // When CompareTo ranks the two texts equal, ties are broken without regard to
                // argument order. The side with the higher sequence wins, and equal sequences are
                // a conflict. A side with a sequence beats one without. With no sequences, the
                // ordinally larger text wins.
                if (String.Equals(left, right, StringComparison.Ordinal))
                {
                    maximum = left;
                }
                else if (leftFloor.ManifestSequence.HasValue && rightFloor.ManifestSequence.HasValue)
                {
                    if (leftFloor.ManifestSequence.Value == rightFloor.ManifestSequence.Value)
                    {
                        error = "同じsequenceに異なるversionが保存されています。";
                        return false;
                    }
                    maximum = leftFloor.ManifestSequence.Value > rightFloor.ManifestSequence.Value
                        ? left
                        : right;
                }
                else if (leftFloor.ManifestSequence.HasValue)
                {
                    maximum = left;
                }
                else if (rightFloor.ManifestSequence.HasValue)
                {
                    maximum = right;
                }
                else
                {
                    maximum = String.CompareOrdinal(left, right) >= 0 ? left : right;
                }
            }
            return true;
        }

        private static bool IsLowerHexSha256(string value)
        {
            // Only a string of exactly UpdaterConstants.Sha256HexLength characters, all lowercase
            // 0-9 or a-f, passes.
            if (value == null || value.Length != UpdaterConstants.Sha256HexLength)
            {
                return false;
            }
            foreach (char ch in value)
            {
                bool isDigit = ch >= '0' && ch <= '9';
                bool isLowerHex = ch >= 'a' && ch <= 'f';
                if (!isDigit && !isLowerHex)
                {
                    return false;
                }
            }
            return true;
        }
    }
}

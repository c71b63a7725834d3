/*
 * Re-checks an UpdateAvailable result just before it is shown. The held version and identifiers
 * must be well formed, and the cached check state must still name the same version, sequence and
 * payload hash. The cached signed manifest must verify again at the current clock time and match
 * those values, and the installed package must still be older than the offered version. Any
 * mismatch, load or verification failure, or exception yields a Failed result derived from the
 * original. The method returns null when the package is not installed or is already at or above
 * the offer, and otherwise a new UpdateAvailable result carrying the installed version just read.
 */
using System;

namespace FenneDex.AvatarRecoveryUpdater
{
    /// <summary>
    /// UX確認ダイアログ表示直前に、ディスク上の検証済み状態・署名マニフェストと
    /// 現在の導入バージョンを再照合します。一致しない場合は失敗結果にします。
    /// </summary>
    internal sealed class PendingUpdateResultRevalidator
    {
        private readonly IInstalledPackageVersionSource _installedVersionSource;
        private readonly IUpdateManifestProcessor _manifestProcessor;
        private readonly IUpdateCheckCache _cache;
        private readonly IUpdateClock _clock;

        internal PendingUpdateResultRevalidator(
            IInstalledPackageVersionSource installedVersionSource,
            IUpdateManifestProcessor manifestProcessor,
            IUpdateCheckCache cache,
            IUpdateClock clock)
        {
            _installedVersionSource = installedVersionSource ??
                throw new ArgumentNullException("installedVersionSource");
            _manifestProcessor = manifestProcessor ??
                throw new ArgumentNullException("manifestProcessor");
            _cache = cache ?? throw new ArgumentNullException("cache");
            _clock = clock ?? throw new ArgumentNullException("clock");
        }

        internal UpdateCheckResult Revalidate(UpdateCheckResult result)
        {
            // Only pending update offers are checked; null and every other status pass through
            // unchanged.
            if (result == null || result.Status != UpdateCheckStatus.UpdateAvailable)
            {
                return result;
            }

            SemanticVersion latestVersion;
            // The held version is checked before any disk access, so a prerelease or malformed
            // version fails immediately.
            if (!SemanticVersion.TryParse(result.LatestVersion, out latestVersion) ||
                !latestVersion.IsStable)
            {
                return CreateFailure(result, "保留中の最新バージョンが不正です。");
            }
            ulong verifiedSequence;
            if (!ManifestSequenceUtility.TryParse(
                    result.VerifiedManifestSequence,
                    out verifiedSequence) ||
                !IsLowerHexSha256(result.VerifiedManifestPayloadSha256))
            {
                return CreateFailure(result, "保留中の更新情報の識別情報が不正です。");
            }

            try
            {
                UpdateCheckState state;
                string loadError;
                if (!_cache.TryLoadState(out state, out loadError) || state == null)
                {
                    return CreateFailure(result, "検証済み更新状態を再読込できません。" +
                        FormatOptionalDetail(loadError));
                }
                // Any difference from the cached state means a later check recorded other verified
                // values, so the held offer is stale.
                if (!String.Equals(
                        state.LastVerifiedLatestVersion,
                        result.LatestVersion,
                        StringComparison.Ordinal) ||
                    !String.Equals(
                        state.LastVerifiedManifestSequence,
                        result.VerifiedManifestSequence,
                        StringComparison.Ordinal) ||
                    !String.Equals(
                        state.LastVerifiedManifestPayloadSha256,
                        result.VerifiedManifestPayloadSha256,
                        StringComparison.Ordinal))
                {
                    return CreateFailure(result, "保留後に、より新しい更新情報が確認されています。");
                }

                SignedManifestCache manifestCache;
                string manifestLoadError;
                // Size bounds apply before verification, so an empty or oversized manifest fails
                // without calling the processor.
                if (!_cache.TryLoadManifestCache(out manifestCache, out manifestLoadError) ||
                    manifestCache == null ||
                    manifestCache.ManifestBytes == null ||
                    manifestCache.ManifestBytes.Length == 0 ||
                    manifestCache.ManifestBytes.Length > UpdaterConstants.MaxNotificationManifestBytes)
                {
                    return CreateFailure(result, "署名済み更新情報を再読込できません。" +
                        FormatOptionalDetail(manifestLoadError));
                }

                VerifiedUpdateManifest verifiedManifest;
                string verificationError;
                if (!_manifestProcessor.TryVerify(
                        (byte[])manifestCache.ManifestBytes.Clone(),
                        _clock.UtcNow,
                        out verifiedManifest,
                        out verificationError) ||
                    verifiedManifest == null)
                {
                    return CreateFailure(result, "署名済み更新情報の有効性を再確認できません。" +
                        FormatOptionalDetail(verificationError));
                }
                // Passing verification is not enough: the freshly verified manifest must also
                // agree with the held result on sequence, payload hash and version.
                if (verifiedManifest.Sequence != verifiedSequence ||
                    !String.Equals(
                        verifiedManifest.PayloadSha256,
                        result.VerifiedManifestPayloadSha256,
                        StringComparison.Ordinal) ||
                    !String.Equals(
                        verifiedManifest.LatestStableVersion,
                        result.LatestVersion,
                        StringComparison.Ordinal))
                {
                    return CreateFailure(result, "署名済み更新情報が保留時の内容から変更されています。");
                }

                string installedVersion;
                string installedError;
                InstalledPackageVersionStatus installedStatus =
                    _installedVersionSource.GetInstalledVersion(
                        out installedVersion,
                        out installedError);
                // With nothing installed there is no update to offer, so the result is null rather
                // than a failure.
                if (installedStatus == InstalledPackageVersionStatus.NotInstalled)
                {
                    return null;
                }
                if (installedStatus != InstalledPackageVersionStatus.Installed)
                {
                    return CreateFailure(
                        result,
                        String.IsNullOrWhiteSpace(installedError)
                            ? "AvatarRecoveryの導入状態を取得できません。"
                            : installedError);
                }

                SemanticVersion installed;
                if (!SemanticVersion.TryParse(installedVersion, out installed))
                {
                    return CreateFailure(result, "現在の導入バージョンが不正です。");
                }
                // An installed version equal to or newer than the offer, for example 1.4.0 against
                // an offered 1.3.0, means no update is pending, and null is returned.
                if (installed.CompareTo(latestVersion) >= 0)
                {
                    return null;
                }

                // The result is rebuilt with the installed version read just now; every other
                // value comes from the held result.
                return new UpdateCheckResult(
                    UpdateCheckStatus.UpdateAvailable,
                    result.Trigger,
                    installedVersion,
                    result.LatestVersion,
                    result.CheckedAtUtc,
                    result.UsedCachedManifest,
                    result.Error,
                    result.VerifiedManifestSequence,
                    result.VerifiedManifestPayloadSha256);
            }
            catch (Exception caught)
            {
                // Any exception from the cache, verifier or version source becomes a Failed result
                // that names only the exception type.
                return CreateFailure(
                    result,
                    "署名済み更新情報またはAvatarRecoveryの導入状態を確認できません: " +
                    caught.GetType().Name);
            }
        }

        private static UpdateCheckResult CreateFailure(UpdateCheckResult source, string detail)
        {
            // Failed results have no installed version. They use the seven-argument constructor,
            // which takes no manifest sequence or payload hash. The detail is appended to a fixed
            // message.
            return new UpdateCheckResult(
                UpdateCheckStatus.Failed,
                source.Trigger,
                null,
                source.LatestVersion,
                source.CheckedAtUtc,
                source.UsedCachedManifest,
                "保留中の更新通知を再確認できませんでした。" + detail);
        }

        private static bool IsLowerHexSha256(string value)
        {
            // The length must equal UpdaterConstants.Sha256HexLength and only lowercase 0-9 and
            // a-f are accepted, so uppercase hex fails.
            if (value == null || value.Length != UpdaterConstants.Sha256HexLength)
            {
                return false;
            }
            foreach (char character in value)
            {
                bool isDecimal = character >= '0' && character <= '9';
                bool isLowerHex = character >= 'a' && character <= 'f';
                if (!isDecimal && !isLowerHex)
                {
                    return false;
                }
            }
            return true;
        }

        private static string FormatOptionalDetail(string detail)
        {
            // A non-blank detail gets a leading space so it joins the preceding message; a blank
            // detail adds nothing.
            return String.IsNullOrWhiteSpace(detail) ? String.Empty : " " + detail;
        }
    }
}

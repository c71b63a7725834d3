/*
 * Runs one update check at a time against a single manifest URL and reports each outcome through
 * CheckCompleted. StartCheck checks the Editor state, the installed version and, for automatic
 * checks, the stored throttle window, then sends a conditional GET that the host drives by calling
 * Poll until the request is done. A finished response, or a 304 answered from the cached manifest,
 * is verified, compared with the installed version, saved together with the cache under rules that
 * stop version and sequence from going backwards, and published. The per-check fields are shared
 * by all these steps and cleared by ResetRequestState whenever a check completes or is cancelled;
 * failures push the next automatic check later in the stored state.
 */
using System;
using UnityEngine;

namespace FenneDex.AvatarRecoveryUpdater
{
    internal sealed class UpdateCheckService : IDisposable
    {
        /// <summary>
        /// Passed to the request factory as the redirect limit; wherever redirects lead,
        /// HasExpectedFinalUrl still requires the final address to match the configured URL.
        /// </summary>
        private const int MaximumRedirects = 2;
        /// <summary>
        /// One limit enforced in four places: the download cap given to the factory, the fresh
        /// response body, the cached body on a 304, and the bytes about to be saved.
        /// </summary>
        private const int MaximumManifestBytes = UpdaterConstants.MaxNotificationManifestBytes;

        private readonly IUpdateWebRequestFactory _requestFactory;
        private readonly IUpdateEnvironmentProbe _environmentProbe;
        private readonly IUpdateClock _clock;
        private readonly IInstalledPackageVersionSource _installedVersionSource;
        private readonly IUpdateManifestProcessor _manifestProcessor;
        private readonly IUpdateCheckCache _cache;
        private readonly string _notificationManifestUrl;

        /// <summary>
        /// Null whenever no request is in flight; DisposeActiveRequest is the only place that
        /// clears it.
        /// </summary>
        private IUpdateWebRequest _activeRequest;
        /// <summary>
        /// IsRunning is derived from this field, so BeginManifestRequest sets it and
        /// ResetRequestState clears it.
        /// </summary>
        private RequestStage _requestStage;
        /// <summary>
        /// ResetRequestState does not clear this field; StartCheck overwrites it, and a Manual call
        /// during a running check upgrades it.
        /// </summary>
        private UpdateCheckTrigger _activeTrigger;
        /// <summary>
        /// Set from the version source at start and read again after the download, so results
        /// report the version that was actually compared.
        /// </summary>
        private string _installedVersion;
        /// <summary>
        /// ETag to store with the manifest on a successful save; null means the saved cache carries
        /// no ETag.
        /// </summary>
        private string _pendingManifestEtag;
        /// <summary>
        /// Limits a check to one full refetch after the cached manifest turns out to be unusable.
        /// </summary>
        private bool _retriedWithoutCache;
        private bool _disposed;

        /// <summary>
        /// Raised through PublishResult only; Dispose sets it to null, so later results reach no
        /// listener.
        /// </summary>
        internal event Action<UpdateCheckResult> CheckCompleted;

        internal UpdateCheckService(
            IUpdateWebRequestFactory requestFactory,
            IUpdateEnvironmentProbe environmentProbe,
            IUpdateClock clock,
            IInstalledPackageVersionSource installedVersionSource,
            IUpdateManifestProcessor manifestProcessor,
            IUpdateCheckCache cache,
            string notificationManifestUrl = null)
        {
            _requestFactory = requestFactory ?? throw new ArgumentNullException(nameof(requestFactory));
            _environmentProbe = environmentProbe ?? throw new ArgumentNullException(nameof(environmentProbe));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _installedVersionSource = installedVersionSource ?? throw new ArgumentNullException(nameof(installedVersionSource));
            _manifestProcessor = manifestProcessor ?? throw new ArgumentNullException(nameof(manifestProcessor));
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            // Validation runs once here and throws ArgumentException for a bad URL; a null
            // argument falls back to the default constant, and the normalized AbsoluteUri is
            // stored.
            _notificationManifestUrl = ValidateNotificationManifestUrl(
                notificationManifestUrl ?? UpdaterConstants.NotificationManifestUrl);
        }

        internal bool IsRunning => _requestStage != RequestStage.Idle;

        /// <summary>
        /// Returns true only when a request was actually sent. Every false return except the
        /// already-running case calls PublishResult before returning, so callers get a synchronous
        /// result for those cases and an event later for a started check.
        /// </summary>
        internal bool StartCheck(UpdateCheckTrigger trigger)
        {
            if (_disposed)
            {
                PublishResult(CreateFailedResult(trigger, null, "更新確認サービスは終了済みです。"));
                return false;
            }
            if (IsRunning)
            {
                // A manual request during a running check starts nothing but marks the running
                // check as Manual, so its final result is reported as Manual and a later play-mode
                // or Editor-transition cancel publishes a Skipped result instead of staying
                // silent.
                if (trigger == UpdateCheckTrigger.Manual)
                    _activeTrigger = UpdateCheckTrigger.Manual;
                return false;
            }

            // These fields are reset before any early return below, so a failed start never
            // reports an ETag, version or retry flag left over from an earlier check.
            _activeTrigger = trigger;
            _installedVersion = null;
            _pendingManifestEtag = null;
            _retriedWithoutCache = false;

            try
            {
                if (!_environmentProbe.CanStartCheck)
                {
                    PublishResult(new UpdateCheckResult(
                        UpdateCheckStatus.Skipped,
                        trigger,
                        null,
                        null,
                        _clock.UtcNow,
                        false,
                        "Unity Editorの現在状態では更新確認を開始できません。"));
                    return false;
                }

                // The out parameter writes straight into the field, so failure results below can
                // already carry whatever version text was read.
                var installedStatus = _installedVersionSource.GetInstalledVersion(
                    out _installedVersion,
                    out var installedError);
                if (installedStatus == InstalledPackageVersionStatus.NotInstalled)
                {
                    PublishResult(new UpdateCheckResult(
                        UpdateCheckStatus.NotInstalled,
                        trigger,
                        null,
                        null,
                        _clock.UtcNow,
                        false,
                        string.Empty));
                    return false;
                }
                if (installedStatus != InstalledPackageVersionStatus.Installed
                    || string.IsNullOrWhiteSpace(_installedVersion))
                {
                    PublishResult(CreateFailedResult(
                        trigger,
                        null,
                        "導入済みAvatarRecoveryの状態を確認できませんでした。"
                        + FormatOptionalDetail(installedError)));
                    return false;
                }
                // The parse only proves the text is valid here and its value is discarded;
                // ProcessVerifiedPayload reads and parses the version again after the download.
                if (!SemanticVersion.TryParse(_installedVersion, out _))
                {
                    PublishResult(CreateFailedResult(
                        trigger,
                        _installedVersion,
                        "導入済みのAvatarRecoveryバージョンを解釈できません。"));
                    return false;
                }

                // Only automatic checks honour the stored window; a manual check skips both this
                // test and the reservation below.
                if (trigger == UpdateCheckTrigger.Automatic && WasCheckedRecently())
                {
                    PublishResult(new UpdateCheckResult(
                        UpdateCheckStatus.Skipped,
                        trigger,
                        _installedVersion,
                        null,
                        _clock.UtcNow,
                        false,
                        string.Empty));
                    return false;
                }
                // The reservation stores a next-check time of at least now plus the failed-check
                // retry interval before any request exists; a successful save later replaces it
                // with the full automatic interval.
                if (trigger == UpdateCheckTrigger.Automatic
                    && !TryReserveFailedCheckWindow(out var reservationError))
                {
                    // Do not make network contact without a durable retry window; this prevents
                    // repeated Unity startups from causing offline or cache-write retry storms.
                    PublishResult(CreateFailedResult(
                        trigger,
                        _installedVersion,
                        "自動確認の次回実行時刻を保存できないため、通信を開始しませんでした。"
                        + FormatOptionalDetail(reservationError)));
                    return false;
                }

                // If creating or sending the request throws, the catch below handles it; the stage
                // is already DownloadingManifest, so the failure path still resets the stage to
                // Idle.
                BeginManifestRequest();
                return true;
            }
            catch (Exception exception)
            {
                // FailSafely aborts any request created before the exception and completes with a
                // Failed result, which also schedules the failure retry.
                FailSafely("更新確認の開始中にエラーが発生しました。", exception);
                return false;
            }
        }

        /// <summary>
        /// Finished requests are processed only here, so the host must keep calling Poll while
        /// IsRunning is true; each call either returns early, cancels, or handles one completed
        /// response.
        /// </summary>
        internal void Poll()
        {
            if (_disposed || !IsRunning || _activeRequest == null)
                return;

            try
            {
                // Terminal Editor processes supersede the Updater's modal. Abort instead of
                // waiting for package, build, or quit tasks to finish.
                if (_environmentProbe.IsBatchMode || _environmentProbe.IsQuitting)
                {
                    // Cancel publishes nothing, so in batch mode or while quitting even a manual
                    // check ends without a result, unlike the play-mode path below.
                    Cancel();
                    return;
                }

                if (_environmentProbe.IsPlayingOrWillChangePlaymode)
                {
                    // Automatic checks end silently here, while manual ones receive a Skipped
                    // result.
                    CancelForPlayModeTransition();
                    return;
                }

                // Compilation or asset updating only postpones processing; the request stays alive
                // and is handled on a later Poll once these flags clear.
                if (_environmentProbe.IsCompiling || _environmentProbe.IsUpdating)
                    return;

                if (!_environmentProbe.CanStartCheck || !_activeRequest.IsDone)
                    return;

                // The Editor gate remains authoritative because import or build can start
                // while the background request is still downloading.
                if (_requestStage == RequestStage.DownloadingManifest)
                    ProcessManifestResponse();
                else
                    FailSafely("更新確認の内部状態が不正です。", null);
            }
            catch (Exception exception)
            {
                FailSafely("更新情報の処理中にエラーが発生しました。", exception);
            }
        }

        /// <summary>
        /// A silent stop: no result is published and no failure retry is scheduled, so the stored
        /// automatic-check time stays as it was.
        /// </summary>
        internal void Cancel()
        {
            if (!IsRunning)
                return;

            DisposeActiveRequest(abort: true);
            ResetRequestState();
        }

        /// <summary>
        /// Does not raise CheckCompleted; for a Manual check the caller receives the Skipped result
        /// through the out parameter and returns true. Trigger and version are copied first because
        /// ResetRequestState clears the version.
        /// </summary>
        internal bool TryCancelForEditorTransition(out UpdateCheckResult result)
        {
            result = null;
            if (!IsRunning)
                return false;

            var trigger = _activeTrigger;
            var installedVersion = _installedVersion;
            DisposeActiveRequest(abort: true);
            ResetRequestState();
            if (trigger != UpdateCheckTrigger.Manual)
                return false;

            result = new UpdateCheckResult(
                UpdateCheckStatus.Skipped,
                trigger,
                installedVersion,
                null,
                _clock.UtcNow,
                false,
                "コンパイルまたはDomain Reloadの開始により、手動更新確認を安全に中止しました。");
            return true;
        }

        /// <summary>
        /// Calling Dispose again does nothing. The flag is set before Cancel so that a later
        /// StartCheck sees it at once, and the event is cleared last.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            // After Dispose, no registered callback is triggered again and no new download is started.
            _disposed = true;
            Cancel();
            CheckCompleted = null;
        }

        /// <summary>
        /// The cached ETag is sent only when the manifest cache loads and its ETag passes
        /// IsValidEtag; in every other case, and on a retry after a bad cache, an empty string is
        /// passed.
        /// </summary>
        private void BeginManifestRequest(bool allowCachedEtag = true)
        {
            var manifestEtag = string.Empty;
            if (allowCachedEtag
                && _cache.TryLoadManifestCache(out var manifestCache, out _)
                && manifestCache != null
                && UpdateCacheStore.IsValidEtag(manifestCache.ManifestEtag))
            {
                manifestEtag = manifestCache.ManifestEtag;
            }

            // The stage is set before the request is created so that IsRunning is already true if
            // CreateGet or Send throws, which lets the failure path go through Complete and reset
            // it.
            _requestStage = RequestStage.DownloadingManifest;
            _activeRequest = _requestFactory.CreateGet(
                _notificationManifestUrl,
                UpdaterConstants.RequestTimeoutSeconds,
                MaximumRedirects,
                MaximumManifestBytes,
                manifestEtag);
            _activeRequest.Send();
        }

        /// <summary>
        /// Order matters: the final URL is checked before the status code, so neither a 304 nor a
        /// body is used when the request ended somewhere else; then a 304 takes the cache path, a
        /// non-2xx response fails, and the body size is checked.
        /// </summary>
        private void ProcessManifestResponse()
        {
            if (!HasExpectedFinalUrl(_activeRequest, _notificationManifestUrl))
            {
                DisposeActiveRequest(abort: false);
                CompleteFailed("更新情報の最終到達先が許可されたURLと一致しません。");
                return;
            }

            // On 304 the request is released first, because the cached manifest, not the response,
            // supplies the bytes.
            if (_activeRequest.ResponseCode == 304)
            {
                DisposeActiveRequest(abort: false);
                ProcessNotModifiedResponse();
                return;
            }

            if (!IsSuccessfulResponse(_activeRequest))
            {
                // The error text is built before disposal because it reads the code and error from
                // the request.
                var error = FormatRequestError("更新情報", _activeRequest);
                DisposeActiveRequest(abort: false);
                CompleteFailed(error);
                return;
            }

            var manifestBytes = _activeRequest.ResponseBytes;
            // A zero-length body fails just like an oversized one, because HasValidBodySize
            // requires at least one byte.
            if (!HasValidBodySize(manifestBytes, MaximumManifestBytes))
            {
                DisposeActiveRequest(abort: false);
                CompleteFailed("更新情報の応答サイズが許容範囲外です。");
                return;
            }

            // Process an immutable copy after the request is released to avoid backend-buffer lifetime issues.
            var safeManifestBytes = (byte[])manifestBytes.Clone();
            // The ETag must be read before DisposeActiveRequest releases the request; an ETag that
            // fails IsValidEtag is dropped, so the saved cache will have none.
            var responseEtag = _activeRequest.ResponseEtag;
            _pendingManifestEtag = UpdateCacheStore.IsValidEtag(responseEtag) ? responseEtag : null;
            DisposeActiveRequest(abort: false);
            ProcessVerifiedPayload(safeManifestBytes, usedCachedManifest: false);
        }

        /// <summary>
        /// A 304 is only usable when the cache still holds a body of valid size; otherwise one full
        /// refetch is tried. The cached ETag becomes the pending one, so a successful save keeps it
        /// for the next conditional request.
        /// </summary>
        private void ProcessNotModifiedResponse()
        {
            if (!_cache.TryLoadManifestCache(out var manifestCache, out var loadError)
                || manifestCache == null
                || !HasValidBodySize(
                    manifestCache.ManifestBytes,
                    MaximumManifestBytes))
            {
                RetryWithoutCachedManifest(
                    "サーバーは未変更を返しましたが、再検証できる保存済み情報がありません。"
                    + FormatOptionalDetail(loadError));
                return;
            }

            _pendingManifestEtag = manifestCache.ManifestEtag;
            ProcessVerifiedPayload(
                (byte[])manifestCache.ManifestBytes.Clone(),
                usedCachedManifest: true);
        }

        /// <summary>
        /// Bytes from the network and from the cache go through the same steps in this order:
        /// signature verification at checkedAtUtc, a stable latest version, a fresh reading of the
        /// installed version, then a durable save. Any failure ends the check before a result is
        /// published.
        /// </summary>
        private void ProcessVerifiedPayload(byte[] manifestBytes, bool usedCachedManifest)
        {
            var checkedAtUtc = _clock.UtcNow;
            if (!_manifestProcessor.TryVerify(
                    manifestBytes,
                    checkedAtUtc,
                    out var manifest,
                    out var verificationError)
                || manifest == null)
            {
                // A cached manifest that fails verification earns one refetch; a freshly
                // downloaded one that fails ends the check at once.
                if (usedCachedManifest)
                {
                    RetryWithoutCachedManifest(
                        "保存済み更新情報を再検証できませんでした。"
                        + FormatOptionalDetail(verificationError));
                }
                else
                {
                    CompleteFailed(
                        "署名済み更新情報を検証できませんでした。"
                        + FormatOptionalDetail(verificationError));
                }
                return;
            }

            var latestVersionText = manifest.LatestStableVersion;
            if (!SemanticVersion.TryParse(latestVersionText, out var latestVersion)
                || !latestVersion.IsStable)
            {
                CompleteFailed("最新安定版のバージョンを解釈できませんでした。");
                return;
            }

            // The installed version is read again because the package can be removed or changed
            // while the request is downloading.
            var installedStatus = _installedVersionSource.GetInstalledVersion(
                out var installedVersionText,
                out var installedError);
            if (installedStatus == InstalledPackageVersionStatus.NotInstalled)
            {
                CompleteFailed("更新確認の通信中にAvatarRecoveryがプロジェクトから削除されました。");
                return;
            }
            if (installedStatus != InstalledPackageVersionStatus.Installed
                || string.IsNullOrWhiteSpace(installedVersionText))
            {
                CompleteFailed(
                    "通信中に導入済みAvatarRecoveryの状態を確認できなくなりました。"
                    + FormatOptionalDetail(installedError));
                return;
            }

            // The field takes the fresh text so the published result and any failure message show
            // the version that was actually compared.
            _installedVersion = installedVersionText;
            if (!SemanticVersion.TryParse(_installedVersion, out var installedVersion))
            {
                CompleteFailed("導入済みのAvatarRecoveryバージョンを解釈できませんでした。");
                return;
            }

            // Saving comes before publishing, so an UpdateAvailable or UpToDate result is only
            // reported after the state and cache that back it were written.
            if (!TrySaveSuccessfulCheckState(manifest, manifestBytes, checkedAtUtc, out var saveError))
            {
                CompleteFailed(
                    "検証済み最新版の状態と再検証キャッシュを安全に保存できませんでした。"
                    + FormatOptionalDetail(saveError));
                return;
            }

            // Only a strictly newer latest version counts as an update; for example latest 1.2.0
            // against installed 1.1.9 gives UpdateAvailable, while 1.2.0 against 1.2.0 gives
            // UpToDate.
            var status = latestVersion.CompareTo(installedVersion) > 0
                ? UpdateCheckStatus.UpdateAvailable
                : UpdateCheckStatus.UpToDate;
            // The sequence text and payload hash carried here are what
            // UpdateNotificationSessionGuard later compares with the stored state before it shows
            // a notification.
            Complete(new UpdateCheckResult(
                status,
                _activeTrigger,
                _installedVersion,
                latestVersionText,
                checkedAtUtc,
                usedCachedManifest,
                string.Empty,
                ManifestSequenceUtility.ToText(manifest.Sequence),
                manifest.PayloadSha256));
        }

        /// <summary>
        /// The first call clears the pending ETag, tries to delete the cache and sends a request
        /// without an ETag; a second call in the same check turns the original error into a Failed
        /// result.
        /// </summary>
        private void RetryWithoutCachedManifest(string originalError)
        {
            // A rejected ETag cannot make an unverified response valid. Retry once as a full
            // request, ignoring hints from the invalid cache, and then fail closed.
            if (_retriedWithoutCache)
            {
                CompleteFailed(originalError);
                return;
            }

            _retriedWithoutCache = true;
            _pendingManifestEtag = null;
            // A failed delete is only logged, because the retry ignores the cached ETag anyway.
            if (!_cache.TryDeleteManifestCache(out var deleteError) && !string.IsNullOrEmpty(deleteError))
                Debug.LogWarning($"[AvatarRecovery Updater] 無効な更新情報キャッシュを削除できませんでした: {deleteError}");

            try
            {
                BeginManifestRequest(allowCachedEtag: false);
            }
            catch (Exception exception)
            {
                // BeginManifestRequest has already set the stage, so CompleteFailed resets it
                // through Complete.
                CompleteFailed(originalError + " キャッシュを使わない再取得にも失敗しました。", exception);
            }
        }

        /// <summary>
        /// True means the automatic check should be skipped because the stored next time is still
        /// ahead. A missing state or time, or a time at or before now, lets the check run.
        /// </summary>
        private bool WasCheckedRecently()
        {
            if (!_cache.TryLoadState(out var state, out _)
                || state?.NextAutomaticCheckUtc == null)
            {
                return false;
            }

            var now = _clock.UtcNow;
            if (state.NextAutomaticCheckUtc.Value <= now)
                return false;

            // Clamp clock skew so a suspiciously future value cannot suppress checks forever.
            var maximumNext = now + UpdaterConstants.AutomaticCheckInterval;
            // For example, a stored time three intervals ahead is pulled back to now plus one
            // interval. The save is best effort and its outcome is ignored, and this check is
            // still skipped.
            if (state.NextAutomaticCheckUtc.Value > maximumNext)
            {
                state.NextAutomaticCheckUtc = maximumNext;
                _cache.TrySaveState(state, out _);
            }
            return true;
        }

        /// <summary>
        /// Fails when the state cannot be loaded or saved; the load or save error is passed out and
        /// may be null. Far-future times are dropped before the retry time is applied, so a bad
        /// value cannot hold off the reservation.
        /// </summary>
        private bool TryReserveFailedCheckWindow(out string error)
        {
            if (!_cache.TryLoadState(out var state, out error) || state == null)
                return false;

            var now = _clock.UtcNow;
            var maximumNext = now + UpdaterConstants.AutomaticCheckInterval;
            // UTC times earlier than the current system time are valid. Only times later than a
            // correctly bounded window are clock-skew data that must be clamped.
            if (state.NextAutomaticCheckUtc != null && state.NextAutomaticCheckUtc.Value > maximumNext)
                state.NextAutomaticCheckUtc = null;
            // Sets the next check to the later of the existing time and now plus the retry
            // interval.
            PreserveLaterAutomaticCheck(state, now + UpdaterConstants.FailedCheckRetryInterval);
            return _cache.TrySaveState(state, out error);
        }

        /// <summary>
        /// Guards against rollback: the new latest version must not be lower than the last verified
        /// one, and the sequence must not decrease. An equal sequence must repeat the same payload
        /// hash and version text exactly, so the same sequence number can never carry different
        /// content.
        /// </summary>
        private bool TrySaveSuccessfulCheckState(
            VerifiedUpdateManifest manifest,
            byte[] manifestBytes,
            DateTime checkedAtUtc,
            out string error)
        {
            error = null;
            // Keep the cache under 1 MiB per-key storage limits. Oversized data never resets
            // the 24-hour window, then fails closed.
            if (!HasValidBodySize(manifestBytes, MaximumManifestBytes))
            {
                error = "再検証用の通知マニフェスト本文が不正です。";
                return false;
            }

            // A null state without an error text still gets a fixed message, so the caller never
            // reports an empty reason.
            if (!_cache.TryLoadState(out var currentState, out error) || currentState == null)
            {
                error = string.IsNullOrWhiteSpace(error)
                    ? "保存済み状態を読み込めません。"
                    : error;
                return false;
            }

            var latestVersionText = manifest.LatestStableVersion;
            if (!SemanticVersion.TryParse(latestVersionText, out var latestVersion)
                || !latestVersion.IsStable)
            {
                error = "検証済み最新版が安定版SemVer 2.0ではありません。";
                return false;
            }
            if (!IsLowerHexSha256(manifest.PayloadSha256))
            {
                error = "検証済み通知内容のSHA-256値が不正です。";
                return false;
            }

            SemanticVersion previousVersion = null;
            if (!string.IsNullOrEmpty(currentState.LastVerifiedLatestVersion))
            {
                if (!SemanticVersion.TryParse(
                        currentState.LastVerifiedLatestVersion,
                        out previousVersion)
                    || !previousVersion.IsStable)
                {
                    error = "保存済みの検証済み最新版を解釈できません。";
                    return false;
                }
                // For example, previous 1.4.0 and new 1.3.9 is rejected, while an equal version
                // passes on to the sequence checks.
                if (latestVersion.CompareTo(previousVersion) < 0)
                {
                    error = "公開済み最新版が前回検証値より古いため、更新情報を採用しませんでした。";
                    return false;
                }
            }

            if (!string.IsNullOrEmpty(currentState.LastVerifiedManifestSequence))
            {
                if (!ManifestSequenceUtility.TryParse(
                        currentState.LastVerifiedManifestSequence,
                        out var previousSequence))
                {
                    error = "保存済み更新情報のsequenceを解釈できません。";
                    return false;
                }
                // For example, stored sequence 7 with hash H: a new sequence 6 fails here, a new 7
                // with a hash other than H fails below, and 8 passes even if the version text is
                // unchanged.
                if (manifest.Sequence < previousSequence)
                {
                    error = "更新情報のsequenceが前回検証値より古いため、採用しませんでした。";
                    return false;
                }
                if (manifest.Sequence == previousSequence
                    && !string.Equals(
                        manifest.PayloadSha256,
                        currentState.LastVerifiedManifestPayloadSha256,
                        StringComparison.Ordinal))
                {
                    error = "同じsequenceの更新情報が前回検証した通知内容と一致しません。";
                    return false;
                }
                if (manifest.Sequence == previousSequence
                    && !string.Equals(
                        latestVersionText,
                        currentState.LastVerifiedLatestVersion,
                        StringComparison.Ordinal))
                {
                    error = "同じsequenceの更新情報が前回検証値と一致しません。";
                    return false;
                }
            }

            // Writing these fields replaces any failure-retry reservation with checkedAtUtc plus
            // the full automatic interval.
            currentState.LastSuccessfulCheckUtc = checkedAtUtc;
            currentState.NextAutomaticCheckUtc =
                checkedAtUtc + UpdaterConstants.AutomaticCheckInterval;
            currentState.LastVerifiedLatestVersion = latestVersionText;
            currentState.LastVerifiedManifestSequence =
                ManifestSequenceUtility.ToText(manifest.Sequence);
            currentState.LastVerifiedManifestPayloadSha256 = manifest.PayloadSha256;

            // The cache gets its own copy of the bytes and the pending ETag, which may be null,
            // and is written with the state in a single TrySaveVerifiedCheck call.
            var cache = new SignedManifestCache
            {
                ManifestBytes = (byte[])manifestBytes.Clone(),
                ManifestEtag = _pendingManifestEtag,
                VerifiedAtUtc = checkedAtUtc
            };
            if (!_cache.TrySaveVerifiedCheck(currentState, cache, out error))
                return false;

            // The cache API is process-local, so detect and fail closed if another Editor won the race.
            var expectedSequenceText = ManifestSequenceUtility.ToText(manifest.Sequence);
            // currentState is compared again with the values written just above; if any of the
            // three fields differs after the save, the check fails instead of reporting data that
            // the state does not hold.
            if (!string.Equals(
                    currentState.LastVerifiedLatestVersion,
                    latestVersionText,
                    StringComparison.Ordinal)
                || !string.Equals(
                    currentState.LastVerifiedManifestSequence,
                    expectedSequenceText,
                    StringComparison.Ordinal)
                || !string.Equals(
                    currentState.LastVerifiedManifestPayloadSha256,
                    manifest.PayloadSha256,
                    StringComparison.Ordinal))
            {
                error = "別のUnity Editorがより新しい更新情報を先に保存したため、今回取得した更新情報は採用しませんでした。";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Used for both triggers, so a failed manual check also pushes the next automatic check to
        /// at least the retry time. Only the exception's type name is added to the message, not its
        /// text.
        /// </summary>
        private void CompleteFailed(string message, Exception exception = null)
        {
            TryScheduleFailureRetry();
            var detail = exception == null ? message : $"{message} {exception.GetType().Name}";
            Complete(CreateFailedResult(_activeTrigger, _installedVersion, detail));
        }

        /// <summary>
        /// Best effort: every error is logged and none is thrown, so the Failed result is still
        /// published when saving the retry time fails.
        /// </summary>
        private void TryScheduleFailureRetry()
        {
            try
            {
                if (!_cache.TryLoadState(out var state, out _) || state == null)
                    return;

                PreserveLaterAutomaticCheck(state, _clock.UtcNow + UpdaterConstants.FailedCheckRetryInterval);
                if (!_cache.TrySaveState(state, out var error) && !string.IsNullOrWhiteSpace(error))
                    Debug.LogWarning($"[AvatarRecovery Updater] 失敗後の再確認時刻を保存できませんでした: {error}");
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        /// <summary>
        /// Like TryCancelForEditorTransition, except that it logs and publishes the Skipped result
        /// itself, and only for a Manual trigger.
        /// </summary>
        private void CancelForPlayModeTransition()
        {
            var trigger = _activeTrigger;
            var installedVersion = _installedVersion;
            DisposeActiveRequest(abort: true);
            ResetRequestState();
            if (trigger != UpdateCheckTrigger.Manual)
                return;

            Debug.LogWarning(
                "[AvatarRecovery Updater] Play Modeへの移行により、手動更新確認を安全に中止しました。");
            PublishResult(new UpdateCheckResult(
                UpdateCheckStatus.Skipped,
                trigger,
                installedVersion,
                null,
                _clock.UtcNow,
                false,
                "Play Modeへの移行により、手動更新確認を安全に中止しました。"));
        }

        /// <summary>
        /// Abort happens before completion so a request still in flight is stopped rather than just
        /// released.
        /// </summary>
        private void FailSafely(string message, Exception exception)
        {
            DisposeActiveRequest(abort: true);
            CompleteFailed(message, exception);
        }

        /// <summary>
        /// Failed results never carry a latest version and never mark a cached manifest, and they
        /// are stamped with the current clock time.
        /// </summary>
        private UpdateCheckResult CreateFailedResult(
            UpdateCheckTrigger trigger,
            string installedVersion,
            string error)
        {
            return new UpdateCheckResult(
                UpdateCheckStatus.Failed,
                trigger,
                installedVersion,
                null,
                _clock.UtcNow,
                false,
                error);
        }

        /// <summary>
        /// The service is Idle before handlers run, so a handler that calls StartCheck starts a new
        /// check instead of being treated as a running one.
        /// </summary>
        private void Complete(UpdateCheckResult result)
        {
            DisposeActiveRequest(abort: false);
            ResetRequestState();
            PublishResult(result);
        }

        /// <summary>
        /// Reading the event into a local once means a handler that unsubscribes during the call
        /// does not affect this invocation.
        /// </summary>
        private void PublishResult(UpdateCheckResult result)
        {
            var handlers = CheckCompleted;
            if (handlers == null)
                return;

            // Completion is a one-shot event. A consumer exception is following the notification
            // safety policy and must not prevent the service from returning to Idle.
            try
            {
                handlers(result);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        /// <summary>
        /// The field is cleared before Abort and Dispose, so a throwing call cannot leave a stale
        /// request behind; each call is wrapped on its own, so a failing Abort still lets Dispose
        /// run.
        /// </summary>
        private void DisposeActiveRequest(bool abort)
        {
            var request = _activeRequest;
            _activeRequest = null;
            if (request == null)
                return;

            if (abort)
            {
                try { request.Abort(); }
                catch (Exception exception) { Debug.LogException(exception); }
            }
            try { request.Dispose(); }
            catch (Exception exception) { Debug.LogException(exception); }
        }

        /// <summary>
        /// Clears every per-check field except the trigger, which StartCheck overwrites.
        /// </summary>
        private void ResetRequestState()
        {
            _requestStage = RequestStage.Idle;
            _installedVersion = null;
            _pendingManifestEtag = null;
            _retriedWithoutCache = false;
        }

        /// <summary>
        /// Needs both the transport success flag and a 2xx code; a 304 never reaches this test.
        /// </summary>
        private static bool IsSuccessfulResponse(IUpdateWebRequest request)
        {
            return request.Succeeded
                && request.ResponseCode >= 200
                && request.ResponseCode <= 299;
        }

        /// <summary>
        /// The final address must match the expected one in scheme, host, port and exact-case path,
        /// and neither address may have a query or fragment. The expected URL must be HTTPS, or
        /// HTTP on a loopback host; for example, a redirect to the same path with ?x=1 added is
        /// rejected.
        /// </summary>
        private static bool HasExpectedFinalUrl(IUpdateWebRequest request, string expectedUrl)
        {
            if (request == null
                || !Uri.TryCreate(request.FinalUrl, UriKind.Absolute, out var finalUri)
                || !Uri.TryCreate(expectedUrl, UriKind.Absolute, out var expectedUri))
            {
                return false;
            }

            var usesExpectedScheme = string.Equals(
                    expectedUri.Scheme,
                    Uri.UriSchemeHttps,
                    StringComparison.OrdinalIgnoreCase)
                || (expectedUri.IsLoopback
                    && string.Equals(
                        expectedUri.Scheme,
                        Uri.UriSchemeHttp,
                        StringComparison.OrdinalIgnoreCase));

            return usesExpectedScheme
                && string.Equals(finalUri.Scheme, expectedUri.Scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(finalUri.Host, expectedUri.Host, StringComparison.OrdinalIgnoreCase)
                && finalUri.Port == expectedUri.Port
                && string.Equals(finalUri.AbsolutePath, expectedUri.AbsolutePath, StringComparison.Ordinal)
                && string.IsNullOrEmpty(finalUri.Query)
                && string.IsNullOrEmpty(finalUri.Fragment)
                && string.IsNullOrEmpty(expectedUri.Query)
                && string.IsNullOrEmpty(expectedUri.Fragment);
        }

        private static string ValidateNotificationManifestUrl(string value)
        {
            // The default constant is accepted only by exact ordinal match; any other value must
            // be absolute loopback HTTP with no user info, query or fragment.
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
                || (!string.Equals(
                        value,
                        UpdaterConstants.NotificationManifestUrl,
                        StringComparison.Ordinal)
                    && (!uri.IsLoopback
                        || !string.Equals(
                            uri.Scheme,
                            Uri.UriSchemeHttp,
                            StringComparison.OrdinalIgnoreCase)
                        || !string.IsNullOrEmpty(uri.UserInfo)
                        || !string.IsNullOrEmpty(uri.Query)
                        || !string.IsNullOrEmpty(uri.Fragment))))
            {
                throw new ArgumentException(
                    "通知マニフェストURLは固定HTTPS URLまたは隔離テスト用loopback URLである必要があります。",
                    nameof(value));
            }
            return uri.AbsoluteUri;
        }

        /// <summary>
        /// Null, empty and over-limit arrays are all rejected; for example, with a limit of 4
        /// bytes, lengths 1 to 4 pass.
        /// </summary>
        private static bool HasValidBodySize(byte[] bytes, int maximumBytes)
        {
            return bytes != null && bytes.Length > 0 && bytes.Length <= maximumBytes;
        }

        /// <summary>
        /// Only ever moves the time later: a stored time of now+20h stays put against a retry at
        /// now+1h, while a missing or earlier time becomes the retry time.
        /// </summary>
        private static void PreserveLaterAutomaticCheck(UpdateCheckState state, DateTime retryAtUtc)
        {
            if (state.NextAutomaticCheckUtc == null
                || state.NextAutomaticCheckUtc.Value < retryAtUtc)
            {
                state.NextAutomaticCheckUtc = retryAtUtc;
            }
        }

        /// <summary>
        /// Accepts exactly Sha256HexLength characters of lowercase hex; any uppercase letter such
        /// as 'A' fails.
        /// </summary>
        private static bool IsLowerHexSha256(string value)
        {
            if (value == null || value.Length != UpdaterConstants.Sha256HexLength)
                return false;
            foreach (var character in value)
            {
                if ((character < '0' || character > '9')
                    && (character < 'a' || character > 'f'))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The HTTP code is added only when it is positive, followed by the request's error text
        /// when there is any.
        /// </summary>
        private static string FormatRequestError(string responseName, IUpdateWebRequest request)
        {
            var code = request.ResponseCode > 0
                ? $" HTTP {request.ResponseCode}."
                : string.Empty;
            return $"{responseName}の取得に失敗しました。{code}{FormatOptionalDetail(request.Error)}";
        }

        /// <summary>
        /// Adds a leading space so details can be appended straight after a full sentence.
        /// </summary>
        private static string FormatOptionalDetail(string detail)
        {
            return string.IsNullOrWhiteSpace(detail) ? string.Empty : " " + detail;
        }

        /// <summary>
        /// Poll treats any stage other than DownloadingManifest as an invalid state and fails the
        /// check.
        /// </summary>
        private enum RequestStage
        {
            Idle,
            DownloadingManifest
        }
    }
}

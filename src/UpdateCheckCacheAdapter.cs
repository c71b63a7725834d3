/*
 * Exposes an UpdateCacheStore to the update check through IUpdateCheckCache. Each load, save and
 * delete of the check state and the signed manifest cache goes to one store instance created with
 * the adapter. Success flags, out values and error text pass through unchanged.
 */
namespace FenneDex.AvatarRecoveryUpdater
{
    /// <summary>
    /// <see cref="UpdateCacheStore"/> をチェック実行層の依存へ束ねる実装。
    /// </summary>
    internal sealed class UpdateCheckCacheAdapter : IUpdateCheckCache
    {
        private readonly UpdateCacheStore _store = new();

        /// <inheritdoc/>
        public bool TryLoadState(out UpdateCheckState state, out string error)
        {
            return _store.TryLoadState(out state, out error);
        }

        /// <inheritdoc/>
        public bool TrySaveState(UpdateCheckState state, out string error)
        {
            return _store.TrySaveState(state, out error);
        }

        /// <inheritdoc/>
        public bool TrySaveVerifiedCheck(UpdateCheckState state, SignedManifestCache cache, out string error)
        {
            // State and manifest cache are saved in one store call instead of two separate saves;
            // how the writes are ordered or combined is left to the store.
            return _store.TrySaveVerifiedCheck(state, cache, out error);
        }

        /// <inheritdoc/>
        public bool TryLoadManifestCache(out SignedManifestCache cache, out string error)
        {
            return _store.TryLoadManifestCache(out cache, out error);
        }

        /// <inheritdoc/>
        public bool TrySaveManifestCache(SignedManifestCache cache, out string error)
        {
            return _store.TrySaveManifestCache(cache, out error);
        }

        /// <inheritdoc/>
        public bool TryDeleteManifestCache(out string error)
        {
            return _store.TryDeleteManifestCache(out error);
        }
    }
}

/*
 * Forwards the installed-version lookup unchanged to an InstalledPackageVersionProvider so the
 * update check can use it through IInstalledPackageVersionSource.
 */
namespace FenneDex.AvatarRecoveryUpdater
{
    /// <summary>
    /// <see cref="InstalledPackageVersionProvider"/> の結果を更新チェックへ渡す実装。
    /// </summary>
    internal sealed class InstalledPackageVersionSource : IInstalledPackageVersionSource
    {
        private readonly InstalledPackageVersionProvider _provider = new();

        /// <summary>
        /// 取得日を使わず、導入済みパッケージの現状だけを確認する。
        /// </summary>
        public InstalledPackageVersionStatus GetInstalledVersion(out string version, out string error)
        {
            // Status, version and error all come straight from the provider.
            return _provider.GetInstalledVersion(out version, out error);
        }
    }
}

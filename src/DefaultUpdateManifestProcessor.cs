/*
 * Verifies a signed update manifest against a trusted certificate bundled inside this package.
 * TryVerify first obtains the certificate bytes, loading them from disk on first use, then hands
 * the manifest bytes, certificate and current UTC time to NotificationManifestVerifier. The
 * certificate is looked up under the package's resolved path, or under the project's Packages
 * folder when that is unknown. It must lie inside that root, exist and fit the size cap. A failed
 * load is reported as the verification error.
 */
using System;
using System.IO;
using UnityEditor.PackageManager;

namespace FenneDex.AvatarRecoveryUpdater
{
    /// <summary>
    /// 同梱の信頼済み証明書を使って署名済み manifest を検証する実装。
    /// </summary>
    internal sealed class DefaultUpdateManifestProcessor : IUpdateManifestProcessor
    {
        private const string CertificateRelativePath = "Editor/Resources/AvatarRecoveryReleaseSigning.cer";

        private readonly NotificationManifestVerifier _manifestVerifier = new();
        /// <summary>
        /// Holds the certificate after a successful load; while it is null, each verification tries
        /// the load again.
        /// </summary>
        private byte[] _certificateBytes;
        private string _certificateLoadError;

        /// <summary>
        /// manifest の署名と日時条件を検証する。
        /// </summary>
        public bool TryVerify(
            byte[] manifestBytes,
            DateTime utcNow,
            out VerifiedUpdateManifest manifest,
            out string error)
        {
            manifest = null;
            error = null;
            // On a load failure the manifest stays null, the error carries the load message and
            // the verifier is not called.
            if (!TryLoadTrustedCertificate(out var certificateBytes, out error))
            {
                return false;
            }

            return _manifestVerifier.TryVerify(
                manifestBytes, certificateBytes, utcNow, out manifest, out error);
        }

        private bool TryLoadTrustedCertificate(out byte[] certificateBytes, out string error)
        {
            // Only a missing certificate triggers a load, so once loaded the file is never read
            // again for this instance.
            if (_certificateBytes == null)
            {
                LoadTrustedCertificate();
            }

            certificateBytes = _certificateBytes;
            // Null after a successful load, otherwise the message from the most recent failed
            // attempt.
            error = _certificateLoadError;
            return certificateBytes != null;
        }

        private void LoadTrustedCertificate()
        {
            try
            {
                var package = PackageInfo.FindForAssembly(typeof(DefaultUpdateManifestProcessor).Assembly);
                var packageRoot = package?.resolvedPath;
                if (string.IsNullOrEmpty(packageRoot))
                {
                    // Fallback when no package info is found for this assembly or it has no
                    // resolved path.
                    packageRoot = Path.GetFullPath(Path.Combine(
                        UnityProjectPath.GetProjectRoot(),
                        "Packages",
                        "com.fennedex.avatar-recovery.updater"));
                }

                // The relative path is written with forward slashes, so it is converted to the
                // platform separator before combining.
                var relativePath = CertificateRelativePath.Replace('/', Path.DirectorySeparatorChar);
                var certificatePath = Path.GetFullPath(Path.Combine(packageRoot, relativePath));
                var normalizedRoot = Path.GetFullPath(packageRoot).TrimEnd(
                    Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var rootWithSeparator = normalizedRoot + Path.DirectorySeparatorChar;
                // The resolved file must sit below the root: for root "C:\P\pkg" the prefix is
                // "C:\P\pkg\", so a path that resolves to "C:\P\pkg2\x" or outside the root is
                // rejected. Case is ignored.
                if (!certificatePath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase) ||
                    !File.Exists(certificatePath))
                {
                    _certificateLoadError = "同梱された信頼済み証明書が見つかりません。";
                    return;
                }

                var certificateInfo = new FileInfo(certificatePath);
                // Empty files and files larger than MaxCertificateBytes are rejected before any
                // bytes are read.
                if (certificateInfo.Length <= 0 || certificateInfo.Length > UpdaterConstants.MaxCertificateBytes)
                {
                    _certificateLoadError = "同梱された信頼済み証明書のサイズが不正です。";
                    return;
                }

                _certificateBytes = File.ReadAllBytes(certificatePath);
                // Clears any message left by an earlier failed attempt.
                _certificateLoadError = null;
            }
            catch (IOException exception)
            {
                _certificateLoadError = "同梱された信頼済み証明書を読み込めません: " + exception.Message;
            }
            catch (UnauthorizedAccessException exception)
            {
                _certificateLoadError = "同梱された信頼済み証明書を読み込めません: " + exception.Message;
            }
            catch (ArgumentException exception)
            {
                // Raised for example when GetFullPath or Combine gets a path with invalid
                // characters.
                _certificateLoadError = "同梱された信頼済み証明書の場所が不正です: " + exception.Message;
            }
        }
    }
}

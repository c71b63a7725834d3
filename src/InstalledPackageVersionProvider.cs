/*
 * Finds the installed version of the package named by UpdaterConstants.TargetPackageId among the
 * packages registered with Unity's Package Manager. GetInstalledVersion does the work and sorts
 * the outcome into installed, not installed or failed. The two public TryGetInstalledVersion
 * overloads reduce that to a bool, and one of them drops the error text. The Package Manager's
 * reported version is used when it parses as SemVer. Otherwise TryReadResolvedManifestVersion
 * reads package.json from the package's resolved folder, checking its size, encoding, JSON,
 * identity and version.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEditor.PackageManager;

namespace FenneDex.AvatarRecoveryUpdater
{
    public sealed class InstalledPackageVersionProvider
    {
        /// <summary>
        /// Returns true only for Installed, so callers cannot tell "not installed" from "failed";
        /// use the other overload or GetInstalledVersion to tell them apart.
        /// </summary>
        public bool TryGetInstalledVersion(out string version)
        {
            string error;

            return GetInstalledVersion(out version, out error)
                == InstalledPackageVersionStatus.Installed;
        }

        public bool TryGetInstalledVersion(out string version, out string error)
        {
            return GetInstalledVersion(out version, out error)
                == InstalledPackageVersionStatus.Installed;
        }

        /// <summary>
        /// Only the first non-null registered entry whose name matches ordinally decides the
        /// result, and later entries with the same name are never examined. Any exception is turned
        /// into Failed, so none escapes to the caller.
        /// </summary>
        internal InstalledPackageVersionStatus GetInstalledVersion(out string version, out string error)
        {
            version = null;
            error = null;

            try
            {
                UnityEditor.PackageManager.PackageInfo[] packages =
                    UnityEditor.PackageManager.PackageInfo.GetAllRegisteredPackages();
                if (packages == null)
                {
                    error = "Package Manager の登録情報を取得できません。";
                    return InstalledPackageVersionStatus.Failed;
                }

                for (int i = 0; i < packages.Length; i++)
                {
                    UnityEditor.PackageManager.PackageInfo package = packages[i];
                    if (package == null ||
                        !string.Equals(package.name, UpdaterConstants.TargetPackageId,
                            StringComparison.Ordinal))
                        continue;

                    SemanticVersion parsedVersion;
                    // A reported version that parses is returned as the raw string, pre-release
                    // and build suffix included; the parsed value is discarded.
                    if (SemanticVersion.TryParse(package.version, out parsedVersion))
                    {
                        version = package.version;
                        return InstalledPackageVersionStatus.Installed;
                    }

                    // The package is registered, so a failed read of its manifest gives Failed
                    // rather than NotInstalled.
                    return TryReadResolvedManifestVersion(package.resolvedPath, out version, out error)
                        ? InstalledPackageVersionStatus.Installed
                        : InstalledPackageVersionStatus.Failed;
                }

                error = "対象パッケージは導入されていません。";
                return InstalledPackageVersionStatus.NotInstalled;
            }
            catch (Exception exception)
            {
                // Only the exception's type name goes into the message, not its text.
                error = "Package Manager の参照に失敗しました: " + exception.GetType().Name;
                return InstalledPackageVersionStatus.Failed;
            }
        }

        /// <summary>
        /// Succeeds only when package.json exists, has 1 to MaxPackageManifestBytes (262144) bytes,
        /// decodes as strict UTF-8, parses as a JSON object with string fields name and version,
        /// names the target package and holds a SemVer version.
        /// </summary>
        private static bool TryReadResolvedManifestVersion(
            string resolvedPath,
            out string version,
            out string error)
        {
            version = null;
            error = null;

            try
            {
                if (string.IsNullOrWhiteSpace(resolvedPath))
                {
                    error = "登録済みパッケージの解決済みパスがありません。";
                    return false;
                }

                string packageRoot = Path.GetFullPath(resolvedPath);
                string manifestPath = Path.GetFullPath(Path.Combine(packageRoot, "package.json"));
                // The root is stripped of trailing separators and given exactly one, so "C:\pkg\"
                // and "C:\pkg" both give the prefix "C:\pkg\", and a sibling such as
                // "C:\pkg2\package.json" cannot match.
                string normalizedRoot = packageRoot.TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar);
                string rootPrefix = normalizedRoot + Path.DirectorySeparatorChar;
                if (!manifestPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase) ||
                    !File.Exists(manifestPath))
                {
                    error = "登録済みパッケージのpackage.jsonが見つかりません。";
                    return false;
                }

                byte[] bytes;
                using (FileStream stream = new FileStream(
                    manifestPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    4096,
                    FileOptions.SequentialScan))
                {
                    // The size is checked before allocating, so the checked cast below cannot
                    // overflow, and an empty file is rejected.
                    if (stream.Length <= 0 ||
                        stream.Length > UpdaterConstants.MaxPackageManifestBytes)
                    {
                        error = "package.json のサイズが不正です。";
                        return false;
                    }

                    bytes = new byte[checked((int)stream.Length)];
                    int offset = 0;
                    // Read may return fewer bytes than requested, so it loops until the buffer is
                    // full; a zero read before then means the file shrank.
                    while (offset < bytes.Length)
                    {
                        int read = stream.Read(bytes, offset, bytes.Length - offset);
                        if (read == 0)
                        {
                            error = "package.json を最後まで読み込めません。";
                            return false;
                        }
                        offset += read;
                    }

                    // A byte still readable after the buffer is full means the file grew after its
                    // length was taken, so the snapshot is rejected.
                    if (stream.ReadByte() >= 0)
                    {
                        error = "package.json のサイズが読み込み中に変化しました。";
                        return false;
                    }
                }

                // throwOnInvalidBytes is true, so malformed UTF-8 raises DecoderFallbackException
                // (caught below) instead of becoming replacement characters.
                UTF8Encoding strictUtf8 = new UTF8Encoding(false, true);
                string json = strictUtf8.GetString(bytes);
                JObject root;
                if (!StrictJsonUtility.TryParseObject(
                        json, UpdaterConstants.MaxPackageManifestBytes, out root, out error))
                    return false;

                string name;
                if (!StrictJsonUtility.TryGetRequiredString(root, "name", out name, out error) ||
                    !StrictJsonUtility.TryGetRequiredString(
                        root, "version", out version, out error))
                {
                    // Reset so that no partly read value is returned when either field is missing.
                    version = null;
                    return false;
                }

                if (!string.Equals(name, UpdaterConstants.TargetPackageId, StringComparison.Ordinal))
                {
                    error = "package.json の package ID が一致しません。";
                    version = null;
                    return false;
                }

                SemanticVersion parsedVersion;
                if (!SemanticVersion.TryParse(version, out parsedVersion))
                {
                    error = "package.json のバージョンが SemVer 2.0 ではありません。";
                    version = null;
                    return false;
                }

                return true;
            }
            catch (IOException exception)
            {
                error = "package.json を読み込めません: " + exception.Message;
                return false;
            }
            catch (UnauthorizedAccessException exception)
            {
                error = "package.json を読み込めません: " + exception.Message;
                return false;
            }
            catch (DecoderFallbackException exception)
            {
                error = "package.json が正しい UTF-8 ではありません: " + exception.Message;
                return false;
            }
            catch (Exception exception)
            {
                error = "package.json を安全に読み込めません: " + exception.GetType().Name;
                return false;
            }
        }
    }
}

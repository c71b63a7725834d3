/*
 * Checks a signed update notification before any of its content is used. The outer JSON must hold
 * exactly schemaVersion, payload and signature, with payload and signature in canonical Base64,
 * and the payload bytes must carry an RSA PKCS#1 v1.5 SHA-256 signature from the given
 * certificate's public key. Only then is the payload parsed as a second strict JSON document, and
 * its fields are checked in turn: sequence, stable version, two digests, and a publish and expiry
 * window against the caller's clock. TryVerify wraps the core so that any exception becomes false
 * with a message, and a successful result also carries the SHA-256 of the exact payload bytes.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Linq;

namespace FenneDex.AvatarRecoveryUpdater
{
    /// <summary>
    /// 署名済み通知マニフェストを信頼済み証明書で検証し、payload の内容を取り出す。
    /// </summary>
    internal sealed class NotificationManifestVerifier
    {
        /// <summary>
        /// The second argument makes GetString throw DecoderFallbackException on invalid bytes
        /// instead of substituting U+FFFD, and TryVerify reports that case with its own UTF-8
        /// message; the first argument only stops a BOM being written when encoding.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Fails closed: any malformed part, a signature that does not hold, or a date outside the
        /// allowed window gives false with a message and a null manifest.
        /// </summary>
        internal bool TryVerify(
            byte[] manifestBytes,
            byte[] certificateBytes,
            DateTime utcNow,
            out VerifiedUpdateManifest manifest,
            out string error)
        {
            // Set here as well, so the out value is still null when the core throws before
            // assigning it.
            manifest = null;
            try
            {
                return TryVerifyCore(manifestBytes, certificateBytes, utcNow, out manifest, out error);
            }
            catch (DecoderFallbackException)
            {
                error = "通知マニフェストが正しいUTF-8ではありません。";
                return false;
            }
            catch (Exception exception)
            {
                // Only the exception's type name reaches the caller, for example
                // CryptographicException when the certificate bytes cannot be read.
                error = "通知マニフェストを検証できません: " + exception.GetType().Name;
                return false;
            }
        }

        private static bool TryVerifyCore(
            byte[] manifestBytes,
            byte[] certificateBytes,
            DateTime utcNow,
            out VerifiedUpdateManifest manifest,
            out string error)
        {
            manifest = null;
            error = null;
            // The size is checked before any decoding, so an oversized input never reaches the
            // JSON parser.
            if (manifestBytes == null
                || manifestBytes.Length == 0
                || manifestBytes.Length > UpdaterConstants.MaxNotificationManifestBytes)
            {
                error = "通知マニフェストのサイズが不正です。";
                return false;
            }

            // The outer document may hold these three properties and nothing else.
            if (!TryParseDocument(
                    manifestBytes,
                    UpdaterConstants.MaxNotificationManifestBytes,
                    "通知マニフェストのschemaまたはフィールドが一致しません。",
                    out var root,
                    out error,
                    "schemaVersion",
                    "payload",
                    "signature"))
            {
                return false;
            }
            // Each field has its own decoded-size limit, and the error of the first one that fails
            // is kept.
            if (!TryGetCanonicalBase64(root, "payload", UpdaterConstants.MaxManifestPayloadBytes, out var payloadBytes, out error)
                || !TryGetCanonicalBase64(root, "signature", UpdaterConstants.MaxSignatureBytes, out var signatureBytes, out error))
            {
                return false;
            }

            // Nothing in the payload is read before the signature over its exact bytes holds.
            using (var certificate = new X509Certificate2(certificateBytes))
            using (var publicKey = certificate.GetRSAPublicKey())
            {
                // GetRSAPublicKey gives null for a certificate whose key is not RSA, such as an
                // ECDSA one, so a null key counts as a failed signature and does not throw.
                if (publicKey == null
                    || !publicKey.VerifyData(
                        payloadBytes,
                        signatureBytes,
                        HashAlgorithmName.SHA256,
                        RSASignaturePadding.Pkcs1))
                {
                    error = "通知マニフェストの署名を検証できません。";
                    return false;
                }
            }

            // The payload is parsed only now, from the same bytes whose signature just held, so no
            // unverified text is ever read as JSON.
            if (!TryParseDocument(
                    payloadBytes,
                    UpdaterConstants.MaxManifestPayloadBytes,
                    "通知内容のschemaまたはフィールドが一致しません。",
                    out var payload,
                    out error,
                    "schemaVersion",
                    "sequence",
                    "latestStableVersion",
                    "publishedAtUtc",
                    "expiresAtUtc",
                    "sourceIndexSha256",
                    "packageSha256"))
            {
                return false;
            }
            // The exact-field check already proved these names exist; these calls pull each one
            // out as text, and the first failure's error is returned.
            if (!StrictJsonUtility.TryGetRequiredString(payload, "sequence", out var sequenceText, out error)
                || !StrictJsonUtility.TryGetRequiredString(payload, "latestStableVersion", out var latestVersionText, out error)
                || !StrictJsonUtility.TryGetRequiredString(payload, "publishedAtUtc", out var publishedText, out error)
                || !StrictJsonUtility.TryGetRequiredString(payload, "expiresAtUtc", out var expiresText, out error)
                || !StrictJsonUtility.TryGetRequiredString(payload, "sourceIndexSha256", out var sourceIndexSha256, out error)
                || !StrictJsonUtility.TryGetRequiredString(payload, "packageSha256", out var packageSha256, out error))
            {
                return false;
            }
            if (!ManifestSequenceUtility.TryParse(sequenceText, out var sequence))
            {
                error = "通知内容のsequenceが不正です。";
                return false;
            }
            // A prerelease version fails even when it parses. The manifest later keeps the
            // original text, not the parsed value.
            if (!SemanticVersion.TryParse(latestVersionText, out var latestVersion) || !latestVersion.IsStable)
            {
                error = "通知内容の最新版が安定版SemVer 2.0ではありません。";
                return false;
            }
            if (!UpdateCacheStore.IsLowerHexSha256(sourceIndexSha256)
                || !UpdateCacheStore.IsLowerHexSha256(packageSha256))
            {
                error = "通知内容のSHA-256値が不正です。";
                return false;
            }
            // Equal publish and expiry times also fail, so the window must be at least one tick
            // long.
            if (!UpdateCacheStore.TryParseUtcDateTime(publishedText, out var publishedAtUtc)
                || !UpdateCacheStore.TryParseUtcDateTime(expiresText, out var expiresAtUtc)
                || publishedAtUtc >= expiresAtUtc)
            {
                error = "通知内容の公開日時または有効期限が不正です。";
                return false;
            }

            // The skew allows for a clock that runs somewhat behind or ahead of the publisher's.
            if (publishedAtUtc > utcNow + UpdaterConstants.MaximumManifestClockSkew)
            {
                error = "通知内容の公開日時が現在時刻より先です。";
                return false;
            }
            // With the same 5-minute skew, a notice that expires at 12:00 is still accepted at
            // 12:04:59 and is rejected from 12:05 onward, because the comparison is >=.
            if (utcNow >= expiresAtUtc + UpdaterConstants.MaximumManifestClockSkew)
            {
                error = "通知内容の有効期限が切れています。";
                return false;
            }

            string payloadSha256;
            using (var sha256 = SHA256.Create())
            {
                // BitConverter.ToString gives uppercase pairs joined by hyphens, such as
                // "AB-0F-…", so removing the hyphens and lowering the case leaves 64 lowercase hex
                // characters.
                payloadSha256 = BitConverter.ToString(sha256.ComputeHash(payloadBytes))
                    .Replace("-", string.Empty)
                    .ToLowerInvariant();
            }

            // Only values that passed every check above reach the result, and manifest stays null
            // on every earlier return.
            manifest = new VerifiedUpdateManifest(
                sequence,
                latestVersionText,
                publishedAtUtc,
                expiresAtUtc,
                sourceIndexSha256,
                packageSha256,
                payloadSha256);
            return true;
        }

        /// <summary>
        /// Strict UTF-8 JSON whose root holds exactly the given properties, every one present and
        /// no other, with schemaVersion the JSON integer 1 (1.0 and "1" fail).
        /// </summary>
        private static bool TryParseDocument(
            byte[] bytes,
            int maximumBytes,
            string mismatchError,
            out JObject document,
            out string error,
            params string[] propertyNames)
        {
            if (!StrictJsonUtility.TryParseObject(StrictUtf8.GetString(bytes), maximumBytes, out document, out error))
            {
                return false;
            }
            // Equal counts plus every listed name being present means the root holds exactly the
            // listed set.
            var matches = document.Count == propertyNames.Length;
            foreach (var name in propertyNames)
            {
                // Ordinal lookup, so "SchemaVersion" or "schemaversion" does not count as the
                // listed name.
                matches &= document.Property(name, StringComparison.Ordinal) != null;
            }
            // Both callers list schemaVersion, so when matches is true this is never null; the &&
            // below reads schemaVersion.Type only in that case.
            var schemaVersion = document.Property("schemaVersion", StringComparison.Ordinal)?.Value;
            if (matches
                && schemaVersion.Type == JTokenType.Integer
                && Equals(((JValue)schemaVersion).Value, 1L))
            {
                return true;
            }
            // Cleared so a caller never holds a document that failed the shape check.
            document = null;
            error = mismatchError;
            return false;
        }

        /// <summary>
        /// Convert.FromBase64String tolerates whitespace, so the text must equal the re-encoded
        /// bytes exactly.
        /// </summary>
        private static bool TryGetCanonicalBase64(
            JObject root,
            string propertyName,
            int maximumBytes,
            out byte[] bytes,
            out string error)
        {
            bytes = null;
            if (!StrictJsonUtility.TryGetRequiredString(root, propertyName, out var text, out error))
            {
                return false;
            }
            try
            {
                bytes = Convert.FromBase64String(text);
            }
            catch (FormatException)
            {
                bytes = null;
            }
            // An empty string decodes to zero bytes and is rejected here. Comparing with the
            // re-encoded text also rejects whitespace and unused trailing bits: "QR==" decodes to
            // the same byte as "QQ==" but re-encodes as "QQ==", so it fails.
            if (bytes == null
                || bytes.Length == 0
                || bytes.Length > maximumBytes
                || !string.Equals(Convert.ToBase64String(bytes), text, StringComparison.Ordinal))
            {
                bytes = null;
                error = "通知マニフェストの'" + propertyName + "'が正規のBase64ではないか、サイズが不正です。";
                return false;
            }
            return true;
        }
    }
}

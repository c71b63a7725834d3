using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FenneDex.AvatarRecoveryUpdater.Tests
{
    public sealed class NotificationManifestVerifierTests : IDisposable
    {
        private static readonly DateTime Now = new DateTime(2026, 12, 15, 12, 0, 0, DateTimeKind.Utc);
        private readonly TestSigner _signer = new TestSigner();

        public void Dispose()
        {
            _signer.Dispose();
        }

        [Fact]
        public void AcceptsASignedManifestAndReturnsItsFields()
        {
            var payload = Encoding.UTF8.GetBytes(Payload().ToString(Formatting.None));

            var verified = new NotificationManifestVerifier().TryVerify(
                Manifest(payload, _signer.Sign(payload)), _signer.Certificate, Now, out var manifest, out var error);

            Assert.True(verified, error);
            Assert.Equal(7UL, manifest.Sequence);
            Assert.Equal("1.3.0", manifest.LatestStableVersion);
            Assert.Equal(Now.AddHours(-1), manifest.PublishedAtUtc);
            Assert.Equal(Now.AddHours(23), manifest.ExpiresAtUtc);
            Assert.Equal(new string('a', 64), manifest.SourceIndexSha256);
            Assert.Equal(new string('b', 64), manifest.PackageSha256);
            Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(payload)), manifest.PayloadSha256);
        }

        [Theory]
        [InlineData("changed payload", "署名")]
        [InlineData("another certificate", "署名")]
        [InlineData("non-canonical Base64", "Base64")]
        [InlineData("unknown manifest property", "フィールド")]
        [InlineData("unknown payload property", "フィールド")]
        [InlineData("expired", "有効期限が切れています")]
        [InlineData("published too far ahead", "現在時刻より先")]
        public void RefusesAManifestThatDoesNotHold(string fault, string expectedError)
        {
            var payloadObject = Payload();
            if (fault == "unknown payload property")
            {
                payloadObject["channel"] = "stable";
            }
            if (fault == "expired")
            {
                payloadObject["publishedAtUtc"] = Utc(Now.AddDays(-2));
                payloadObject["expiresAtUtc"] = Utc(Now.AddMinutes(-15));
            }
            if (fault == "published too far ahead")
            {
                payloadObject["publishedAtUtc"] = Utc(Now.AddMinutes(16));
            }
            var payload = Encoding.UTF8.GetBytes(payloadObject.ToString(Formatting.None));
            var signature = _signer.Sign(payload);
            if (fault == "changed payload")
            {
                payload = Encoding.UTF8.GetBytes(payloadObject.ToString(Formatting.None).Replace("1.3.0", "9.9.9"));
            }
            var manifest = JObject.Parse(Encoding.UTF8.GetString(Manifest(payload, signature)));
            if (fault == "unknown manifest property")
            {
                manifest["note"] = "x";
            }
            if (fault == "non-canonical Base64")
            {
                manifest["payload"] = manifest.Value<string>("payload").Insert(4, "\n");
            }
            using var otherSigner = new TestSigner();
            var certificate = fault == "another certificate" ? otherSigner.Certificate : _signer.Certificate;

            var verified = new NotificationManifestVerifier().TryVerify(
                Encoding.UTF8.GetBytes(manifest.ToString(Formatting.None)), certificate, Now, out var result, out var error);

            Assert.False(verified);
            Assert.Null(result);
            Assert.Contains(expectedError, error);
        }

        private static JObject Payload()
        {
            return new JObject
            {
                ["schemaVersion"] = 1,
                ["sequence"] = "7",
                ["latestStableVersion"] = "1.3.0",
                ["publishedAtUtc"] = Utc(Now.AddHours(-1)),
                ["expiresAtUtc"] = Utc(Now.AddHours(23)),
                ["sourceIndexSha256"] = new string('a', 64),
                ["packageSha256"] = new string('b', 64)
            };
        }

        private static string Utc(DateTime value)
        {
            return value.ToString("O", CultureInfo.InvariantCulture);
        }

        private static byte[] Manifest(byte[] payload, byte[] signature)
        {
            return Encoding.UTF8.GetBytes(new JObject
            {
                ["schemaVersion"] = 1,
                ["payload"] = Convert.ToBase64String(payload),
                ["signature"] = Convert.ToBase64String(signature)
            }.ToString(Formatting.None));
        }
    }
}

/*
 * Runs UpdateCheckService against a local update server process that serves a manifest over
 * loopback for a temporary project. Start builds the project, then the server, then the service,
 * because the server needs the project root and certificate path and the service needs the
 * server's manifest URL. Check clears the last captured result, starts a check and polls until the
 * CheckCompleted handler stores a new result. Dispose tears everything down in reverse order.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace FenneDex.AvatarRecoveryUpdater.Tests
{
    /// <summary>
    /// UpdateCheckService joined as UpdaterRuntime joins it, against the update server stand-in on
    /// loopback.
    /// </summary>
    public sealed class UpdateCheckServiceTests : IDisposable
    {
        private TemporaryProject _project;
        private UpdateServerProcess _server;
        private UpdateCheckService _service;
        /// <summary>
        /// Written only by the CheckCompleted handler; Check resets it to null so a result from an
        /// earlier check cannot end the wait.
        /// </summary>
        private UpdateCheckResult _result;

        public void Dispose()
        {
            // Null-conditional because a test can fail before Start has created every object.
            _service?.Dispose();
            _server?.Dispose();
            _project?.Dispose();
        }

        [Theory]
        [InlineData("1.3.0", UpdateCheckStatus.UpdateAvailable)]
        [InlineData("1.2.0", UpdateCheckStatus.UpToDate)]
        public void AManualCheckComparesTheSignedLatestVersionWithTheInstalledOne(string latest, UpdateCheckStatus expected)
        {
            // The installed version is fixed at 1.2.0, so only the latest version decides between
            // UpdateAvailable and UpToDate.
            Start("1.2.0", latest, "5");

            var result = Check(UpdateCheckTrigger.Manual);

            Assert.Equal(expected, result.Status);
            Assert.Equal(("1.2.0", latest), (result.InstalledVersion, result.LatestVersion));
            Assert.False(result.UsedCachedManifest);
            Assert.Equal("5", result.VerifiedManifestSequence);
        }

        [Fact]
        public void ACheckWithoutTheTargetPackageMakesNoRequest()
        {
            // A null installed version means the project lacks the target package, so the check
            // must end without the server logging any request.
            Start(null, "1.3.0", "5");

            var result = Check(UpdateCheckTrigger.Manual);

            Assert.Equal(UpdateCheckStatus.NotInstalled, result.Status);
            Assert.Empty(_server.Requests);
        }

        [Fact]
        public void ANotModifiedAnswerIsVerifiedFromTheCachedManifest()
        {
            Start("1.2.0", "1.3.0", "5");
            // The first check fetches and caches the manifest, which lets the second check be
            // answered from the cache.
            Assert.Equal(UpdateCheckStatus.UpdateAvailable, Check(UpdateCheckTrigger.Manual).Status);

            var result = Check(UpdateCheckTrigger.Manual);

            Assert.Equal(UpdateCheckStatus.UpdateAvailable, result.Status);
            Assert.True(result.UsedCachedManifest);
        }

        [Fact]
        public void ALowerSequenceIsRefusedAfterAHigherOneWasVerified()
        {
            Start("1.2.0", "1.3.0", "5");
            Assert.Equal(UpdateCheckStatus.UpdateAvailable, Check(UpdateCheckTrigger.Manual).Status);
            // The new server serves 1.4.0 at sequence 4, and a new service is built, so refusing
            // it depends on the sequence 5 record outliving the old service instance.
            _server.Dispose();
            _server = new UpdateServerProcess(_project.Root, _project.CertificatePath, "1.4.0", "4");
            _service.Dispose();
            _service = CreateService();

            var result = Check(UpdateCheckTrigger.Manual);

            Assert.Equal(UpdateCheckStatus.Failed, result.Status);
            Assert.Contains("sequence", result.Error);
        }

        [Fact]
        public void AnAutomaticCheckIsSkippedAfterASuccess()
        {
            Start("1.2.0", "1.3.0", "5");
            Assert.Equal(UpdateCheckStatus.UpdateAvailable, Check(UpdateCheckTrigger.Automatic).Status);

            // An automatic check straight after a successful one is skipped and still reports the
            // installed version with an empty error.
            var result = Check(UpdateCheckTrigger.Automatic);

            Assert.Equal(UpdateCheckStatus.Skipped, result.Status);
            Assert.Equal(("1.2.0", string.Empty), (result.InstalledVersion, result.Error));
        }

        private void Start(string installedVersion, string latestVersion, string sequence)
        {
            _project = new TemporaryProject(installedVersion);
            _server = new UpdateServerProcess(_project.Root, _project.CertificatePath, latestVersion, sequence);
            _service = CreateService();
        }

        private UpdateCheckService CreateService()
        {
            var service = new UpdateCheckService(
                new UnityWebRequestFactory(true),
                UnityEditorEnvironmentProbe.Instance,
                new UnityUpdateClock(),
                new InstalledPackageVersionSource(),
                new DefaultUpdateManifestProcessor(),
                new UpdateCheckCacheAdapter(),
                _server.ManifestUrl);
            service.CheckCompleted += result => _result = result;
            return service;
        }

        private UpdateCheckResult Check(UpdateCheckTrigger trigger)
        {
            _result = null;
            _service.StartCheck(trigger);
            var waited = Stopwatch.StartNew();
            // Waits at most 20 seconds, calling Poll every 10 ms so the service can advance the
            // check.
            while (_result == null && waited.Elapsed < TimeSpan.FromSeconds(20))
            {
                _service.Poll();
                Thread.Sleep(10);
            }
            // Fails the test if no result arrived before the timeout.
            Assert.NotNull(_result);
            return _result;
        }
    }
}

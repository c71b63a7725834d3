using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using UnityEditor;
using UnityEngine;

// The Unity stand-in keeps static state, like Unity.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FenneDex.AvatarRecoveryUpdater.Tests
{
    /// <summary>
    /// A temporary Unity project, with the target package at the given version unless null, that
    /// the Unity stand-in's project path and EditorPrefs point at.
    /// </summary>
    internal sealed class TemporaryProject : IDisposable
    {
        internal TemporaryProject(string installedVersion = "1.2.0")
        {
            Root = Directory.CreateTempSubdirectory("updater-project-").FullName;
            Directory.CreateDirectory(Path.Combine(Root, "Assets"));
            if (installedVersion != null)
            {
                var packageFolder = Directory.CreateDirectory(Path.Combine(Root, "Packages", UpdaterConstants.TargetPackageId));
                File.WriteAllText(
                    Path.Combine(packageFolder.FullName, "package.json"),
                    $"{{\"name\":\"{UpdaterConstants.TargetPackageId}\",\"version\":\"{installedVersion}\"}}");
            }
            Application.dataPath = Path.Combine(Root, "Assets");
            EditorPrefs.filePath = Path.Combine(Root, "editor-prefs.json");
        }

        internal string Root { get; }

        internal string CertificatePath => Path.Combine(
            Root, "Packages", "com.fennedex.avatar-recovery.updater", "Editor", "Resources", "AvatarRecoveryReleaseSigning.cer");

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }

    /// <summary>An RSA key with a self-signed certificate, for manifests signed in a test.</summary>
    internal sealed class TestSigner : IDisposable
    {
        private readonly RSA _key = RSA.Create(2048);

        internal TestSigner()
        {
            var request = new CertificateRequest("CN=test", _key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            Certificate = certificate.Export(X509ContentType.Cert);
        }

        internal byte[] Certificate { get; }

        internal byte[] Sign(byte[] payload)
        {
            return _key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }

        public void Dispose()
        {
            _key.Dispose();
        }
    }

    internal static class Repository
    {
        internal static readonly string Root = FindRoot();

        /// <summary>The build configuration these tests were built in, which built the stand-ins too.</summary>
        internal static readonly string Configuration =
            new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;

        private static string FindRoot()
        {
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "AvatarRecoveryUpdater.slnx")))
            {
                folder = folder.Parent!;
            }
            return folder.FullName;
        }
    }

    /// <summary>The update server stand-in, started on a free loopback port.</summary>
    internal sealed class UpdateServerProcess : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();

        internal UpdateServerProcess(string workFolder, string certificatePath, string latestVersion, string sequence)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            ManifestUrl = $"http://127.0.0.1:{port}/avatar-recovery-unity/update-manifest.json";
            var release = Path.Combine(workFolder, "release.bin");
            File.WriteAllText(release, "release " + latestVersion);
            var server = Path.Combine(Repository.Root, "stubs", "UpdateServer", "bin", Repository.Configuration, "net10.0", "UpdateServer.dll");
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            foreach (var argument in new[]
                {
                    server, "--keys", Path.Combine(workFolder, "server-keys"), "--certificate", certificatePath,
                    "--port", port.ToString(), "--latest", latestVersion, "--sequence", sequence,
                    "--expires-hours", "24", "--package", release, "--source-index", release
                })
            {
                start.ArgumentList.Add(argument);
            }
            _process = Process.Start(start)!;
            _process.OutputDataReceived += (_, line) =>
            {
                lock (_lines)
                {
                    _lines.Add(line.Data);
                }
            };
            _process.BeginOutputReadLine();
            var waited = Stopwatch.StartNew();
            while (!Lines.Any(line => line?.StartsWith("Serving") == true))
            {
                if (_process.HasExited || waited.Elapsed > TimeSpan.FromSeconds(30))
                {
                    throw new InvalidOperationException("The update server did not start.");
                }
                System.Threading.Thread.Sleep(20);
            }
        }

        internal string ManifestUrl { get; }

        internal string[] Requests => Lines.Where(line => line?.StartsWith("GET") == true).ToArray();

        private string[] Lines
        {
            get
            {
                lock (_lines)
                {
                    return _lines.ToArray();
                }
            }
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            _process.Dispose();
        }
    }
}

// Stand-in for the update server that publishes the signed notification manifest, which can't be
// had here. It keeps an RSA key and a self-signed certificate of its own, signs one manifest in the
// format that NotificationManifestVerifier checks, and serves it over HTTP on 127.0.0.1 until stopped.
//
// UpdateServer --keys DIR --certificate PATH --port N --latest VERSION --sequence N
//              --expires-hours H --package FILE --source-index FILE
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

// The path of UpdaterConstants.NotificationManifestUrl.
const string ManifestPath = "/avatar-recovery-unity/update-manifest.json";

var options = new Dictionary<string, string>();
for (var index = 0; index + 1 < args.Length; index += 2)
{
    options[args[index]] = args[index + 1];
}
string Option(string name) => options.TryGetValue(name, out var value)
    ? value
    : throw new ArgumentException("missing option " + name);
string Sha256Hex(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

// The key is made on the first start and kept, so a restart signs with the same key.
var keysFolder = Directory.CreateDirectory(Option("--keys")).FullName;
var keyPath = Path.Combine(keysFolder, "signing-key.pem");
var keptCertificatePath = Path.Combine(keysFolder, "signing.cer");
using var key = RSA.Create(2048);
if (File.Exists(keyPath))
{
    key.ImportFromPem(File.ReadAllText(keyPath));
}
else
{
    var request = new CertificateRequest(
        "CN=AvatarRecovery update server stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
    File.WriteAllBytes(keptCertificatePath, certificate.Export(X509ContentType.Cert));
    File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());
}
var certificatePath = Path.GetFullPath(Option("--certificate"));
Directory.CreateDirectory(Path.GetDirectoryName(certificatePath)!);
File.Copy(keptCertificatePath, certificatePath, overwrite: true);

var publishedAtUtc = DateTime.UtcNow;
var payload = JsonSerializer.SerializeToUtf8Bytes(new
{
    schemaVersion = 1,
    sequence = Option("--sequence"),
    latestStableVersion = Option("--latest"),
    publishedAtUtc = publishedAtUtc.ToString("O"),
    expiresAtUtc = publishedAtUtc.AddHours(double.Parse(Option("--expires-hours"))).ToString("O"),
    sourceIndexSha256 = Sha256Hex(File.ReadAllBytes(Option("--source-index"))),
    packageSha256 = Sha256Hex(File.ReadAllBytes(Option("--package")))
});
var manifest = JsonSerializer.SerializeToUtf8Bytes(new
{
    schemaVersion = 1,
    payload = Convert.ToBase64String(payload),
    signature = Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
});
var etag = "\"" + Sha256Hex(manifest)[..16] + "\"";

var listener = new HttpListener();
var baseUrl = "http://127.0.0.1:" + Option("--port");
listener.Prefixes.Add(baseUrl + "/");
listener.Start();
Console.WriteLine($"Serving latest {Option("--latest")}, sequence {Option("--sequence")} at {baseUrl}{ManifestPath}");
while (true)
{
    var context = listener.GetContext();
    var response = context.Response;
    if (context.Request.HttpMethod == "GET" && context.Request.Url!.AbsolutePath == ManifestPath)
    {
        response.Headers["ETag"] = etag;
        if (context.Request.Headers["If-None-Match"] == etag)
        {
            response.StatusCode = 304;
        }
        else
        {
            response.ContentType = "application/json";
            response.ContentLength64 = manifest.Length;
            response.OutputStream.Write(manifest);
        }
    }
    else
    {
        response.StatusCode = 404;
    }
    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url!.PathAndQuery} {response.StatusCode}");
    response.Close();
}

// Stand-in for the product's self-hosted update server, which is not in this repository.
// It serves the two endpoints that AutoUpdaterService calls, from a folder of release zips
// named <product>-<version>.zip, over HTTPS on localhost with a self-signed certificate.
// Usage: UpdateServer <releasesDir> <port> <certPemOut>
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: UpdateServer <releasesDir> <port> <certPemOut>");
    return 1;
}
var releasesDir = Path.GetFullPath(args[0]);
var port = int.Parse(args[1]);

// A self-signed certificate for localhost; its public part is written as PEM so that a client
// can trust it (SSL_CERT_FILE on Linux).
using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
var names = new SubjectAlternativeNameBuilder();
names.AddDnsName("localhost");
request.CertificateExtensions.Add(names.Build());
using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
File.WriteAllText(args[2], created.ExportCertificatePem());
// Reloaded from PFX so that the TLS stack can use the private key on every OS.
var cert = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(port, l => l.UseHttps(cert)));
var app = builder.Build();

app.MapGet("/api/update/check", (string product, string version) =>
{
    if (!Version.TryParse(version, out var current))
        return Results.BadRequest();
    var prefix = product + "-";
    var latest = Directory.GetFiles(releasesDir, prefix + "*.zip")
        .Select(path => (path, version: Version.TryParse(
            Path.GetFileNameWithoutExtension(path)[prefix.Length..], out var v) ? v : null))
        .Where(r => r.version is not null)
        .OrderByDescending(r => r.version)
        .FirstOrDefault();
    if (latest.version is null || latest.version <= current)
        return Results.Json(new { hasUpdate = false });
    using var zip = File.OpenRead(latest.path);
    return Results.Json(new
    {
        hasUpdate = true,
        version = latest.version.ToString(),
        downloadUrl = "/files/" + Path.GetFileName(latest.path),
        checksum = Convert.ToHexStringLower(SHA256.HashData(zip))
    });
});

app.MapGet("/files/{name}", (string name) =>
{
    var path = Path.Combine(releasesDir, Path.GetFileName(name));
    return File.Exists(path) ? Results.File(path, "application/zip") : Results.NotFound();
});

app.Run();
return 0;

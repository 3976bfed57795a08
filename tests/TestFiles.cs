/*
 * Test helpers: fresh temp folders, a signer that writes a manifest and signature in the form
 * SignatureVerifier reads, an HTTP handler that answers without a network, and a recorder of
 * progress values.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace RemoteControl.Updater.Tests;

internal static class TestFiles
{
    public static string NewDir()
    {
        // A GUID in the name gives each call a folder of its own.
        var dir = Path.Combine(Path.GetTempPath(), "rc-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Writes the manifest of every file in <paramref name="dir"/> and signs it with <paramref name="key"/>.</summary>
    public static void Sign(string dir, ECDsa key)
    {
        // Keys are paths relative to dir with '/' separators, so the manifest reads the same on
        // Windows and Linux; files are listed before the manifest and signature are written, so on
        // a first call neither is in it.
        var manifest = Directory.GetFiles(dir, "*", SearchOption.AllDirectories).ToDictionary(
            f => Path.GetRelativePath(dir, f).Replace('\\', '/'),
            f => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(f))));
        var bytes = JsonSerializer.SerializeToUtf8Bytes(manifest);
        File.WriteAllBytes(Path.Combine(dir, SignatureVerifier.ManifestName), bytes);
        // Signs the exact manifest bytes written to disk, ECDSA over SHA-256 in DER form, stored
        // as Base64 text.
        var sig = key.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        File.WriteAllText(Path.Combine(dir, SignatureVerifier.SignatureName), Convert.ToBase64String(sig));
    }
}

/// <summary>Answers every request with <c>respond</c> and records the URLs asked for.</summary>
internal sealed class StubHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
{
    public List<Uri> Requests { get; } = new();

    public static StubHandler Status(HttpStatusCode status, string body) =>
        new(_ => new HttpResponseMessage(status) { Content = new StringContent(body) });

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The URL is recorded before respond runs, so a request counts even if respond throws.
        Requests.Add(request.RequestUri!);
        return Task.FromResult(respond(request));
    }
}

internal sealed class ProgressLog : IProgress<int>
{
    public List<int> Values { get; } = new();
    /// <summary>
    /// Keeps every reported value in order, repeats included.
    /// </summary>
    public void Report(int value) => Values.Add(value);
}

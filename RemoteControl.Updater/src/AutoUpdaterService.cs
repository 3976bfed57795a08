using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace RemoteControl.Updater;

/// <summary>
/// Serviciu de actualizări (self-hosted).
/// Flux: check → download → verify SHA-256 → unzip → verificare semnătură → lansează
/// Updater.exe, care copiază fișierele după ce procesul curent iese.
/// </summary>
public sealed class AutoUpdaterService
{
    // HttpClient partajat, refolosit între apeluri.
    private static readonly HttpClient Shared = new()
    {
        Timeout = TimeSpan.FromMinutes(30)
    };

    private readonly string _apiBaseUrl;
    private readonly string _product;
    private readonly HttpClient _http;

    public AutoUpdaterService(string apiBaseUrl, string product, HttpClient? httpClient = null)
    {
        // Trailing slashes are stripped so the check URL and relative download paths join with
        // exactly one slash. A null base URL throws here, before the empty check in
        // CheckForUpdateAsync.
        _apiBaseUrl = apiBaseUrl.TrimEnd('/');
        _product = product;
        // Without an injected client, every instance shares one static client with a 30-minute
        // timeout sized for large downloads.
        _http = httpClient ?? Shared;
    }

    public async Task<UpdateInfo?> CheckForUpdateAsync(
        string currentVersion, string os = "win", CancellationToken ct = default)
    {
        // Fără URL configurat nu există verificare.
        if (string.IsNullOrEmpty(_apiBaseUrl)) return null;
        // Fără HTTPS nu verificăm deloc.
        if (!_apiBaseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return null;
        // Any failure here, including network errors, bad JSON or cancellation, is reported as "no
        // update" rather than thrown.
        try
        {
            var url = $"{_apiBaseUrl}/api/update/check?product={Uri.EscapeDataString(_product)}" +
                      $"&version={Uri.EscapeDataString(currentVersion)}&os={Uri.EscapeDataString(os)}";
            using var resp = await _http.GetAsync(url, ct);
            resp.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            // A missing hasUpdate, or one that is not literally true, counts as false; the string
            // "true" is rejected.
            if (!GetBool(root, "hasUpdate"))
                return null;

            var version = GetString(root, "version") ?? "";
            var downloadUrl = GetString(root, "downloadUrl") ?? "";
            // The checksum must be exactly 64 hex characters in either case, so a short, padded or
            // empty value rejects the whole response.
            var checksum = GetString(root, "checksum");
            // Un răspuns malformat nu trebuie tratat ca „actualizare”.
            if (version.Length == 0 || downloadUrl.Length == 0 || !IsSha256Hex(checksum))
                return null;

            // Changelog may be null here despite the non-nullable record field, because GetString
            // returns null when it is absent.
            return new UpdateInfo(version, GetString(root, "changelog"), downloadUrl,
                                 checksum!, GetBool(root, "mandatory"));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Descarcă, verifică checksum-ul și semnătura, apoi aplică actualizarea.</summary>
    public async Task DownloadVerifyApplyAsync(
        UpdateInfo update, IProgress<int>? progress = null, CancellationToken ct = default)
    {
        // The order is fixed: archive hash, then unpack, then signature over the unpacked files,
        // then apply. Nothing reaches the helper unless every check has passed.
        var zipPath = await DownloadUpdateAsync(update, progress, ct);
        VerifyChecksum(zipPath, update.Checksum);
        var stagingDir = ExtractUpdate(zipPath);
        SignatureVerifier.Verify(stagingDir, SignatureVerifier.ProductPublicKey);
        // Manifestul/semnătura nu se copiază peste aplicație.
        foreach (var meta in new[] { SignatureVerifier.ManifestName, SignatureVerifier.SignatureName })
        {
            // The metadata files are deleted only after verification so that the copier does not
            // place them in the application folder.
            try { File.Delete(Path.Combine(stagingDir, meta)); } catch { /* nu blocăm update-ul */ }
        }
        ApplyAndRestart(stagingDir);
    }

    public async Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<int>? progress, CancellationToken ct = default)
    {
        // A URL without an http prefix is treated as a server-relative path, such as
        // "/files/x.zip", and appended to the base URL.
        var url = update.DownloadUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                      ? update.DownloadUrl
                      : _apiBaseUrl + update.DownloadUrl;
        if (!string.Equals(new Uri(url).Scheme, "https", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Refusing to download an update over a non-HTTPS channel.");
        // The same product and version always map to the same temp path, which FileMode.Create
        // overwrites. The version comes from the server, so a name that is not a plain file name
        // is refused rather than written outside the temp folder.
        var fileName = _product + "-" + update.Version + ".zip";
        if (Path.GetFileName(fileName) != fileName)
            throw new InvalidOperationException("Refusing an update whose version is not a plain file name.");
        var targetPath = Path.Combine(Path.GetTempPath(), fileName);
        using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        var total = resp.Content.Headers.ContentLength ?? -1;
        await using var src = await resp.Content.ReadAsStreamAsync(ct);
        await using var dst = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None);
        var buffer = new byte[81920];
        long read = 0;
        int n;
        while ((n = await src.ReadAsync(buffer, ct)) > 0)
        {
            await dst.WriteAsync(buffer.AsMemory(0, n), ct);
            read += n;
            // This reports a percentage, for example 40 MB of 80 MB gives 50. It reports -1 when
            // the server sends no Content-Length.
            progress?.Report(total > 0 ? (int)(read * 100 / total) : -1);
        }
        return targetPath;
    }

    /// <summary>Verificare client: SHA-256 al fișierului vs checksum-ul anunțat de server.</summary>
    public static void VerifyChecksum(string filePath, string expectedSha256)
    {
        // Whitespace-only checksums are rejected explicitly, because callers can pass an
        // UpdateInfo that did not come from CheckForUpdateAsync.
        if (string.IsNullOrWhiteSpace(expectedSha256))
            throw new InvalidOperationException("Update has no checksum; refusing to apply (tamper protection).");
        using var fs = File.OpenRead(filePath);
        var actual = Convert.ToHexStringLower(SHA256.HashData(fs));
        // The comparison is case-insensitive because both sides are lowercased and the expected
        // value is trimmed.
        if (!string.Equals(actual, expectedSha256.Trim().ToLowerInvariant(), StringComparison.Ordinal))
            throw new InvalidOperationException($"Checksum mismatch: expected {expectedSha256}, got {actual}");
    }

    /// <summary>
    /// Extrage zip-ul într-un director de staging unic.
    /// </summary>
    public static string ExtractUpdate(string zipPath)
    {
        // A new GUID directory per run keeps earlier or concurrent extractions from mixing into
        // the verified set.
        var workDir = Path.Combine(Path.GetTempPath(), "rc-update-staging-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workDir);
        ZipFile.ExtractToDirectory(zipPath, workDir, overwriteFiles: true);
        return workDir;
    }

    /// <summary>
    /// Lansează Updater.exe, care copiază fișierele din staging după ce acest proces iese.
    /// Procesul curent iese prin Environment.Exit.
    /// </summary>
    public static void ApplyAndRestart(string stagingDir, Action? gracefulShutdown = null)
    {
        var appPath = Environment.ProcessPath ?? System.Reflection.Assembly.GetExecutingAssembly().Location;
        var appDir = Path.GetDirectoryName(appPath)!;
        var helper = Path.Combine(appDir, "Updater.exe");
        if (!File.Exists(helper))
            throw new FileNotFoundException("Updater.exe not found beside the application.");

        // The helper gets this process id, the staging folder and the executable path. The paths
        // are quoted to survive spaces.
        Process.Start(new ProcessStartInfo
        {
            FileName = helper,
            Arguments = $"{Environment.ProcessId} \"{stagingDir}\" \"{appPath}\"",
            UseShellExecute = false,
            CreateNoWindow = true
        });

        // Ieșire forțată după 3 secunde dacă gracefulShutdown nu termină.
        _ = Task.Run(async () =>
        {
            // This is a hard deadline: after 3 seconds the process exits even if gracefulShutdown
            // is still running or has hung.
            await Task.Delay(3000);
            Environment.Exit(0);
        });
        if (gracefulShutdown is not null)
        {
            // A throwing shutdown callback still ends in exit, so the helper is never left waiting
            // on a live process.
            try { gracefulShutdown(); } catch { Environment.Exit(0); }
        }
        else
        {
            Environment.Exit(0);
        }
    }

    /// <summary>
    /// This is best effort: every failure is swallowed, and null or missing paths are ignored.
    /// </summary>
    public static void CleanupTempFiles(string? zipPath, string? stagingDir)
    {
        try { if (!string.IsNullOrEmpty(zipPath) && File.Exists(zipPath)) File.Delete(zipPath); } catch { }
        try { if (!string.IsNullOrEmpty(stagingDir) && Directory.Exists(stagingDir)) Directory.Delete(stagingDir, true); } catch { }
    }

    private static string? GetString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static bool GetBool(JsonElement root, string name) =>
        root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    private static bool IsSha256Hex(string? s) =>
        s is { Length: 64 } && s.All(Uri.IsHexDigit);
}

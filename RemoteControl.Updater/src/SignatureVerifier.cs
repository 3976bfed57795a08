using System.Security.Cryptography;
using System.Text.Json;

namespace RemoteControl.Updater;

/// <summary>
/// Verificarea semnăturii publisher-ului pentru actualizări.
/// Artefactul semnat este doar <c>_manifest.json</c> (hash-urile fișierelor conținute);
/// fiecare fișier extras trebuie să corespundă manifestului. Cheia publică SPKI e fixată
/// în binar.
/// </summary>
public static class SignatureVerifier
{
    /// <summary>Cheia publică SPKI fixată; rotația cere o recompilare.</summary>
    public const string ProductPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEN4fuoqMFayRQTHz28qJxG6/s2XlGx1CBd84gRk/xnQ8+be87OdNjpV74/RSWAwHb0hr6DM5y3Ln2neAZlRolGg==";

    public const string ManifestName = "_manifest.json";
    public const string SignatureName = "_manifest.sig";

    /// <summary>
    /// Verifică semnătura manifestului + toate fișierele din staging.
    /// </summary>
    public static void Verify(string stagingDir, string publicKeySpkiBase64)
    {
        var manifestPath = Path.Combine(stagingDir, ManifestName);
        var sigPath = Path.Combine(stagingDir, SignatureName);
        if (!File.Exists(manifestPath) || !File.Exists(sigPath))
            throw new InvalidOperationException("Update is not signed (missing manifest/signature).");

        var manifestBytes = File.ReadAllBytes(manifestPath);
        var sigB64 = File.ReadAllText(sigPath).Trim();
        var sigBytes = Convert.FromBase64String(sigB64);

        using var ec = ECDsa.Create();
        // The key is hard-coded, so a compromised update server cannot substitute its own key.
        ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeySpkiBase64), out _);
        if (!ec.VerifyData(
                manifestBytes,
                sigBytes,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence))
        {
            throw new InvalidOperationException("Update signature is invalid (not signed by the publisher).");
        }

        // The signature covers the raw manifest bytes, so they are parsed only after verification.
        // The keys are relative paths using '/'.
        var manifest = JsonSerializer.Deserialize<Dictionary<string, string>>(manifestBytes)
            ?? throw new InvalidOperationException("Update manifest is unreadable.");
        // Prima trecere: FIECARE fisier din staging trebuie acoperit + hash-uit.
        var covered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.GetFiles(stagingDir, "*", SearchOption.AllDirectories))
        {
            // Separators are normalized to '/' so that Windows paths match the manifest keys.
            var rel = Path.GetRelativePath(stagingDir, file).Replace('\\', '/');
            // Only the root-level manifest and signature are exempt. Copies of them in subfolders
            // must be listed like any other file.
            if (rel == ManifestName || rel == SignatureName) continue;
            if (!manifest.TryGetValue(rel, out var expected))
                throw new InvalidOperationException($"Update contains an unsigned file: {rel}");
            var hash = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file)));
            // The manifest hash may use either hex case.
            if (!string.Equals(hash, expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Update file hash mismatch: {rel}");
            // Covered paths compare case-insensitively, which matches the lookup on Windows file
            // systems.
            covered.Add(rel);
        }

        // A doua trecere: orice fisier din manifest pe care prima trecere
        // nu l-a vazut inseamna o actualizare incompleta.
        foreach (var name in manifest.Keys)
        {
            // This catches files that were signed but dropped from the archive, so a partial set
            // is never applied.
            if (!covered.Contains(name))
                throw new InvalidOperationException($"Update is missing a signed file: {name}");
        }
    }
}

/*
 * Tests SignatureVerifier.Verify on a freshly signed folder holding a top-level and a nested file,
 * and on copies tampered in five ways, each of which must throw InvalidOperationException naming
 * its reason.
 */
using System.Security.Cryptography;

namespace RemoteControl.Updater.Tests;

public class SignatureVerifierTests
{
    /// <summary>
    /// One key shared by every test: it signs each set, and its public part is what Verify is given
    /// unless a case swaps it.
    /// </summary>
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// Verify takes the key as Base64 of the DER SubjectPublicKeyInfo.
    /// </summary>
    private static string PublicKey(ECDsa key) => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

    private static string SignedSet()
    {
        var dir = TestFiles.NewDir();
        Directory.CreateDirectory(Path.Combine(dir, "lib"));
        File.WriteAllText(Path.Combine(dir, "app.dll"), "app v2");
        File.WriteAllText(Path.Combine(dir, "lib", "plugin.dll"), "plugin v2");
        TestFiles.Sign(dir, Key);
        return dir;
    }

    [Fact]
    public void VerifyAcceptsASetSignedWithTheGivenKey() => SignatureVerifier.Verify(SignedSet(), PublicKey(Key));

    /// <summary>
    /// Paths in the reasons use forward slashes, matching the manifest keys that TestFiles.Sign
    /// writes.
    /// </summary>
    [Theory]
    [InlineData("changed file", "hash mismatch: app.dll")]
    [InlineData("extra file", "unsigned file: lib/extra.dll")]
    [InlineData("missing file", "missing a signed file: lib/plugin.dll")]
    [InlineData("other key", "signature is invalid")]
    [InlineData("no signature", "not signed")]
    public void VerifyRefusesTamperedSets(string tampering, string reason)
    {
        var dir = SignedSet();
        var key = PublicKey(Key);
        switch (tampering)
        {
            case "changed file": File.WriteAllText(Path.Combine(dir, "app.dll"), "evil"); break;
            case "extra file": File.WriteAllText(Path.Combine(dir, "lib", "extra.dll"), "evil"); break;
            case "missing file": File.Delete(Path.Combine(dir, "lib", "plugin.dll")); break;
            // The files stay intact but Verify gets another key's public part, so only the
            // signature check can fail.
            case "other key": using (var other = ECDsa.Create(ECCurve.NamedCurves.nistP256)) key = PublicKey(other); break;
            case "no signature": File.Delete(Path.Combine(dir, SignatureVerifier.SignatureName)); break;
        }

        var ex = Assert.Throws<InvalidOperationException>(() => SignatureVerifier.Verify(dir, key));
        Assert.Contains(reason, ex.Message);
    }
}

/*
 * Tests AutoUpdaterService and VersionHelper with temp folders and a fake HTTP handler instead of
 * a live server. Each service is built over an HttpClient wrapping a StubHandler, so the handler's
 * Requests list shows which URLs were asked for, and every answer is canned JSON from Answer. Zips
 * are made from real temp folders, so checksum, extraction and signature checks run on real files.
 * Check, download, checksum, extraction and cleanup are tested one by one, while
 * DownloadVerifyApplyAsync runs end to end only on inputs it must refuse.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;

namespace RemoteControl.Updater.Tests;

public class AutoUpdaterServiceTests
{
    /// <summary>
    /// A well-formed 64-digit lowercase hex checksum that the zips built in these tests don't
    /// match, so it passes for a valid answer but fails any comparison with a real zip's hash.
    /// </summary>
    private const string Sha = "9f86d081884c7d659a2feaa0c55ad015a3bf4f1b2b0b822cd15d6c15b0f00a08";

    /// <summary>
    /// hasUpdate is spliced in raw, so passing "\"true\"" makes it a JSON string instead of a
    /// boolean; the $$ raw literal keeps single braces as plain JSON.
    /// </summary>
    private static string Answer(string hasUpdate, string checksum) =>
        $$"""{"hasUpdate":{{hasUpdate}},"version":"1.2.0","changelog":"fixes","downloadUrl":"/files/p.zip","checksum":"{{checksum}}","mandatory":true}""";

    private static string ZipOf(string dir)
    {
        // Each zip goes into its own fresh folder, so it never sits inside the folder being zipped
        // and never meets an older update.zip.
        var zip = Path.Combine(TestFiles.NewDir(), "update.zip");
        ZipFile.CreateFromDirectory(dir, zip);
        return zip;
    }

    [Fact]
    public async Task CheckForUpdateSendsProductVersionOsAndReadsTheAnswer()
    {
        var handler = StubHandler.Status(HttpStatusCode.OK, Answer("true", Sha));
        // The product name holds a space so the asserted URL shows it escaped as %20.
        var svc = new AutoUpdaterService("https://updates.test/", "Remote Ctl", new HttpClient(handler));

        var info = await svc.CheckForUpdateAsync("1.0.0", "win");

        Assert.Equal(new UpdateInfo("1.2.0", "fixes", "/files/p.zip", Sha, true), info);
        // Shows the query order product, version, os, and that the path is joined to the base URL
        // without a doubled slash.
        Assert.Equal("https://updates.test/api/update/check?product=Remote%20Ctl&version=1.0.0&os=win",
                     handler.Requests.Single().AbsoluteUri);
    }

    /// <summary>
    /// Each row breaks one thing: hasUpdate as a string, a checksum of 8 instead of 64 hex digits,
    /// a plain http base, and a 500 status; each must give null rather than an exception.
    /// </summary>
    [Theory]
    [InlineData("https://updates.test", 200, "\"true\"", Sha)]
    [InlineData("https://updates.test", 200, "true", "9f86d081")]
    [InlineData("http://updates.test", 200, "true", Sha)]
    [InlineData("https://updates.test", 500, "true", Sha)]
    public async Task CheckForUpdateGivesNullForAnythingButAGoodHttpsAnswer(
        string apiBase, int status, string hasUpdate, string checksum)
    {
        var handler = StubHandler.Status((HttpStatusCode)status, Answer(hasUpdate, checksum));
        var svc = new AutoUpdaterService(apiBase, "p", new HttpClient(handler));

        Assert.Null(await svc.CheckForUpdateAsync("1.0.0"));
    }

    [Fact]
    public async Task DownloadJoinsRelativeUrlWritesWholeFileAndRefusesHttp()
    {
        // Random bytes, so the whole-file comparison catches any dropped or reordered chunk.
        var payload = RandomNumberGenerator.GetBytes(300_000);
        var handler = new StubHandler(_ => new HttpResponseMessage { Content = new ByteArrayContent(payload) });
        var svc = new AutoUpdaterService("https://updates.test/", "download-test", new HttpClient(handler));
        var progress = new ProgressLog();

        var path = await svc.DownloadUpdateAsync(new UpdateInfo("9.9.9", "", "/files/p.zip", Sha, false), progress);

        Assert.Equal("https://updates.test/files/p.zip", handler.Requests.Single().AbsoluteUri);
        Assert.Equal(payload, File.ReadAllBytes(path));
        Assert.Equal(100, progress.Values.Last());
        // An absolute http download URL is refused even though the base URL is https.
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.DownloadUpdateAsync(
            new UpdateInfo("9.9.9", "", "http://updates.test/files/p.zip", Sha, false), progress));
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.DownloadUpdateAsync(
            new UpdateInfo("9.9.9/win", "", "/files/p.zip", Sha, false), progress));
        // Neither refused download sent a request, so only the first one reached the handler.
        Assert.Single(handler.Requests);
    }

    [Fact]
    public void VerifyChecksumAcceptsEitherCaseAndExtractUnpacksIntoANewFolder()
    {
        var source = TestFiles.NewDir();
        File.WriteAllText(Path.Combine(source, "app.dll"), "v2");
        var zip = ZipOf(source);
        // The expected checksum has the same form as the server's: lowercase hex SHA-256 of the
        // whole zip.
        var sha = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(zip)));

        AutoUpdaterService.VerifyChecksum(zip, sha);
        AutoUpdaterService.VerifyChecksum(zip, sha.ToUpperInvariant());
        Assert.Throws<InvalidOperationException>(() => AutoUpdaterService.VerifyChecksum(zip, Sha));
        // A blank checksum must fail, not count as a match.
        Assert.Throws<InvalidOperationException>(() => AutoUpdaterService.VerifyChecksum(zip, " "));

        // Two extractions of one zip go to different folders, so a second run never writes into
        // the first.
        var first = AutoUpdaterService.ExtractUpdate(zip);
        var second = AutoUpdaterService.ExtractUpdate(zip);
        Assert.NotEqual(first, second);
        Assert.Equal("v2", File.ReadAllText(Path.Combine(first, "app.dll")));
    }

    [Fact]
    public async Task DownloadVerifyApplyRefusesForeignSignatureAndBadChecksum()
    {
        using var ownKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var source = TestFiles.NewDir();
        File.WriteAllText(Path.Combine(source, "app.dll"), "v2");
        // The set is signed with a freshly made key, not the publisher's, so the service must
        // refuse it even though its checksum is correct.
        TestFiles.Sign(source, ownKey);
        var zipBytes = File.ReadAllBytes(ZipOf(source));
        var handler = new StubHandler(_ => new HttpResponseMessage { Content = new ByteArrayContent(zipBytes) });
        var svc = new AutoUpdaterService("https://updates.test", "apply-test", new HttpClient(handler));
        var sha = Convert.ToHexStringLower(SHA256.HashData(zipBytes));

        // Applying would end this process, so reaching the asserts means nothing was applied.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            svc.DownloadVerifyApplyAsync(new UpdateInfo("9.9.9", "", "/files/u.zip", sha, false)));
        Assert.Contains("not signed by the publisher", refused.Message);

        // The zip is still signed with the foreign key, so getting a checksum error here shows the
        // checksum is checked before the signature.
        var mismatch = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            svc.DownloadVerifyApplyAsync(new UpdateInfo("9.9.9", "", "/files/u.zip", Sha, false)));
        Assert.StartsWith("Checksum mismatch", mismatch.Message);
    }

    [Fact]
    public void CleanupDeletesZipAndStagingAndIgnoresMissingPaths()
    {
        var staging = TestFiles.NewDir();
        var zip = Path.Combine(TestFiles.NewDir(), "update.zip");
        File.WriteAllText(zip, "zip");

        // Calling it twice and then with nulls shows that missing paths and null arguments are
        // skipped without an exception.
        AutoUpdaterService.CleanupTempFiles(zip, staging);
        AutoUpdaterService.CleanupTempFiles(zip, staging);
        AutoUpdaterService.CleanupTempFiles(null, null);

        Assert.False(File.Exists(zip));
        Assert.False(Directory.Exists(staging));
    }

    /// <summary>
    /// Expects the test assembly's version to read 2.3.1 once its build metadata is dropped.
    /// </summary>
    [Fact]
    public void GetCurrentVersionDropsBuildMetadata() =>
        Assert.Equal("2.3.1", VersionHelper.GetCurrentVersion(typeof(AutoUpdaterServiceTests).Assembly));
}

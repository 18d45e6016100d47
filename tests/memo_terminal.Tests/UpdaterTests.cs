/*
 * Checks that Updater.ParseInfo reads the version, url and sha256 of an update record and throws
 * on incomplete records. It also checks that VerifySha256Async accepts a file whose digest matches
 * and deletes a file whose digest does not.
 */
using System.Security.Cryptography;
using Xunit;

namespace memo_terminal.Tests;

public class UpdaterTests
{
    [Fact]
    public void ParsesVersionJson()
    {
        var sha = new string('a', 64);
        var i = Updater.ParseInfo($"{{\"version\":\"2.3.4\",\"url\":\"https://u.example/setup.exe\",\"notes\":\"새 기능\",\"sha256\":\"{sha}\"}}");
        Assert.Equal(new Version(2, 3, 4), i.Version);
        Assert.Equal("https://u.example/setup.exe", i.Url);
        Assert.Equal(sha, i.Sha256);
        // A record with a two-character sha256 and a url of "x" must be refused, not accepted with
        // a shortened hash.
        Assert.Throws<InvalidOperationException>(() => Updater.ParseInfo("{\"version\":\"2.3.4\",\"url\":\"x\",\"sha256\":\"12\"}"));
        // A record holding only a version, with no url or hash, is refused as well.
        Assert.Throws<InvalidOperationException>(() => Updater.ParseInfo("{\"version\":\"2.3.4\"}"));
    }

    [Fact]
    public async Task RejectsADownloadWhoseHashDiffers()
    {
        var f = Path.Combine(TestEnv.TempDir(), "setup.exe");
        File.WriteAllText(f, "installer");
        // BitConverter gives uppercase hex pairs joined by hyphens, so the hyphens are stripped
        // here and the next line lowercases the result to 64 lowercase hex characters.
        var good = BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(f))).Replace("-", "");
        await Updater.VerifySha256Async(f, good.ToLowerInvariant());
        Assert.True(File.Exists(f));
        await Assert.ThrowsAsync<InvalidDataException>(() => Updater.VerifySha256Async(f, new string('0', 64)));
        Assert.False(File.Exists(f));   // a file that fails the check is not left to run
    }
}

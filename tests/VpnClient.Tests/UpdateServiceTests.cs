/*
 * Tests update-manifest parsing and installer download. Latest builds manifest JSON with a windows
 * entry whose version, URL and checksum can each be overridden.
 */
using System.Security.Cryptography;
using Xunit;

namespace VpnClient.Tests;

public class UpdateServiceTests
{
    /// <summary>
    /// 64 hex characters, the length of a SHA-256 digest written in hex.
    /// </summary>
    private static readonly string Sha = new('a', 64);

    private static string Latest(string version = "1.2.0", string url = "https://garvebex.vip/app/VelroVia-Setup-1.2.0.exe", string sha = "")
        => $$$"""{"windows":{"version":"{{{version}}}","url":"{{{url}}}","sha256":"{{{(sha.Length > 0 ? sha : Sha)}}}","notes":"Исправления","mandatory":true}}""";

    [Fact]
    public void ParseLatest_TakesOnlyNewerInstallerFromAllowedHost()
    {
        var current = new Version(1, 0, 0);
        var info = UpdateService.ParseLatest(Latest(), current);
        Assert.NotNull(info);
        Assert.Equal("1.2.0", info.Version);
        Assert.True(info.Mandatory);

        // Each case gives null: an equal version, a foreign host, a file name that is not the
        // installer name, or a checksum that is too short.
        Assert.Null(UpdateService.ParseLatest(Latest(version: "1.0.0"), current));
        Assert.Null(UpdateService.ParseLatest(Latest(url: "https://evil.example/app/VelroVia-Setup-1.2.0.exe"), current));
        Assert.Null(UpdateService.ParseLatest(Latest(url: "https://garvebex.vip/app/other.exe"), current));
        Assert.Null(UpdateService.ParseLatest(Latest(sha: "1234"), current));
    }

    [Fact]
    public async Task DownloadAsync_KeepsFileOnlyWhenChecksumMatches()
    {
        var payload = RandomNumberGenerator.GetBytes(200_000);
        using var server = new TestData.Loopback(c => c.Response.OutputStream.Write(payload));
        var url = server.Url + "app/VelroVia-Setup-9.9.1.exe";
        var sha = Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant();

        // The downloaded file is kept only when its SHA-256 equals the given lowercase hex value.
        var path = await UpdateService.DownloadAsync(new UpdateInfo("9.9.1", url, sha, "", false), null);
        Assert.Equal(payload, File.ReadAllBytes(path));
        File.Delete(path);

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            UpdateService.DownloadAsync(new UpdateInfo("9.9.1", url, new string('0', 64), "", false), null));
        // On a mismatch, DownloadAsync throws InvalidOperationException and leaves neither the
        // file nor its .part temporary behind.
        Assert.False(File.Exists(path));
        Assert.False(File.Exists(path + ".part"));
    }
}

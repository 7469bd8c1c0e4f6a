/*
 * Checks the update path: UpdateManifestParser picks a platform block under loosely spelled keys
 * and refuses manifests it cannot use, AppVersion compares versions and converts numeric codes,
 * UpdateThrottle limits startup checks, and UpdateClient reads a manifest from a file URI and
 * checks each download's hash and size before keeping it.
 */
using System.Security.Cryptography;
using DralaDor.Api.Update;
using DralaDor.Core.Models;

namespace DralaDor.Tests;

public class UpdateTests
{
    [Fact]
    public void Manifest_reads_the_windows_block_in_any_key_spelling()
    {
        // The Win-X64 block is chosen over the mac block, and the trailing comma is tolerated.
        // versionCode 10203 becomes "1.2.3" (1·10000 + 2·100 + 3).
        var info = UpdateManifestParser.Parse("""
            { "platforms": { "mac": {"version":"5.0.0"},
              "Win-X64": { "versionCode": 10203, "Download-URL": "setup.exe", "SHA256": "sha256:ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789",
                           "size": "42", "notes": ["修复", "优化"], "minSupportedVersion": 100, "force": "true" } }, }
            """, new Uri("https://dl.example/v1/app-version.json"));
        Assert.Equal("1.2.3", info.LatestVersion);
        // The relative URL is resolved against the manifest's own address.
        Assert.Equal(new Uri("https://dl.example/v1/setup.exe"), info.DownloadUrl);
        // The "sha256:" prefix is removed and the hex is lowercased.
        Assert.Equal("abcdef0123456789abcdef0123456789abcdef0123456789abcdef0123456789", info.Sha256);
        // The size is read from the string "42".
        Assert.Equal(42, info.Size);
        // A list of notes becomes one bullet line per note.
        Assert.Equal("• 修复\n• 优化", info.ReleaseNotes);
        Assert.True(info.IsUpdateFor("1.2.2"));
        Assert.False(info.IsUpdateFor("1.2.3"));
        // 0.0.99 is below the minimum code 100, which is 0.1.0. At 1.0.0 the update is forced
        // because force is set and a newer version exists.
        Assert.True(info.IsForcedFor("0.0.99"));
        Assert.True(info.IsForcedFor("1.0.0"));          // force + 有更新
        Assert.False(info.IsForcedFor("1.2.3"));

        // A manifest with fields at the root also parses. A hash that is not 64 hex characters
        // becomes null, the "zh" note is chosen, and the "v" prefix is kept as written.
        var root = UpdateManifestParser.Parse("""{"version":"v0.2.0","url":"https://x/s.exe","sha256":"short","notes":{"en":"E","zh":"中"}}""");
        Assert.Null(root.Sha256);
        Assert.Equal("中", root.ReleaseNotes);
        Assert.Equal("v0.2.0", root.LatestVersion);
    }

    [Theory]
    [InlineData("""{"windows":{"url":"https://x/s.exe"}}""")]
    [InlineData("""{"windows":{"version":"1.0.0"}}""")]
    [InlineData("""{"version":"1.0.0","url":"ftp://x/s.exe"}""")]
    [InlineData("[1]")]
    [InlineData("{nope")]
    public void Manifest_without_a_version_or_a_usable_url_is_refused(string json)
        => Assert.Throws<UpdateException>(() => UpdateManifestParser.Parse(json));

    [Fact]
    public void Versions_compare_and_convert()
    {
        // A leading "v" and build metadata are ignored. A prerelease sorts below its release, and
        // numeric parts compare as numbers, so 10 is greater than 9.
        Assert.Equal(0, AppVersion.Compare("v1.2", "1.2.0+build7"));
        Assert.Equal(-1, AppVersion.Compare("1.2.0-beta", "1.2.0"));
        Assert.Equal(1, AppVersion.Compare("1.10.0", "1.9.9"));
        Assert.Equal(-1, AppVersion.Compare("1.0.0-alpha", "1.0.0-beta"));
        // 0·10000 + 2·100 + 9 = 209. Text that is not numeric has no code.
        Assert.Equal(209, AppVersion.ToCode("0.2.9"));
        Assert.Null(AppVersion.ToCode("x.y"));
        Assert.Equal("0.2.9", AppVersion.FromCode(209));
    }

    [Fact]
    public void Startup_check_is_throttled_to_once_a_day()
    {
        var now = new DateTimeOffset(2026, 1, 2, 12, 0, 0, TimeSpan.Zero);
        Assert.True(UpdateThrottle.ShouldCheck(null, now));
        Assert.True(UpdateThrottle.ShouldCheck("garbage", now));
        // Less than 24 hours since the last check means no check, while exactly 24 hours or an
        // unreadable value means check.
        Assert.False(UpdateThrottle.ShouldCheck(UpdateThrottle.Format(now.AddHours(-23)), now));
        Assert.True(UpdateThrottle.ShouldCheck(UpdateThrottle.Format(now.AddHours(-24)), now));
        Assert.True(UpdateThrottle.ShouldCheck(UpdateThrottle.Format(now.AddHours(2)), now));   // 时钟被拨慢
    }

    [Fact]
    public async Task Client_reads_a_file_manifest_and_verifies_the_download()
    {
        using var dir = new TempDir();
        var bytes = "MZ installer"u8.ToArray();
        var installer = Path.Combine(dir.Path, "src.bin");
        File.WriteAllBytes(installer, bytes);
        var sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        var manifest = Path.Combine(dir.Path, "app-version.json");
        // The $$ raw string keeps the JSON braces literal, and {{…}} inserts the file URI, hash
        // and size.
        File.WriteAllText(manifest, $$"""{"windows":{"version":"0.2.0","url":"{{new Uri(installer)}}","sha256":"{{sha}}","size":{{bytes.Length}}} }""");

        var client = new UpdateClient(new HttpClient(), Region.China, new Uri(manifest));
        var info = await client.GetManifestAsync();
        Assert.True(info.IsUpdateFor("0.1.0"));
        var got = await client.DownloadAsync(info, Path.Combine(dir.Path, "out"));
        // The saved file is named from the version, not from the source file's name.
        Assert.Equal("OpenDoremi-Setup-0.2.0-x64.exe", Path.GetFileName(got));
        Assert.Equal(bytes, File.ReadAllBytes(got));

        // A hash that does not match the bytes fails with a message naming SHA256.
        var wrongSha = UpdateManifestParser.Parse($$"""{"version":"0.2.0","url":"{{new Uri(installer)}}","sha256":"{{new string('0', 64)}}"}""");
        var e = await Assert.ThrowsAsync<UpdateException>(() => client.DownloadAsync(wrongSha, Path.Combine(dir.Path, "bad")));
        Assert.Contains("SHA256", e.Message);
        var wrongSize = UpdateManifestParser.Parse($$"""{"version":"0.2.0","url":"{{new Uri(installer)}}","sha256":"{{sha}}","size":3}""");
        e = await Assert.ThrowsAsync<UpdateException>(() => client.DownloadAsync(wrongSize, Path.Combine(dir.Path, "bad")));
        Assert.Contains("大小", e.Message);
        // Neither failed download leaves a file behind.
        Assert.Empty(Directory.GetFiles(Path.Combine(dir.Path, "bad")));
        var noSha = UpdateManifestParser.Parse($$"""{"version":"0.2.0","url":"{{new Uri(installer)}}"}""");
        // A manifest without a hash is refused for download.
        await Assert.ThrowsAsync<UpdateException>(() => client.DownloadAsync(noSha, dir.Path));

        var notFound = FakeHandler.Json("{}", System.Net.HttpStatusCode.NotFound);
        var web = new UpdateClient(new HttpClient(new FakeHandler(_ => notFound)), Region.China, new Uri(manifest));
        var remote = UpdateManifestParser.Parse($$"""{"version":"0.2.0","url":"http://upd.test/a.exe","sha256":"{{sha}}"}""");
        // An HTTP 404 becomes an UpdateException whose message contains the status.
        e = await Assert.ThrowsAsync<UpdateException>(() => web.DownloadAsync(remote, Path.Combine(dir.Path, "web")));
        Assert.Contains("404", e.Message);
        await Assert.ThrowsAsync<ObjectDisposedException>(() => notFound.Content.ReadAsStringAsync());   // 失败的答复也已释放
    }
}

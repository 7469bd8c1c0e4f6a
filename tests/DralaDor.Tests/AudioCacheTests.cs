using System.Net;
using DralaDor.Core.Models;
using DralaDor.Playback;

namespace DralaDor.Tests;

public class AudioCacheTests
{
    static Song S(string id) => new() { Id = id, Mp3Url = $"http://a.test/{id}.mp3" };

    [Fact]
    public async Task Prefetch_then_hit_and_trim_to_the_byte_budget()
    {
        using var dir = new TempDir();
        // A leftover .part file from an earlier run must be removed when the cache is constructed.
        File.WriteAllText(Path.Combine(dir.Path, "old.mp3.part"), "half");
        var h = new FakeHandler(r => r.RequestUri!.AbsolutePath == "/bad.mp3"
            ? new HttpResponseMessage(HttpStatusCode.NotFound)
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[10]) });
        var cache = new AudioCache(new HttpClient(h), dir.Path, 25);
        Assert.Empty(Directory.GetFiles(dir.Path, "*.part"));

        Assert.Null(cache.TryGet(S("a")));
        await cache.PrefetchAsync(S("a"));
        var a = cache.TryGet(S("a"));
        Assert.Equal(10, new FileInfo(a!).Length);
        await cache.PrefetchAsync(S("a"));                       // 命中不再下载
        Assert.Single(h.Urls);

        // Backdating the access time makes a the least recently used file, whatever access-time
        // resolution the file system has.
        File.SetLastAccessTimeUtc(a!, DateTime.UtcNow.AddHours(-1));
        await cache.PrefetchAsync(S("b"));
        await cache.PrefetchAsync(S("c"));                       // 30 字节 > 25：最久未访问的 a 被删
        Assert.Null(cache.TryGet(S("a")));
        Assert.NotNull(cache.TryGet(S("b")));
        Assert.NotNull(cache.TryGet(S("c")));

        await cache.PrefetchAsync(S("bad"));
        // A song with no Mp3Url must neither throw nor send a request.
        await cache.PrefetchAsync(new Song { Id = "none" });
        Assert.Null(cache.TryGet(S("bad")));
        Assert.Contains("bad", File.ReadAllText(Path.Combine(dir.Path, "prefetch-errors.log")));
        Assert.Empty(Directory.GetFiles(dir.Path, "*.part"));
    }
}

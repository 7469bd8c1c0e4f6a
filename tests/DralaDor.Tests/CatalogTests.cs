using System.Net;
using DralaDor.Api;
using DralaDor.Core;
using DralaDor.Core.Models;

namespace DralaDor.Tests;

public class CatalogTests
{
    const string CatalogJson = """
        {"version":"7","count":2,"songs":[
          {"id":"a","title":"晴天","singer":"甲","duration_sec":200,"lyrics_url":"http://x/a.json","lyrics_lrc_url":"http://x/a.lrc"},
          {"id":"b","title":"雨","singer":"乙","has_mv":true,"mv_url":"https://v/b.m3u8","mv_qualities":[720,360,360,0]}]}
        """;

    [Fact]
    public async Task Load_falls_over_to_the_other_region_then_lists_songs()
    {
        // The China endpoint throws, so the client retries overseas and keeps that as its active
        // region.
        var h = new FakeHandler(r => r.RequestUri == CatalogEndpoints.China
            ? throw new HttpRequestException("down") : FakeHandler.Json(CatalogJson));
        var c = new CatalogClient(new HttpClient(h), Region.China);

        var cat = await c.GetCatalogAsync();

        Assert.Equal(new[] { CatalogEndpoints.China.ToString(), CatalogEndpoints.Overseas.ToString() }, h.Urls);
        Assert.Equal(Region.Overseas, c.ActiveRegion);
        Assert.Equal(new[] { "晴天", "雨" }, cat.Songs.Select(s => s.Title));
        Assert.Equal(200, cat.Songs[0].DurationSec);
        // 扁平 MV 字段合成有效 MV
        var mv = cat.Songs[1].EffectiveMv!;
        Assert.Equal("https://v/b.m3u8", mv.HlsUrl);
        // The qualities [720,360,360,0] become distinct heights in ascending order, and 0 is
        // dropped.
        Assert.Equal(new[] { 360, 720 }, mv.Variants.Select(v => v.Height));
        Assert.False(cat.Songs[0].HasMv);
    }

    [Fact]
    public async Task Load_fails_when_both_regions_fail_and_the_override_is_the_only_address()
    {
        var down = new FakeHandler(_ => new HttpResponseMessage(HttpStatusCode.BadGateway));
        // With both regions failing, exactly one request goes to each region, then
        // InvalidOperationException is thrown.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new CatalogClient(new HttpClient(down), Region.Overseas).GetCatalogAsync());
        Assert.Equal(2, down.Urls.Count);

        var over = new FakeHandler(_ => FakeHandler.Json(CatalogJson));
        // An override URL replaces both region endpoints, so only it is requested.
        var cat = await new CatalogClient(new HttpClient(over), Region.China, new Uri("http://127.0.0.1:1/c.json")).GetCatalogAsync();
        Assert.Equal(2, cat.Songs.Count);
        Assert.Equal(new[] { "http://127.0.0.1:1/c.json" }, over.Urls);
    }

    [Fact]
    public async Task Lyrics_json_first_then_lrc_then_nothing()
    {
        var song = new Song { LyricsUrl = "http://x/a.json", LyricsLrcUrl = "http://x/a.lrc" };
        var json = new FakeHandler(_ => FakeHandler.Json("""{"lines":[{"t":2,"text":"二"},{"t":1,"text":"一"}]}"""));
        Assert.Equal(new[] { "一", "二" }, (await new CatalogClient(new HttpClient(json), Region.China).GetLyricsAsync(song)).Select(l => l.Text));

        // A 404 on the .json lyrics makes the client try the .lrc URL.
        var lrc = new FakeHandler(r => r.RequestUri!.AbsolutePath.EndsWith(".json")
            ? new HttpResponseMessage(HttpStatusCode.NotFound) : FakeHandler.Json("[00:01.50]甲\n"));
        var lines = await new CatalogClient(new HttpClient(lrc), Region.China).GetLyricsAsync(song);
        Assert.Equal(new LyricLine(1.5, "甲"), Assert.Single(lines));

        var none = new FakeHandler(_ => new HttpResponseMessage(HttpStatusCode.NotFound));
        Assert.Empty(await new CatalogClient(new HttpClient(none), Region.China).GetLyricsAsync(song));
    }

    [Fact]
    public void Lrc_parses_every_tag_form_and_skips_metadata()
    {
        // [00:01:25] reads as 1.25 s and [01:02.5] as 62.5 s. A line with two tags yields two
        // entries. Output is sorted by time, and metadata and untagged lines are dropped.
        var lines = LyricsParser.ParseLrc("[ar:某人]\r\n[00:03]三\n[01:02.5][00:01:25]重复\n无标签\n[00:02.345]二");
        Assert.Equal(new[] { 1.25, 2.345, 3, 62.5 }, lines.Select(l => l.Time));
        Assert.Equal(new[] { "重复", "二", "三", "重复" }, lines.Select(l => l.Text));
    }

    [Fact]
    public void Json_lyrics_drop_negative_times_and_FindLineIndex_follows_playback()
    {
        // The key "Lines" is accepted in this casing, a missing text becomes "", and a negative
        // time drops the line.
        var lines = LyricsParser.ParseJson("""{"Lines":[{"t":5,"text":"b"},{"t":-1,"text":"x"},{"t":1}]}""");
        Assert.Equal(new[] { (1.0, ""), (5.0, "b") }, lines.Select(l => (l.Time, l.Text)));
        // The index is that of the last line at or before the position. It is -1 before the first
        // line or when there are no lines.
        Assert.Equal(-1, LyricsParser.FindLineIndex(lines, 0.5));
        Assert.Equal(0, LyricsParser.FindLineIndex(lines, 1));
        Assert.Equal(0, LyricsParser.FindLineIndex(lines, 4.9));
        Assert.Equal(1, LyricsParser.FindLineIndex(lines, 100));
        Assert.Equal(-1, LyricsParser.FindLineIndex(Array.Empty<LyricLine>(), 3));
    }
}

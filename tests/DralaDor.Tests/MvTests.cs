/*
 * Checks that MvParser turns loosely shaped video JSON into one MvInfo with sorted variants, and
 * that MvQualityPolicy parses quality names and picks bitrate tiers that stay at or below 480p.
 */
using System.Text.Json;
using DralaDor.Api;
using DralaDor.Core.Models;

namespace DralaDor.Tests;

public class MvTests
{
    /// <summary>
    /// Parses a JSON text and hands its root element to MvParser.
    /// </summary>
    static MvInfo? Parse(string json) => MvParser.Parse(JsonDocument.Parse(json).RootElement);

    [Fact]
    public void Parser_normalises_mixed_shapes()
    {
        // A bare string becomes the HLS or MP4 URL according to its extension.
        Assert.Equal("https://v/a.m3u8", Parse("\"https://v/a.m3u8\"")!.HlsUrl);
        Assert.Equal("https://v/a.mp4", Parse("\"https://v/a.mp4\"")!.Mp4Url);
        // A URL that is not http or https yields no result, as does an object with no video URL.
        Assert.Null(Parse("\"ftp://v/a.mp4\""));
        Assert.Null(Parse("""{"poster":"https://p"}"""));

        var mv = Parse("""
            {"HLS-URL":"https://v/m.m3u8","mp4":"javascript:x","duration_sec":"12.5",
             "renditions":[{"resolution":"640x360","bitrate":800},{"label":"480p","bandwidth":1200000,"avg_bandwidth":900000},
                           720,{"name":"junk"},{"height":360,"bps":500000}]}
            """)!;
        // "javascript:x" is refused, while the HLS URL from the same object is kept.
        Assert.Null(mv.Mp4Url);
        Assert.Equal(12.5, mv.Duration);
        // Variants come out sorted by height, then by bandwidth. The bare 720 becomes a variant
        // with bandwidth 0, the entry with only a name is dropped, and the test expects
        // "bitrate":800 to come out as 800000.
        Assert.Equal(new[] { (360, 500000L), (360, 800000L), (480, 1200000L), (720, 0L) }, mv.Variants.Select(v => (v.Height, v.Bandwidth)));
        Assert.Equal(640, mv.Variants[1].Width);
        Assert.Equal(900000, mv.Variants[2].AverageBandwidth);

        // 结构化 mv 优先于扁平字段
        var song = JsonSerializer.Deserialize<Song>("""{"mv":{"mp4_url":"https://v/s.mp4"},"has_mv":true,"mv_url":"https://v/flat.m3u8"}""", CatalogClient.JsonOpts)!;
        Assert.Equal("https://v/s.mp4", song.EffectiveMv!.Mp4Url);
        // FromFlat returns null when the flag is false or the URL cannot be used.
        Assert.Null(MvParser.FromFlat(false, "https://v/a.m3u8", null, null, null, null));
        Assert.Null(MvParser.FromFlat(true, "nope", null, null, null, null));
    }

    [Fact]
    public void Quality_policy_never_goes_past_480p()
    {
        Assert.Equal(MvQuality.P360, MvQualityPolicy.Parse("1080p"));
        Assert.Equal(MvQuality.Auto, MvQualityPolicy.Parse(" 自动 "));
        Assert.Equal("480p", MvQualityPolicy.Format(MvQualityPolicy.Parse("480")));

        uint[] tiers = [3_500_000, 500_000, 1_200_000, 2_500_000];
        var none = new List<MvVariant>();
        // Each tuple is the policy's full expected answer for one quality on the same tier list.
        // An empty tier list yields 0 and two nulls.
        Assert.Equal((500_000u, (uint?)null, (uint?)500_000), MvQualityPolicy.Bitrates(tiers, none, MvQuality.P360));
        Assert.Equal((1_200_000u, (uint?)1_200_000, (uint?)1_200_000), MvQualityPolicy.Bitrates(tiers, none, MvQuality.P480));
        Assert.Equal((500_000u, (uint?)null, (uint?)1_200_000), MvQualityPolicy.Bitrates(tiers, none, MvQuality.Auto));
        Assert.Equal((0u, (uint?)null, (uint?)null), MvQualityPolicy.Bitrates([], none, MvQuality.Auto));

        // 变体表按码率就近给出高度
        var variants = new List<MvVariant> { new() { Height = 1080, Bandwidth = 600_000 } };
        // 500 000 is nearest to the 600 000 variant, so its height 1080 is reported.
        Assert.Equal(1080, MvQualityPolicy.HeightFor(500_000, tiers, variants));
        Assert.Equal((600_000u, (uint?)null, (uint?)600_000), MvQualityPolicy.Bitrates([600_000, 9_000_000], variants, MvQuality.P360));
    }
}

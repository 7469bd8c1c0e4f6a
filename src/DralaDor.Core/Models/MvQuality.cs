/*
 * Keeps MV playback at standard definition by turning a quality setting into bitrate bounds.
 * Parse, Format and Label convert between setting text, enum value and display text. Bitrates
 * takes a manifest's bitrates and asks HeightFor to estimate each one's height. It then returns
 * the initial, minimum and maximum bitrate for the chosen quality.
 */
using DralaDor.Core.Models;

namespace DralaDor.Core.Models;

/// <summary>
/// MV 画质策略：无论点哪里，都只跟「当前质量」走。
/// </summary>
public enum MvQuality
{
    Auto,
    P360,
    P480,
}

public static class MvQualityPolicy
{
    /// <summary>360p 与 480p 都是标清，酒馆明确「只需要标清就好，不要更高分辨率」。</summary>
    public const int MaxHeight = 480;

    public static MvQuality Default => MvQuality.P360;

    /// <summary>
    /// Unknown, empty or null text falls back to 360p, and Parse(Format(q)) returns q for each
    /// value.
    /// </summary>
    public static MvQuality Parse(string? s) => s?.Trim().ToLowerInvariant() switch
    {
        "auto" or "自动" => MvQuality.Auto,
        "480" or "480p" => MvQuality.P480,
        _ => MvQuality.P360,
    };

    public static string Format(MvQuality q) => q switch
    {
        MvQuality.Auto => "auto",
        MvQuality.P480 => "480p",
        _ => "360p",
    };

    public static string Label(MvQuality q) => q switch
    {
        MvQuality.Auto => "自动",
        MvQuality.P480 => "标清 480p",
        _ => "流畅 360p",
    };

    /// <summary>码率 → 清晰度高度（启发式）。</summary>
    public static int HeightFor(uint bitrate, IReadOnlyList<uint> available, IReadOnlyList<MvVariant> variants)
    {
        // Picks the variant whose bandwidth or average bandwidth is closest to the bitrate. Only
        // when no variant has a bandwidth do the thresholds apply; for example 1200000 maps to
        // 480.
        var match = variants.Where(v => v.Bandwidth > 0)
            .OrderBy(v => Math.Min(Math.Abs(v.Bandwidth - bitrate),
                v.AverageBandwidth is { } a ? Math.Abs(a - bitrate) : long.MaxValue))
            .FirstOrDefault();
        if (match != null) return match.Height;
        if (bitrate <= 800_000) return 360;
        if (bitrate <= 1_500_000) return 480;
        if (bitrate <= 3_000_000) return 720;
        return 1080;
    }

    /// <summary>把总清单码率映射为 (初始码率, 最低码率, 最高码率)。</summary>
    public static (uint init, uint? min, uint? max) Bitrates(
        IReadOnlyList<uint> available, IReadOnlyList<MvVariant> variants, MvQuality q)
    {
        var tiers = available.Distinct().Order().ToList();
        // An empty manifest gives an initial bitrate of 0 and no bounds.
        if (tiers.Count == 0) return (0, null, null);

        var allowed = tiers.Where(b => HeightFor(b, tiers, variants) <= MaxHeight).ToList();
        // If every tier estimates above 480, the lowest tier is kept, so allowed is never empty.
        if (allowed.Count == 0) allowed.Add(tiers[0]);

        // best is the highest allowed tier estimated at 360 or lower, else the lowest allowed
        // tier. For example, tiers 600k, 1200k and 2500k with no variant bandwidths give allowed
        // 600k and 1200k, best 600k and hi 1200k.
        uint best = allowed.Where(b => HeightFor(b, tiers, variants) <= 360).DefaultIfEmpty(allowed[0]).Max();
        uint hi = allowed.Max();

        // With those numbers, Auto gives (600k, none, 1200k), P480 pins all three bounds to 1200k,
        // and 360p gives (600k, none, 600k).
        return q switch
        {
            MvQuality.Auto => (best, null, hi),
            MvQuality.P480 => (hi, hi, hi),
            _ => (best, null, best),
        };
    }
}

/*
 * Turns mixed MV payloads into one MvInfo. A bare URL string becomes an HLS or MP4 link, depending
 * on whether it contains ".m3u8". An object is searched under several alias keys for URLs, poster,
 * duration and a variant list. Every top-level URL must be absolute http or https. FromFlat builds
 * the same model from separate fields, and both paths return null unless an HLS or MP4 URL
 * survives.
 */
using System.Globalization;
using System.Text.Json;
using DralaDor.Core.Models;

namespace DralaDor.Core.Models;

/// <summary>
/// 后端实际输出（FusionMvUrlResult / siteMvInfo）是 "混合" 的：URL 可以是
/// 裸字符串，也可以是 {url: "..."}；清晰度可以是裸数字，也可以是 {name,width,height}。
/// 这里把这些形态全部归一成同一个模型。
/// </summary>
public static class MvParser
{
    /// <summary>
    /// For example "hls_url" and "HLS-Url" both become "hlsurl", so the alias keys passed to Get
    /// must already be in this form.
    /// </summary>
    static string Norm(string k) => k.Replace("_", "").Replace("-", "").ToLowerInvariant();

    /// <summary>
    /// Keys are tried in the order given, so an earlier alias wins even if its property comes later
    /// in the object. Null or undefined values count as absent, letting the search fall through to
    /// the next alias.
    /// </summary>
    static JsonElement? Get(JsonElement o, params string[] keys)
    {
        foreach (var k in keys)
        {
            foreach (var p in o.EnumerateObject())
            {
                if (Norm(p.Name) == k && p.Value.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null))
                    return p.Value;
            }
        }
        return null;
    }

    static string? Str(JsonElement o, params string[] keys)
    {
        // If the first matching value is present but not a string, such as a nested object, the
        // result is null; no later alias is tried.
        if (Get(o, keys) is { ValueKind: JsonValueKind.String } e) return e.GetString();
        return null;
    }

    static double? Num(JsonElement? e)
    {
        if (e is not { } v) return null;
        if (v.ValueKind == JsonValueKind.Number) return v.GetDouble();
        // Numeric strings are parsed with the invariant culture, so "12.5" reads the same on every
        // machine.
        if (v.ValueKind == JsonValueKind.String &&
            double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
            return d;
        return null;
    }

    /// <summary>解析为绝对地址；非 http/https 一律拒收。</summary>
    public static string? Abs(string? url)
    {
        var s = url?.Trim();
        if (!Uri.TryCreate(s, UriKind.Absolute, out var u)) return null;
        // Other schemes and relative paths give null. The Uri's string form is returned, not the
        // trimmed input.
        return u.Scheme is "http" or "https" ? u.ToString() : null;
    }

    public static MvInfo? Parse(JsonElement e)
    {
        if (e.ValueKind == JsonValueKind.String)
        {
            var u = Abs(e.GetString());
            if (u is null) return null;
            return u.Contains(".m3u8", StringComparison.OrdinalIgnoreCase)
                ? new MvInfo { HlsUrl = u } : new MvInfo { Mp4Url = u };
        }
        if (e.ValueKind != JsonValueKind.Object) return null;

        var info = new MvInfo
        {
            HlsUrl = Abs(Str(e, "hlsurl", "hls", "m3u8", "masterurl", "mvurl")),
            Mp4Url = Abs(Str(e, "mp4url", "mp4", "fallbackurl", "mvmp4url")),
            Poster = Abs(Str(e, "poster", "posterurl", "mvposter")),
        };
        var dur = Num(Get(e, "duration", "durationsec", "mvdurationsec"));
        // A missing, zero or negative duration becomes null, because a comparison with null is
        // false.
        info.Duration = (dur > 0) ? dur : null;

        if (Get(e, "variants", "renditions", "qualities") is { ValueKind: JsonValueKind.Array } arr)
            foreach (var it in arr.EnumerateArray())
                if (ParseVariant(it) is { } v) info.Variants.Add(v);

        // Orders by height, with bandwidth breaking ties. For example 480p@800k, 360p@1200k,
        // 360p@600k becomes 360p@600k, 360p@1200k, 480p@800k.
        info.Variants.Sort((a, b) => a.Height == b.Height
            ? a.Bandwidth.CompareTo(b.Bandwidth) : a.Height.CompareTo(b.Height));

        // A poster or variants alone are not enough; without a playable URL the whole result is
        // null.
        return (info.HlsUrl is null && info.Mp4Url is null) ? null : info;
    }

    static long Bw(double? t)
    {
        if (t is not { } b || b <= 0) return 0;
        // Values under 20000 are treated as kilobits, so 1500 becomes 1500000 while 1500000 is
        // kept as is. Missing or non-positive values give 0.
        return b < 20000 ? (long)(b * 1000) : (long)b;
    }

    static MvVariant? ParseVariant(JsonElement v)
    {
        if (v.ValueKind == JsonValueKind.Number)
            return new MvVariant { Height = v.GetInt32(), Label = $"{v.GetInt32()}p" };
        if (v.ValueKind != JsonValueKind.Object) return null;

        var label = Str(v, "label", "name") ?? "";
        int h = (int)Num(Get(v, "height")).GetValueOrDefault();
        int? w = Num(Get(v, "width")) is { } wd ? (int)wd : null;

        // Falls back to a "WxH" resolution string; for example "854x480" gives height 480 and
        // width 854. The width is replaced only when the first part parses.
        if (h <= 0)
        {
            var res = Str(v, "resolution");
            if (res != null)
            {
                var sp = res.Split('x', 'X');
                if (sp.Length == 2 && int.TryParse(sp[1], out var rh))
                {
                    h = rh;
                    if (int.TryParse(sp[0], out var rw)) w = rw;
                }
            }
        }
        // As a last fallback the label is read, so "720p" gives 720. A variant whose height is
        // still not positive is dropped.
        if (h <= 0)
        {
            var m = label.TrimEnd('p', 'P');
            if (int.TryParse(m, out var lh)) h = lh;
        }
        if (h <= 0) return null;

        return new MvVariant
        {
            Label = label.Length > 0 ? label : $"{h}p",
            Height = h,
            Width = w,
            Bandwidth = Bw(Num(Get(v, "bandwidth", "bitrate", "bps"))),
            AverageBandwidth = Bw(Num(Get(v, "averagebandwidth", "avgbandwidth"))) is var ab && ab > 0 ? ab : null,
            Url = Str(v, "url", "uri", "playlist"),
        };
    }

    public static MvInfo? FromFlat(bool? hasMv, string? mvUrl, string? mp4Url, string? poster,
        double? duration, IEnumerable<int>? qualities)
    {
        // Only an explicit true goes on; null or false means no MV.
        if (hasMv != true) return null;
        var info = new MvInfo
        {
            HlsUrl = Abs(mvUrl),
            Mp4Url = Abs(mp4Url),
            Poster = Abs(poster),
            Duration = duration > 0 ? duration : null,
        };
        if (qualities != null)
            foreach (var q in qualities.Where(q => q > 0).Distinct().OrderBy(q => q))
                info.Variants.Add(new MvVariant { Height = q, Label = $"{q}p" });
        return (info.HlsUrl is null && info.Mp4Url is null) ? null : info;
    }
}

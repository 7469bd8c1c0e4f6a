/*
 * Parses and compares version strings such as "v1.2.3-rc+5", and converts them to and from integer
 * codes. Parse removes the prefix, build metadata and pre-release tag and then reads the numeric
 * segments. Compare, TryParse and ToCode all build on Parse.
 */
using System.Globalization;

namespace DralaDor.Api.Update;

/// <summary>语义版本比较与版本码换算（X.Y.Z -> X*10000+Y*100+Z）。</summary>
public static class AppVersion
{
    /// <summary>a 相比 b：负为更旧，零为相同，正为更新。</summary>
    public static int Compare(string a, string b)
    {
        var (parts, pre) = Parse(a);
        var (otherParts, otherPre) = Parse(b);
        // The shorter segment list is padded with zeros, so "1.2" equals "1.2.0".
        var n = Math.Max(parts.Length, otherParts.Length);
        for (var i = 0; i < n; i++)
        {
            var x = i < parts.Length ? parts[i] : 0;
            var y = i < otherParts.Length ? otherParts[i] : 0;
            if (x != y) return x < y ? -1 : 1;
        }
        // When the numbers are equal, a release ranks above any pre-release, so "1.2" is newer
        // than "1.2-beta". Two tags are compared as whole ordinal strings, so "beta" sorts before
        // "rc".
        if (pre == otherPre) return 0;
        if (pre is null) return 1;
        if (otherPre is null) return -1;
        var p = string.CompareOrdinal(pre, otherPre);
        return p < 0 ? -1 : p > 0 ? 1 : 0;
    }

    /// <summary>版本串换算为版本码，0.2.9 -> 0*10000+2*100+9 = 209。非法返回 null。</summary>
    public static long? ToCode(string v)
    {
        if (!TryParse(v, out var p)) return null;
        long Get(int i) => i < p.Length ? p[i] : 0;
        // Segments after the third are ignored. "1.0" has parts [1] and gives 10000.
        return Get(0) * 10000 + Get(1) * 100 + Get(2);
    }

    /// <summary>版本码反算显示串。</summary>
    public static string FromCode(long code) => $"{code / 10000}.{(code / 100) % 100}.{code % 100}";

    /// <summary>远端版本是否严格更新。</summary>
    public static bool IsNewer(string candidate, string current) => Compare(candidate, current) > 0;

    public static bool TryParse(string? v, out long[] parts)
    {
        var (p, _) = Parse(v);
        parts = p;
        return p.Length != 0;
    }

    /// <summary>解析版本为数字段 + 预发布标识。允许前导 v 和构建段，末尾零段剥掉，空串返回空。</summary>
    private static (long[] Parts, string? Suffix) Parse(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return ([], null);
        v = v.Trim();
        if (v.StartsWith('v') || v.StartsWith('V')) v = v[1..];
        var meta = v.IndexOf('+');
        // Build metadata is cut off before the dash search, so "1.2-rc+5" keeps the tag "rc".
        if (meta >= 0) v = v[..meta];
        string? pre = null;
        var dash = v.IndexOf('-');
        if (dash >= 0)
        {
            pre = v[(dash + 1)..];
            v = v[..dash];
            if (pre.Length == 0) pre = null;
        }
        var list = new List<long>();
        foreach (var seg in v.Split('.'))
        {
            // The first non-numeric segment stops parsing and keeps the segments before it, so
            // "1.2x.3" gives [1]. NumberStyles.None rejects signs and spaces.
            if (!long.TryParse(seg, NumberStyles.None, CultureInfo.InvariantCulture, out var n)) break;
            list.Add(n);
        }
        while (list.Count > 1 && list[^1] == 0) list.RemoveAt(list.Count - 1);
        return (list.ToArray(), pre);
    }
}

/*
 * Maps a two-letter ISO region code to a region: only "CN", in any case, gives China, and anything
 * else gives Overseas.
 */
using System.Globalization;
using DralaDor.Core.Models;

namespace DralaDor.Api;

/// <summary>解析接口 / 语言所在地（两地之一）。测试注入 ISO 代码，生产退回当前区域。</summary>
public static class RegionResolver
{
    public static Region Detect(string? isoRegion = null)
    {
        // Only null falls back to the system region; an empty string is kept and yields Overseas.
        isoRegion ??= RegionInfo.CurrentRegion.TwoLetterISORegionName;
        return string.Equals(isoRegion, "CN", StringComparison.OrdinalIgnoreCase) ? Region.China : Region.Overseas;
    }
}

/*
 * Brand display settings read from the Brand section; each property keeps its initializer value
 * when the section omits it.
 */
using System.Text.Json;

namespace DralaDor.App.Services;

/// <summary>品牌配置（appsettings.json Brand 节）；缺失或损坏则用内置默认值。</summary>
public sealed class BrandOptions
{
    public static BrandOptions Load() => AppSettings.Section<BrandOptions>("Brand");

    // 产品显示名
    public string DisplayName { get; set; } = "NorviRio";
    // 门面 slogan
    public string Tagline { get; set; } = "发现新歌";
    // Fluent 强调色，#AARRGGBB
    public string PrimaryColor { get; set; } = "#FF6C4BFF";
}

/*
 * Lists the two version-manifest URLs and orders them the same way as the catalog endpoints: China
 * first only when the preferred region is China, otherwise Overseas first.
 */
using System.Text.Json;
using DralaDor.Core.Models;

namespace DralaDor.Api.Update;

/// <summary>
/// 两个版本清单端点，返回同一份 app-version.json 格式，区别只是哪边在墙内。
/// </summary>
public static class UpdateEndpoints
{
    public static readonly Uri China = new("https://china.service.example/api/v1/app-version.json");
    public static readonly Uri Overseas = new("https://global.service.example/api/v1/app-version.json");
    public const string Path = "api/v1/app-version.json";

    /// <summary>优先级顺序内返回 China / Overseas。</summary>
    public static IReadOnlyList<Uri> Ordered(Region preferred)
        => preferred != Region.China ? [Overseas, China] : [China, Overseas];
}

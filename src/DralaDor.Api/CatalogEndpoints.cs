/*
 * Holds the two catalog URLs and orders them for CatalogClient: China comes first only when the
 * preferred region is China, otherwise Overseas comes first, and the other is the fallback.
 */
using DralaDor.Core.Models;

namespace DralaDor.Api;

/// <summary>两个曲库端点，按所在地排出尝试顺序。</summary>
public static class CatalogEndpoints
{
    public static readonly Uri China = new("https://china.service.example/api/v1/catalog.json");
    public static readonly Uri Overseas = new("https://global.service.example/api/v1/catalog.json");

    /// <summary>首选地在前，另一地在后。</summary>
    public static IReadOnlyList<(Region Region, Uri Url)> Ordered(Region preferred)
        => preferred != Region.China
            ? new[] { (Region.Overseas, Overseas), (Region.China, China) }
            : new[] { (Region.China, China), (Region.Overseas, Overseas) };
}

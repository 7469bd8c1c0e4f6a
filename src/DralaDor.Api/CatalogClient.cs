/*
 * Fetches the song catalog and lyrics over the given HttpClient. GetCatalogAsync tries the
 * endpoints from CatalogEndpoints.Ordered, or only the override URL, and gives each attempt its
 * own 8-second timeout. It returns the first non-null catalog and records the region that served
 * it in ActiveRegion. Lyrics try the JSON source, then the LRC source, and otherwise return an
 * empty list.
 */
using System.Net.Http.Json;
using System.Text.Json;
using DralaDor.Core;
using DralaDor.Core.Models;

namespace DralaDor.Api;

/// <summary>
/// 曲库端点二选一：按所在地选，不可用时换另一端，换过仍可用则固定当前地。
/// </summary>
public sealed class CatalogClient : ICatalogService
{
    public static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    private readonly HttpClient _http;
    private readonly Region _preferred;
    private readonly Uri? _override;

    public Region ActiveRegion { get; private set; }

    /// <summary>
    /// With no region given, the preferred region comes from the current system region.
    /// ActiveRegion changes only when a catalog fetch succeeds.
    /// </summary>
    public CatalogClient(HttpClient http, Region? preferred = null, Uri? catalogOverride = null)
    {
        _override = catalogOverride;
        _http = http;
        _preferred = preferred ?? RegionResolver.Detect();
        ActiveRegion = _preferred;
    }

    public async Task<Catalog> GetCatalogAsync(CancellationToken ct = default)
    {
        Exception? last = null;
        // An override gives exactly one attempt, labelled with the preferred region, so there is
        // no fallback.
        var endpoints = _override is not null
            ? new[] { (_preferred, _override) }
            : CatalogEndpoints.Ordered(_preferred).ToArray();
        foreach (var (region, url) in endpoints)
        {
            // Any failure, including this attempt's own timeout, is kept and the next endpoint is
            // tried. The exception escapes only when the caller's token is cancelled.
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(8)); // 长超时会让首页空白卡很久才退回
                var c = await _http.GetFromJsonAsync<Catalog>(url, JsonOpts, timeout.Token).ConfigureAwait(false);
                // A JSON null body moves on to the next endpoint without recording an exception.
                if (c is not null) { ActiveRegion = region; return c; }
            }
            catch (Exception e) when (!ct.IsCancellationRequested) { last = e; }
        }
        // The inner exception is the last failure, or null if every endpoint returned null.
        throw new InvalidOperationException("国内和海外曲库接口均不可用", last);
    }

    public async Task<IReadOnlyList<LyricLine>> GetLyricsAsync(Song song, CancellationToken ct = default)
    {
        // A failed JSON source is swallowed unless the caller cancelled, so it still falls through
        // to the LRC source.
        if (song.LyricsUrl is { } json)
        {
            try { return LyricsParser.ParseJson(await _http.GetStringAsync(json, ct).ConfigureAwait(false)); }
            catch (Exception) when (!ct.IsCancellationRequested) { }
        }
        if (song.LyricsLrcUrl is { } lrc)
        {
            try { return LyricsParser.ParseLrc(await _http.GetStringAsync(lrc, ct).ConfigureAwait(false)); }
            catch (Exception) when (!ct.IsCancellationRequested) { }
        }
        return Array.Empty<LyricLine>();
    }
}

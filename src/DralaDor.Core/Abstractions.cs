/*
 * Declares two service contracts: one supplies the catalog and per-song lyrics for the active
 * region, and the other exposes sign-in state and a cancellable sync.
 */
using DralaDor.Core.Models;

namespace DralaDor.Core;

public interface ICatalogService
{
    Region ActiveRegion { get; }
    Task<Catalog> GetCatalogAsync(CancellationToken ct = default);
    Task<IReadOnlyList<LyricLine>> GetLyricsAsync(Song song, CancellationToken ct = default);
}

public interface ISyncService
{
    bool IsAvailable { get; }
    bool IsSignedIn { get; }
    string StatusText { get; }
    Task<bool> SignInAsync(CancellationToken ct = default);
    Task SignOutAsync();
    Task SyncAsync(CancellationToken ct = default);
}

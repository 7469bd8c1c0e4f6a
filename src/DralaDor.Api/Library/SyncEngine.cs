using DralaDor.Api.Account;

namespace DralaDor.Core.Library;

/// <summary>Syncs favorites, play history and the resume position between an <see cref="ILocalSyncStore"/>
/// and the account service. Each table pushes the local changes, then pulls the remote ones page by page
/// from the cursor kept in the store's meta; the store applies them last-write-wins.</summary>
public sealed class SyncEngine
{
    private readonly AccountClient _api;
    private readonly ILocalSyncStore _store;

    public SyncEngine(AccountClient api, ILocalSyncStore store)
    {
        _api = api;
        _store = store;
    }

    public async Task SyncAsync(CancellationToken ct = default)
    {
        // Runs favorites, then history, then resume. An exception in one step skips all later
        // ones.
        await SyncTableAsync("sync_favorites_cursor", _store.LocalFavorites,
            (c, key) => _api.PushFavoritesAsync(c, key, ct), f => f.TrackId, _store.MarkFavoritesSynced,
            cursor => _api.PullFavoritesAsync(cursor, ct: ct), _store.ApplyRemoteFavorite).ConfigureAwait(false);
        await SyncTableAsync("sync_history_cursor", _store.LocalHistory,
            (c, key) => _api.PushHistoryAsync(c, key, ct), h => h.Id, _store.MarkHistorySynced,
            cursor => _api.PullHistoryAsync(cursor, ct: ct), _store.ApplyRemoteHistory).ConfigureAwait(false);

        var server = await _api.GetResumeAsync(ct).ConfigureAwait(false);
        if (server != null) _store.ApplyRemoteResume(server);
        // The server state is applied first. Local state is pushed only when it is strictly newer
        // than the server's, or when the server has none.
        if (_store.LocalResume() is { } local && (server == null || local.UpdatedAt > server.UpdatedAt))
        {
            var (ok, winner) = await _api.PutResumeAsync(local, ct).ConfigureAwait(false);
            // On a conflict, the server's winner is adopted locally.
            if (!ok && winner != null) _store.ApplyRemoteResume(winner);
        }
    }

    /// <summary>The first sync of a device (no cursor yet) sends all its local rows, later ones the dirty rows.</summary>
    private async Task SyncTableAsync<T>(string cursorKey, Func<bool, IReadOnlyList<T>> local,
        Func<IReadOnlyList<T>, string, Task<BatchResult>> push, Func<T, string> id, Action<IEnumerable<string>> markSynced,
        Func<string?, Task<Page<T>>> pull, Action<T> apply)
    {
        var cursor = _store.GetMeta(cursorKey);
        // No cursor means a first sync, so all rows are pushed, not only dirty ones.
        var changes = local(cursor == null);
        if (changes.Count > 0)
        {
            // Each sync run uses a new key.
            await push(changes, Guid.NewGuid().ToString()).ConfigureAwait(false);
            // Rows are marked synced only after the push returned without error.
            markSynced(changes.Select(id));
        }
        Page<T> page;
        do
        {
            page = await pull(cursor).ConfigureAwait(false);
            foreach (var c in page.Items) apply(c);
            // The cursor is saved after each page, so an interrupted pull resumes after the last
            // saved page.
            if (page.NextCursor is { } next) _store.SetMeta(cursorKey, cursor = next);
        } while (page.HasMore);
    }
}

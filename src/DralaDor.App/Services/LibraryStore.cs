/*
 * Keeps the app's favorites, play history, playlists and sync bookkeeping in one SQLite file,
 * moving that file over from an older folder once if needed and bringing older schemas up to date
 * in the constructor. Every public method opens its own short-lived connection through Open. Songs
 * are stored as JSON next to their ids; when the JSON is empty or unreadable, FromRow falls back
 * to the host-supplied Resolver. Favorites and history rows carry updated_at and dirty flags: the
 * Local* methods export pending or full change sets, the Mark*Synced methods clear the flags after
 * upload, and the ApplyRemote* methods merge incoming changes with last-writer-wins rules.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using DralaDor.Core;
using DralaDor.Core.Models;

namespace DralaDor.App.Services;

/// <summary>
/// Local library persisted in SQLite: favorites, play history, and playlists
/// (each song is stored as JSON so no remote metadata re-fetch is needed).
/// </summary>
public sealed class LibraryStore : Api.Account.ILocalSyncStore
{
    private readonly string _cs;
    // Resolves a cached song by TrackId (for favorites created on another device before fetched here)
    public Func<string, Song?>? Resolver { get; set; }
    /// <summary>Non-null when an old-location local library was migrated into the persistent location.</summary>
    public string? MigrationNote { get; }

    public LibraryStore(StorageOptions storage)
    {
        // The migration runs only when the old file exists, the new one does not, and the two
        // paths differ when compared without regard to case.
        var dbPath = Path.Combine(storage.DataDir, "library.db");
        // Library DB moved from the old local app data dir to the persistent data dir.
        // Migrate an existing library.db + WAL siblings if the new path is empty.
        var oldDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                  "DralaDor");
        var oldDb = Path.Combine(oldDir, "library.db");
        if (File.Exists(oldDb) && !File.Exists(dbPath) &&
            !string.Equals(Path.GetFullPath(oldDb), Path.GetFullPath(dbPath), StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // The pattern also picks up the -wal and -shm side files, so uncommitted WAL
                // content moves along with the database. File.Copy does not overwrite, so a clash
                // throws into the catch below.
                foreach (var f in Directory.GetFiles(oldDir, "library.db*"))
                    File.Copy(f, Path.Combine(storage.DataDir, Path.GetFileName(f)));
                // Originals are deleted only after every copy has succeeded, so a failed copy
                // leaves the old library in place.
                foreach (var f in Directory.GetFiles(oldDir, "library.db*"))
                    File.Delete(f);
                if (!Directory.EnumerateFileSystemEntries(oldDir).Any())
                    Directory.Delete(oldDir);
                // MigrationNote is set to a message that includes the old path; the failure branch
                // puts the exception text in it instead.
                MigrationNote = $"已从 {oldDb} 迁移本地数据";
            }
            catch (Exception ex)
            {
                MigrationNote = $"迁移旧数据失败：{ex.Message}";
            }
        }
        // Pooling=False so closing a connection actually releases the file
        // instead of keeping it locked until app exit.
        _cs = new SqliteConnectionStringBuilder { DataSource = dbPath, Pooling = false }.ToString();
        // Base tables use their first-generation columns; the AddColumn calls below add the newer
        // columns to databases created without them.
        Exec("""
            CREATE TABLE IF NOT EXISTS favorites(song_id TEXT PRIMARY KEY, song_json TEXT NOT NULL, added_at TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS history(id INTEGER PRIMARY KEY AUTOINCREMENT, song_id TEXT NOT NULL, song_json TEXT NOT NULL, played_at TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS ix_history_played ON history(played_at);
            CREATE TABLE IF NOT EXISTS playlists(id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, created_at TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS sync_meta(k TEXT PRIMARY KEY, v TEXT);
            CREATE TABLE IF NOT EXISTS playlist_songs(playlist_id INTEGER NOT NULL, song_id TEXT NOT NULL, song_json TEXT NOT NULL, pos INTEGER NOT NULL, PRIMARY KEY(playlist_id, song_id));
            """);
        AddColumn("favorites", "updated_at", "TEXT");
        AddColumn("favorites", "deleted", "INTEGER NOT NULL DEFAULT 0");   // tombstone for sync
        // Defaulting dirty to 1 marks every row that existed before migration as pending upload on
        // the first sync.
        AddColumn("favorites", "dirty", "INTEGER NOT NULL DEFAULT 1");
        AddColumn("history", "uid", "TEXT");
        AddColumn("history", "updated_at", "TEXT");
        AddColumn("history", "position_ms", "INTEGER");
        AddColumn("history", "dirty", "INTEGER NOT NULL DEFAULT 1");
        Exec("UPDATE favorites SET updated_at=added_at WHERE updated_at IS NULL");
        // Rows from older schemas get a random 32-hex-digit uid and an updated_at taken from
        // played_at, so each one can be addressed during sync.
        Exec("UPDATE history SET uid=lower(hex(randomblob(16))), updated_at=played_at WHERE uid IS NULL");
        // The unique index is built after the uid column exists and has been backfilled, and
        // ApplyRemoteHistory's ON CONFLICT(uid) depends on it.
        Exec("CREATE UNIQUE INDEX IF NOT EXISTS ux_history_uid ON history(uid)");
    }

    /// <summary>
    /// Because pooling is off, each caller gets a new physical connection, and disposing it closes
    /// the file.
    /// </summary>
    private SqliteConnection Open()
    {
        var c = new SqliteConnection(_cs);
        c.Open();
        return c;
    }

    private void Exec(string sql, params (string, object?)[] ps)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (k, v) in ps) cmd.Parameters.AddWithValue(k, v);
        cmd.ExecuteNonQuery();
    }

    // Idempotent schema migration for tables created by earlier versions.
    private void AddColumn(string table, string col, string type)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Table and column names are spliced into the SQL text; only the constructor's fixed
        // literals are passed in.
        cmd.CommandText = $"SELECT COUNT(*) FROM pragma_table_info('{table}') WHERE name='{col}'";
        if ((long)cmd.ExecuteScalar()! == 0)
        {
            cmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {col} {type}";
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Round-trip "o" format in UTC gives strings of the same shape, so ORDER BY and &gt;= on these
    /// TEXT columns follow time order.
    /// </summary>
    private static string Now() => DateTimeOffset.UtcNow.ToString("o");

    /// <summary>
    /// Returns null when the JSON is empty or invalid and either no Resolver is set or the Resolver
    /// also returns null; Query then drops the row.
    /// </summary>
    private Song? FromRow(string json, string id)
    {
        if (!string.IsNullOrEmpty(json))
        {
            try { if (JsonSerializer.Deserialize<Song>(json) is { } s) return s; } catch { }
        }
        return Resolver?.Invoke(id);
    }

    private List<Song> Query(string sql)
    {
        var list = new List<Song>();
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // A one-column query, as in PlaylistSongs, passes an empty id to FromRow.
            var s = FromRow(r.IsDBNull(0) ? "" : r.GetString(0), r.FieldCount > 1 ? r.GetString(1) : "");
            if (s != null) list.Add(s);
        }
        return list;
    }

    public bool IsFavorite(string id)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM favorites WHERE song_id=$id AND deleted=0";
        cmd.Parameters.AddWithValue("$id", id);
        // Tombstoned rows (deleted=1) count as not favorite.
        return cmd.ExecuteScalar() != null;
    }

    /// <summary>
    /// Unfavoriting keeps the row as a tombstone so the removal can sync. Example: favorite at T1,
    /// unfavorite at T2 gives added_at=T1, updated_at=T2, deleted=1; favoriting again at T3 sets
    /// added_at=T3.
    /// </summary>
    public void SetFavorite(Song s, bool fav) =>
        Exec("INSERT INTO favorites(song_id,song_json,added_at,updated_at,deleted,dirty) VALUES($id,$j,$t,$t,$d,1)\n" +
             "ON CONFLICT(song_id) DO UPDATE SET song_json=$j, updated_at=$t, deleted=$d, dirty=1,\n" +
             "  added_at=CASE WHEN $d=0 THEN $t ELSE added_at END",
             ("$id", s.Id), ("$j", JsonSerializer.Serialize(s)), ("$t", Now()), ("$d", fav ? 0 : 1));

    /// <summary>Set or clear a favorite by id at a given time (same row as SetFavorite, marked dirty for sync).</summary>
    public void LocalFavorite(string id, bool fav, DateTimeOffset at) =>
        Exec("INSERT INTO favorites(song_id,song_json,added_at,updated_at,deleted,dirty) VALUES($id,$j,$t,$t,$d,1)\n" +
             "ON CONFLICT(song_id) DO UPDATE SET updated_at=$t, deleted=$d, dirty=1,\n" +
             "  added_at=CASE WHEN $d=0 THEN $t ELSE added_at END",
             ("$id", id), ("$j", Resolver?.Invoke(id) is { } s ? JsonSerializer.Serialize(s) : ""), ("$t", at.ToString("o")), ("$d", fav ? 0 : 1));

    public void AddHistory(Song s)
    {
        // Each play is a new row with a fresh GUID uid, so replaying a song adds history rather
        // than replacing it.
        Exec("INSERT INTO history(song_id,song_json,played_at,uid,updated_at,dirty) VALUES($id,$j,$t,$u,$t,1)",
             ("$id", s.Id), ("$j", JsonSerializer.Serialize(s)), ("$t", Now()), ("$u", Guid.NewGuid().ToString()));
        TrimHistory();
    }

    // Keep the local history bounded to the latest 500 plays.
    private void TrimHistory() =>
        Exec("DELETE FROM history WHERE id NOT IN (SELECT id FROM history ORDER BY played_at DESC LIMIT 500)");

    /// <summary>Save the resume position for a song's latest history entry.</summary>
    public void UpdateLastPosition(string songId, long positionMs) =>
        Exec("UPDATE history SET position_ms=$p, updated_at=$t, dirty=1 WHERE id=(SELECT MAX(id) FROM history WHERE song_id=$id)",
             ("$p", positionMs), ("$t", Now()), ("$id", songId));

    public List<Song> Favorites() => Query("SELECT song_json, song_id FROM favorites WHERE deleted=0 ORDER BY added_at DESC");
    /// <summary>
    /// For each song only its latest play survives the inner filter, and GROUP BY collapses ties to
    /// one row, so the list holds distinct songs ordered by most recent play.
    /// </summary>
    public List<Song> History(int limit = 100) =>
        Query($"SELECT song_json, song_id FROM history WHERE id IN " +
              $"(SELECT id FROM history h WHERE played_at=(SELECT MAX(played_at) FROM history WHERE song_id=h.song_id)) " +
              $"GROUP BY song_id ORDER BY played_at DESC LIMIT {limit}");

    public long CreatePlaylist(string name)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "INSERT INTO playlists(name,created_at) VALUES($n,$t); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$n", name);
        cmd.Parameters.AddWithValue("$t", DateTimeOffset.Now.ToString("o"));
        return (long)cmd.ExecuteScalar()!;
    }

    public void RenamePlaylist(long id, string name) =>
        Exec("UPDATE playlists SET name=$n WHERE id=$id", ("$n", name), ("$id", id));

    /// <summary>
    /// No cascade is declared, so the playlist's songs are removed explicitly before the playlist
    /// row.
    /// </summary>
    public void DeletePlaylist(long id)
    {
        Exec("DELETE FROM playlist_songs WHERE playlist_id=$id", ("$id", id));
        Exec("DELETE FROM playlists WHERE id=$id", ("$id", id));
    }

    public List<Playlist> Playlists()
    {
        var list = new List<Playlist>();
        using var c = Open();
        using var cmd = c.CreateCommand();
        // The song count comes from a correlated subquery, and ordering by id returns playlists in
        // creation order.
        cmd.CommandText = "SELECT p.id,p.name,(SELECT COUNT(*) FROM playlist_songs s WHERE s.playlist_id=p.id) FROM playlists p ORDER BY p.id";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new Playlist(r.GetInt64(0), r.GetString(1), r.GetInt32(2)));
        return list;
    }

    /// <summary>
    /// The (playlist_id, song_id) primary key makes re-adding a song a no-op. New songs go to
    /// MAX(pos)+1, so an empty playlist starts at 1.
    /// </summary>
    public void AddToPlaylist(long id, Song s) =>
        Exec("INSERT OR IGNORE INTO playlist_songs VALUES($id,$sid,$j,(SELECT COALESCE(MAX(pos),0)+1 FROM playlist_songs WHERE playlist_id=$id))",
             ("$id", id), ("$sid", s.Id), ("$j", JsonSerializer.Serialize(s)));

    public void RemoveFromPlaylist(long id, string songId) =>
        Exec("DELETE FROM playlist_songs WHERE playlist_id=$id AND song_id=$sid", ("$id", id), ("$sid", songId));

    public List<Song> PlaylistSongs(long id) => Query($"SELECT song_json FROM playlist_songs WHERE playlist_id={id} ORDER BY pos");

    /// <summary>
    /// Null or unparseable timestamps become MinValue, so such rows lose any newer-wins comparison.
    /// </summary>
    private static DateTimeOffset Dt(string? s) => DateTimeOffset.TryParse(s, out var d) ? d : DateTimeOffset.MinValue;

    /// <summary>
    /// all=true returns every row, including tombstones, as a full snapshot; otherwise only rows
    /// changed since the last MarkFavoritesSynced.
    /// </summary>
    public IReadOnlyList<Api.Account.FavoriteChange> LocalFavorites(bool all)
    {
        var list = new List<Api.Account.FavoriteChange>();
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT song_id, updated_at, deleted FROM favorites" + (all ? "" : " WHERE dirty=1");
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new Api.Account.FavoriteChange(r.GetString(0), Dt(r.IsDBNull(1) ? null : r.GetString(1)), r.GetInt64(2) != 0));
        return list;
    }

    public void MarkFavoritesSynced(IEnumerable<string> ids)
    {
        foreach (var id in ids) Exec("UPDATE favorites SET dirty=0 WHERE song_id=$id", ("$id", id));
    }

    /// <summary>LWW: keep whichever mutation is newer; a remote tombstone marks the local row deleted.</summary>
    public void ApplyRemoteFavorite(Api.Account.FavoriteChange ch)
    {
        // Scans all favorites to find the local row; a strictly newer local change wins, while
        // equal timestamps let the remote change through.
        var local = LocalFavorites(true).FirstOrDefault(f => f.TrackId == ch.TrackId);
        if (local != null && local.UpdatedAt > ch.UpdatedAt) return;
        var js = Resolver?.Invoke(ch.TrackId) is { } s ? JsonSerializer.Serialize(s) : "";
        // Rows are written with dirty=0 so remote changes are not uploaded again; a conflict keeps
        // the local song_json and added_at.
        Exec("INSERT INTO favorites(song_id,song_json,added_at,updated_at,deleted,dirty) VALUES($id,$j,$t,$t,$d,0)\n" +
             "ON CONFLICT(song_id) DO UPDATE SET updated_at=$t, deleted=$d, dirty=0",
             ("$id", ch.TrackId), ("$j", js), ("$t", ch.UpdatedAt.ToString("o")), ("$d", ch.Deleted ? 1 : 0));
    }

    public IReadOnlyList<Api.Account.HistoryChange> LocalHistory(bool all)
    {
        var list = new List<Api.Account.HistoryChange>();
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Both modes are capped at the 500 most recent plays.
        cmd.CommandText = "SELECT uid, song_id, played_at, position_ms, updated_at, song_json FROM history" +
                          (all ? "" : " WHERE dirty=1") + " ORDER BY played_at DESC LIMIT 500";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            long? dur = null;
            // Duration is derived from the stored JSON, for example DurationSec 215 gives 215000
            // ms; empty or invalid JSON leaves it null.
            try { if (JsonSerializer.Deserialize<Song>(r.GetString(5)) is { } s) dur = s.DurationSec * 1000L; } catch { }
            // Exported rows are never tombstones and always carry the source tag "windows".
            list.Add(new Api.Account.HistoryChange(r.GetString(0), r.GetString(1), Dt(r.GetString(2)),
                r.IsDBNull(3) ? null : r.GetInt64(3), dur, Dt(r.IsDBNull(4) ? null : r.GetString(4)), false, "windows"));
        }
        return list;
    }

    public void MarkHistorySynced(IEnumerable<string> ids)
    {
        foreach (var id in ids) Exec("UPDATE history SET dirty=0 WHERE uid=$u", ("$u", id));
    }

    /// <summary>Upsert by uid (LWW on updated_at): newer position wins, a tombstone deletes; play rows are immutable.</summary>
    public void ApplyRemoteHistory(Api.Account.HistoryChange ch)
    {
        // A remote tombstone removes the local play outright rather than flagging it.
        if (ch.Deleted)
        {
            Exec("DELETE FROM history WHERE uid=$u", ("$u", ch.Id));
            return;
        }
        var js = Resolver?.Invoke(ch.TrackId) is { } s ? JsonSerializer.Serialize(s) : "";
        // The update applies only when the incoming updated_at is not older than the local one,
        // and it changes only position and timestamp, never the song or played_at.
        Exec("INSERT INTO history(song_id,song_json,played_at,uid,updated_at,position_ms,dirty) VALUES($id,$j,$p,$u,$t,$pos,0)\n" +
             "ON CONFLICT(uid) DO UPDATE SET position_ms=$pos, updated_at=$t, dirty=0 WHERE excluded.updated_at >= history.updated_at",
             ("$id", ch.TrackId), ("$j", js), ("$p", ch.PlayedAt.ToString("o")), ("$u", ch.Id),
             ("$t", ch.UpdatedAt.ToString("o")), ("$pos", (object?)ch.PositionMs ?? DBNull.Value));
        // Trimming again keeps inserted remote plays within the 500-row limit.
        TrimHistory();
    }
    // Current resume state provider and applier, supplied by the host.
    public Func<Api.Account.ResumeState?>? ResumeProvider { get; set; }
    public Action<Api.Account.ResumeState>? ResumeApplier { get; set; }

    /// <summary>
    /// Resume state is not stored in this database; both calls return or do nothing while the host
    /// has not set the delegates.
    /// </summary>
    public Api.Account.ResumeState? LocalResume() => ResumeProvider?.Invoke();

    public void ApplyRemoteResume(Api.Account.ResumeState state) => ResumeApplier?.Invoke(state);

    public string? GetMeta(string key)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT v FROM sync_meta WHERE k=$k";
        cmd.Parameters.AddWithValue("$k", key);
        // Returns null both for a missing key and for a stored NULL.
        return cmd.ExecuteScalar() as string;
    }

    public void SetMeta(string key, string? value)
    {
        // A null value removes the key, so GetMeta later returns null.
        if (value == null) Exec("DELETE FROM sync_meta WHERE k=$k", ("$k", key));
        else Exec("INSERT OR REPLACE INTO sync_meta VALUES($k,$v)", ("$k", key), ("$v", value));
    }
}

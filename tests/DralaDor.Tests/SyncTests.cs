/*
 * Runs two Device instances against one FakeAccountServer to check that favorites, history and the
 * resume position pass between devices, with the newer change winning. Other tests cover token
 * refresh and sign-out in AccountClient, LibraryStore's playlists, history bound and tombstones,
 * and moving an old library folder whose changes are still in its write-ahead log.
 */
using DralaDor.Api.Account;
using DralaDor.App.Services;
using DralaDor.Core;
using DralaDor.Core.Library;
using DralaDor.Core.Models;
using Microsoft.Data.Sqlite;

namespace DralaDor.Tests;

public class SyncTests
{
    /// <summary>
    /// A 60-second song titled "T" plus its id, which later shows up as a 60000 ms history
    /// duration.
    /// </summary>
    static Song Song(string id) => new() { Id = id, Title = "T" + id, DurationSec = 60 };

    /// <summary>
    /// Resolver lets the store rebuild a song from an id alone, which is how pulled favorites get
    /// their "T" titles.
    /// </summary>
    static LibraryStore Store(TempDir dir) => new(new StorageOptions { DataDir = dir.Path }) { Resolver = Song };

    /// <summary>One signed-in device: its own library, account client and sync engine, as AccountService joins them.</summary>
    sealed class Device : IDisposable
    {
        readonly TempDir _dir = new();
        public LibraryStore Store { get; }
        public AccountClient Api { get; }
        public SyncEngine Engine { get; }
        /// <summary>
        /// Returned to the store through ResumeProvider when a sync pushes the resume position.
        /// </summary>
        public ResumeState? Resume;
        /// <summary>
        /// Collects every resume state the sync hands to ResumeApplier.
        /// </summary>
        public List<ResumeState> Applied { get; } = new();

        public Device(FakeAccountServer server)
        {
            Store = SyncTests.Store(_dir);
            Store.ResumeProvider = () => Resume;
            Store.ResumeApplier = Applied.Add;
            Api = server.Client();
            // Each device signs in separately and gets its own token pair from the shared server.
            Api.LoginAsync("a@b.c", "password").GetAwaiter().GetResult();
            Engine = new SyncEngine(Api, Store);
        }

        public void Dispose() => _dir.Dispose();
    }

    [Fact]
    public async Task A_favorite_set_on_one_device_appears_on_the_other_and_its_removal_follows()
    {
        var server = new FakeAccountServer();
        using var a = new Device(server);
        using var b = new Device(server);
        a.Store.SetFavorite(Song("1"), true);
        // A pushes first, then B pulls.
        await a.Engine.SyncAsync();
        await b.Engine.SyncAsync();
        Assert.True(b.Store.IsFavorite("1"));
        Assert.Equal("T1", Assert.Single(b.Store.Favorites()).Title);

        a.Store.SetFavorite(Song("1"), false);
        await a.Engine.SyncAsync();
        await b.Engine.SyncAsync();
        Assert.False(b.Store.IsFavorite("1"));
        // The removal stays as a tombstone, visible when deleted entries are included.
        Assert.Contains(b.Store.LocalFavorites(true), f => f.TrackId == "1" && f.Deleted);
    }

    [Fact]
    public async Task The_newer_change_wins_on_the_server_and_on_each_device()
    {
        var server = new FakeAccountServer();
        using var a = new Device(server);
        using var b = new Device(server);
        // A's favorite, at t0 plus five minutes, is newer than B's removal at t0.
        var t0 = DateTimeOffset.UtcNow.AddMinutes(-10);
        a.Store.LocalFavorite("2", true, t0.AddMinutes(5));
        b.Store.LocalFavorite("2", false, t0);
        await b.Engine.SyncAsync();
        await a.Engine.SyncAsync();                 // A 推送较新的收藏，拉到 B 较旧的删除不理会
        Assert.True(a.Store.IsFavorite("2"));
        await b.Engine.SyncAsync();
        Assert.True(b.Store.IsFavorite("2"));
    }

    [Fact]
    public async Task First_sync_sends_every_local_favorite_later_ones_the_dirty_ones_and_pulls_follow_the_cursor()
    {
        var server = new FakeAccountServer { PageSize = 2 };
        using var a = new Device(server);
        using var b = new Device(server);
        foreach (var id in new[] { "1", "2", "3", "4", "5" }) a.Store.SetFavorite(Song(id), true);
        // Marking 1 and 2 as synced does not stop the first sync from sending all five.
        a.Store.MarkFavoritesSynced(["1", "2"]);
        await a.Engine.SyncAsync();
        a.Store.SetFavorite(Song("1"), false);
        await a.Engine.SyncAsync();
        // The first push sends 5 changes. The second sends only the dirty removal of "1".
        Assert.Equal(new[] { 5, 1 }, server.Pushed);

        var before = server.Calls.Count;
        await b.Engine.SyncAsync();
        // The log holds six entries, and with pages of 2 that takes three pulls: cursor 0 to 2, 2
        // to 4, then 4 to 6 with hasMore false.
        Assert.Equal(3, server.Calls.Skip(before).Count(c => c == "GET sync/favorites"));
        // "1" is missing because its later removal overrides the first favorite.
        Assert.Equal(new[] { "2", "3", "4", "5" }, b.Store.Favorites().Select(s => s.Id).Order());
        // The stored cursor is the last log position seen.
        Assert.Equal("6", b.Store.GetMeta("sync_favorites_cursor"));
    }

    [Fact]
    public async Task History_and_the_resume_position_travel_and_the_servers_newer_resume_is_adopted()
    {
        var server = new FakeAccountServer();
        using var a = new Device(server);
        using var b = new Device(server);
        var now = DateTimeOffset.UtcNow;
        a.Store.AddHistory(Song("7"));
        a.Resume = new ResumeState("7", 5000, ["7"], "devA", now, false);
        await a.Engine.SyncAsync();
        await b.Engine.SyncAsync();
        Assert.Equal("T7", Assert.Single(b.Store.History()).Title);
        // The song's 60 seconds arrive as 60000 ms.
        Assert.Equal(60000, Assert.Single(b.Store.LocalHistory(true)).DurationMs);
        // B had no resume of its own, so it adopts the server's track and position.
        Assert.Equal(("7", 5000L), (b.Applied[0].TrackId, b.Applied[0].PositionMs));

        b.Resume = a.Resume with { PositionMs = 9000, UpdatedAt = now.AddSeconds(10) };
        // Between B's GET and PUT another write lands 10 seconds later than B's state. The PUT
        // gets 409, and B applies the server's track "8".
        server.WriteBeforePut = a.Resume with { TrackId = "8", UpdatedAt = now.AddSeconds(20) };
        await b.Engine.SyncAsync();
        Assert.Equal("8", b.Applied[^1].TrackId);

        server.WriteBeforePut = null;
        // A's state at 30 seconds is newer than the stored 20, so it is accepted.
        a.Resume = a.Resume with { UpdatedAt = now.AddSeconds(30) };
        await a.Engine.SyncAsync();
        Assert.Equal(now.AddSeconds(30), server.Resume!.UpdatedAt);
    }

    [Fact]
    public async Task Client_refreshes_before_expiry_and_on_TOKEN_EXPIRED_and_signs_out_on_SESSION_REVOKED()
    {
        var server = new FakeAccountServer();
        var now = DateTimeOffset.UtcNow;
        // The clock reads the captured variable, so moving now moves the client's time.
        var api = server.Client(() => now);
        await api.LoginAsync("a@b.c", "password");
        // 3580 seconds is 20 seconds before the 3600-second lifetime ends, and the client
        // refreshes before calling me.
        now = now.AddSeconds(3580);
        await api.GetMeAsync();
        Assert.Equal(new[] { "POST auth/login", "POST auth/refresh", "GET me" }, server.Calls);
        Assert.Equal("a2", api.Session!.AccessToken);

        // The first GET fails with TOKEN_EXPIRED, and the client refreshes and retries it once
        // with "a3".
        server.Reject["a2"] = "TOKEN_EXPIRED";
        await api.GetMeAsync();
        Assert.Equal(new[] { "GET me", "POST auth/refresh", "GET me" }, server.Calls.TakeLast(3));
        Assert.Equal("a3", api.Session!.AccessToken);

        Assert.Null(await api.GetResumeAsync());   // 404：没有存过
        await Assert.ThrowsAsync<ObjectDisposedException>(() => server.Answers[^1].Content.ReadAsStringAsync());   // 失败的答复也已释放

        string? reason = null;
        api.SignedOut += (_, r) => reason = r;
        // SESSION_REVOKED is not retried: the call throws, SignedOut fires with the code, and the
        // session is dropped.
        server.Reject["a3"] = "SESSION_REVOKED";
        var ex = await Assert.ThrowsAsync<ApiException>(() => api.GetMeAsync());
        Assert.Equal((401, "SESSION_REVOKED", "SESSION_REVOKED"), (ex.Status, ex.Code, reason));
        Assert.False(api.IsSignedIn);
    }

    [Fact]
    public void Library_keeps_playlists_a_bounded_history_and_favorite_tombstones()
    {
        using var dir = new TempDir();
        var s = Store(dir);
        var p = s.CreatePlaylist("一");
        var q = s.CreatePlaylist("二");
        s.AddToPlaylist(p, Song("1"));
        s.AddToPlaylist(p, Song("2"));
        // Adding a song that is already in the playlist leaves the count at 2.
        s.AddToPlaylist(p, Song("1"));
        s.RenamePlaylist(p, "改");
        // Playlists come back in creation order, each with its song count.
        Assert.Equal(new[] { new Playlist(p, "改", 2), new Playlist(q, "二", 0) }, s.Playlists());
        Assert.Equal(new[] { "1", "2" }, s.PlaylistSongs(p).Select(x => x.Id));
        s.RemoveFromPlaylist(p, "1");
        Assert.Equal("2", Assert.Single(s.PlaylistSongs(p)).Id);
        s.DeletePlaylist(p);
        Assert.Equal(new[] { q }, s.Playlists().Select(x => x.Id));

        // After 503 adds only 500 remain, with the newest first.
        for (int i = 0; i < 503; i++) s.AddHistory(Song("h" + i));
        Assert.Equal(500, s.LocalHistory(true).Count);
        Assert.Equal("h502", s.History(1)[0].Id);
        var first = s.LocalHistory(true)[0];
        // A remote tombstone for a local entry removes it.
        s.ApplyRemoteHistory(first with { Deleted = true });
        Assert.Equal(499, s.LocalHistory(true).Count);

        s.SetFavorite(Song("f"), true);
        s.SetFavorite(Song("f"), false);
        Assert.False(s.IsFavorite("f"));
        Assert.Empty(s.Favorites());
        Assert.True(Assert.Single(s.LocalFavorites(false)).Deleted);
        s.ApplyRemoteFavorite(new FavoriteChange("f", DateTimeOffset.UtcNow.AddDays(-1), false));   // 较旧的远端改动不生效
        Assert.False(s.IsFavorite("f"));
    }

    [Fact]
    public void The_old_library_moves_with_its_write_ahead_log_and_stays_when_the_new_one_exists()
    {
        if (!OperatingSystem.IsLinux()) return;   // 旧目录（LocalApplicationData）只在 Linux 上能经 XDG_DATA_HOME 指到临时目录
        using var local = new TempDir();
        using var dir = new TempDir();
        var oldDir = Path.Combine(local.Path, "DralaDor");
        using (var src = new TempDir())
        {
            var s = Store(src);
            // A second connection with pooling off switches the file to WAL and stays open, so the
            // store's write is not checkpointed into library.db.
            using var wal = new SqliteConnection($"Data Source={Path.Combine(src.Path, "library.db")};Pooling=False");
            wal.Open();
            using (var cmd = wal.CreateCommand()) { cmd.CommandText = "PRAGMA journal_mode=WAL"; cmd.ExecuteNonQuery(); }
            s.SetFavorite(Song("1"), true);   // 连接未关，改动只在 -wal 里
            Directory.CreateDirectory(oldDir);
            // Copies library.db and its side files into the old location.
            foreach (var f in Directory.GetFiles(src.Path, "library.db*")) File.Copy(f, Path.Combine(oldDir, Path.GetFileName(f)));
        }
        var xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // On Linux, LocalApplicationData follows XDG_DATA_HOME, so the old location now points
        // into the temp folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", local.Path);
        try
        {
            // A store in an empty data folder brings over the old library, including the change
            // that was only in the WAL.
            Assert.True(Store(dir).IsFavorite("1"));
            Directory.CreateDirectory(oldDir);
            // With a library already in the new folder, the old file is left where it is and no
            // migration note is set.
            File.WriteAllText(Path.Combine(oldDir, "library.db"), "");
            Assert.Null(Store(dir).MigrationNote);
            Assert.True(File.Exists(Path.Combine(oldDir, "library.db")));
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdg); }
    }
}

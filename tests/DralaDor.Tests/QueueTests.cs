/*
 * Exercises PlayQueue's ordering, repeat modes and seeded shuffle, and PlayerState's save, load
 * and resolution of stored ids against a song list.
 */
using DralaDor.Core;
using DralaDor.Core.Models;

namespace DralaDor.Tests;

public class QueueTests
{
    /// <summary>
    /// Songs with ids "s0" to "s(n-1)".
    /// </summary>
    static List<Song> Songs(int n) => Enumerable.Range(0, n).Select(i => new Song { Id = "s" + i }).ToList();

    [Fact]
    public void Queue_plays_in_order_and_repeat_all_wraps_at_both_ends()
    {
        // No Repeat is set here, and the wrap-around that follows shows the default behaves as
        // repeat-all.
        var q = new PlayQueue();
        q.SetQueue(Songs(3), 1);
        Assert.Equal("s1", q.Current!.Id);
        Assert.Equal("s2", q.PeekNext()!.Id);
        Assert.Equal("s2", q.MoveNext()!.Id);
        // From the last song, peeking wraps to the first.
        Assert.Equal("s0", q.PeekNext()!.Id);
        Assert.Equal("s0", q.MoveNext()!.Id);
        // From the first song, going back wraps to the last.
        Assert.Equal("s2", q.MovePrevious()!.Id);
        Assert.True(q.JumpTo("s1"));
        // An unknown id returns false and leaves the current song unchanged.
        Assert.False(q.JumpTo("nope"));
        Assert.Equal("s1", q.Current!.Id);
    }

    [Fact]
    public void Repeat_off_stops_at_both_ends_and_repeat_one_only_holds_automatic_advance()
    {
        var q = new PlayQueue { Repeat = RepeatMode.Off };
        q.SetQueue(Songs(2), 1);
        // With repeat off at the last song there is no next, and MoveNext returns null.
        Assert.Null(q.PeekNext());
        Assert.False(q.CanMoveNext);
        Assert.Null(q.MoveNext());
        Assert.Equal("s0", q.MovePrevious()!.Id);
        Assert.Equal("s0", q.MovePrevious()!.Id);   // 开头不回卷

        q.Repeat = RepeatMode.One;
        Assert.Equal("s0", q.PeekNext()!.Id);
        // Repeat-one holds the song on an automatic advance, but a user-initiated move goes on to
        // the next song.
        Assert.Equal("s0", q.MoveNext(userInitiated: false)!.Id);
        Assert.Equal("s1", q.MoveNext(userInitiated: true)!.Id);

        var empty = new PlayQueue();
        Assert.Null(empty.MoveNext());
        Assert.Null(empty.Current);
        // Enqueuing into an empty queue makes the new song current.
        empty.Enqueue(new Song { Id = "x" });
        Assert.Equal("x", empty.Current!.Id);
    }

    [Fact]
    public void Shuffle_keeps_the_current_song_first_and_visits_every_song()
    {
        // A fixed seed makes the shuffle order repeatable.
        var q = new PlayQueue(new Random(7));
        q.SetQueue(Songs(8), 5);
        q.Shuffle = true;
        Assert.Equal("s5", q.Current!.Id);
        var seen = new List<string> { q.Current.Id };
        for (int i = 0; i < 7; i++) seen.Add(q.MoveNext()!.Id);
        // Across the eight songs, each one is played exactly once.
        Assert.Equal(Songs(8).Select(s => s.Id).Order(), seen.Order());
        Assert.Null(q.PeekNext());                  // 下一轮顺序未知，不预拉
        Assert.NotNull(q.MoveNext());               // 重新洗牌继续
    }

    [Fact]
    public void PlayerState_saves_loads_and_resolves_against_the_catalog()
    {
        using var dir = new TempDir();
        var path = Path.Combine(dir.Path, "sub", "state.json");
        // Save creates the missing "sub" folder.
        new PlayerState { CurrentId = "s2", QueueIds = { "s2", "gone", "s0" }, Volume = 0.3, Repeat = RepeatMode.One }.Save(path);

        var st = PlayerState.Load(path);
        Assert.Equal((0.3, RepeatMode.One), (st.Volume, st.Repeat));
        var dup = new Song { Id = "s0", Title = "dup" };
        // The unknown id "gone" is dropped, and for the duplicate "s0" the earlier catalog song
        // wins.
        var (queue, idx) = st.Resolve(Songs(3).Append(dup));
        Assert.Equal(new[] { "s2", "s0" }, queue.Select(s => s.Id));
        Assert.NotSame(dup, queue[1]);
        Assert.Equal(0, idx);

        File.WriteAllText(path, "{broken");
        var fresh = PlayerState.Load(path);
        // An unreadable file loads as defaults: volume 0.8, repeat-all and no current id.
        Assert.Equal((0.8, RepeatMode.All, (string?)null), (fresh.Volume, fresh.Repeat, fresh.CurrentId));
        // Without a current id the index is -1.
        Assert.Equal(-1, new PlayerState { QueueIds = { "s1" } }.Resolve(Songs(2)).CurrentIndex);
    }
}

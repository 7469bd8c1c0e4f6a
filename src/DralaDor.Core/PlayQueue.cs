/*
 * Keeps the list of songs plus a separate play order of indexes into that list. _pos points into
 * the order, so shuffling rearranges _order and never _items. The navigation methods move _pos
 * according to Repeat, while Shuffle and SetQueue rebuild the order around the current song.
 */
using DralaDor.Core.Models;

namespace DralaDor.Core;

/// <summary>播放队列状态机（顺序/随机、循环模式）。Repeat 默认 All（歌单循环）。</summary>
public sealed class PlayQueue
{
    public RepeatMode Repeat { get; set; } = RepeatMode.All;   // 默认：歌单循环
    private bool _shuffle;
    private readonly Random _rng;
    private List<Song> _items = new();
    private List<int> _order = new();   // 播放顺序 -> 队列下标
    /// <summary>
    /// -1 means there is no current position. CurrentIndex also maps any out-of-range _pos to -1.
    /// </summary>
    private int _pos = -1;

    /// <summary>
    /// Passing a seeded Random makes the shuffle order reproducible.
    /// </summary>
    public PlayQueue(Random? rng = null) { _rng = rng ?? new Random(); }

    public IReadOnlyList<Song> Items => _items;
    public int CurrentIndex => (_pos < 0 || _pos >= _order.Count) ? -1 : _order[_pos];
    public Song? Current => CurrentIndex < 0 ? null : _items[CurrentIndex];

    public bool Shuffle
    {
        get => _shuffle;
        set { if (_shuffle == value) return; _shuffle = value; Rebuild(CurrentIndex); } // 从当前曲重建
    }

    public void SetQueue(IEnumerable<Song> songs, int startIndex = 0)
    {
        _items = songs.ToList();
        // An out-of-range start is clamped: startIndex 9 with 3 songs starts at index 2. An empty
        // list leaves no position.
        Rebuild(_items.Count == 0 ? -1 : Math.Clamp(startIndex, 0, _items.Count - 1));
    }

    /// <summary>从 current 重建顺序；随机时把 current 放到首位</summary>
    private void Rebuild(int current)
    {
        _order = Enumerable.Range(0, _items.Count).ToList();
        if (_shuffle && _items.Count > 1)
        {
            for (int i = _order.Count - 1; i > 0; i--) // Fisher-Yates
            {
                int j = _rng.Next(i + 1);
                (_order[i], _order[j]) = (_order[j], _order[i]);
            }
            // Moving the current song to the front means that, after shuffle is switched on, the
            // rest of the shuffled round plays after the song already playing.
            if (current >= 0) { _order.Remove(current); _order.Insert(0, current); }
        }
        _pos = current < 0 ? -1 : _order.IndexOf(current);
    }

    /// <summary>追加到队尾。若当前无播放位置则定位到第一首。</summary>
    public void Enqueue(Song song)
    {
        _items.Add(song);
        // A new song is placed at the end of the order even in shuffle mode, so it plays after the
        // remaining shuffled songs.
        _order.Add(_items.Count - 1);
        if (_pos < 0) _pos = 0;
    }

    /// <summary>跳转到指定 id（双击曲目使用）。返回 false 表示 id 不在队列中。</summary>
    public bool JumpTo(string id)
    {
        int i = _items.FindIndex(s => s.Id == id);
        if (i < 0) return false;
        // With duplicate ids the first matching song wins.
        _pos = _order.IndexOf(i);
        return true;
    }

    /// <summary>下一首。Repeat.One 时：自动推进（userInitiated=false）返回当前曲（让播放器重播）；
    /// 用户显式点「下一首」则切到下一首。</summary>
    public Song? MoveNext(bool userInitiated = true)
    {
        if (_items.Count == 0) return null;
        if (Repeat == RepeatMode.One && !userInitiated) return Current; // 单曲循环仅管自动推进
        if (_pos + 1 < _order.Count) _pos++;
        else
        {
            // With Off at the end of the order, it returns null and _pos stays on the last song.
            if (Repeat == RepeatMode.Off) return null;
            if (_shuffle) Rebuild(-1);                                // 随机队列按轮重新洗牌
            _pos = 0;
        }
        return Current;
    }

    /// <summary>下一首是否可用（灰显判定）：队列非空且有位置，并且当前不是末尾或 Repeat≠None（与 <see cref="MoveNext"/> 对称）。</summary>
    public bool CanMoveNext => _items.Count > 0 && _pos >= 0 && (_pos + 1 < _order.Count || Repeat != RepeatMode.Off);

    /// <summary>上一首是否可用（灰显判定）：队列非空且有位置即可用。</summary>
    public bool CanMovePrevious => _items.Count > 0 && _pos >= 0;

    /// <summary>上一首。若在开头且 Repeat != None，滚回到队尾；否则停在开头</summary>
    public Song? MovePrevious()
    {
        if (_items.Count == 0) return null;
        // At the start, Off stays on position 0 and returns the first song again. The other modes
        // wrap to the last entry of the current order.
        if (_pos - 1 >= 0) _pos--;
        else _pos = Repeat == RepeatMode.Off ? 0 : _order.Count - 1;
        return Current;
    }

    /// <summary>预览下一首（用于预缓冲，不改变状态）</summary>
    public Song? PeekNext()
    {
        if (_items.Count == 0 || _pos < 0) return null;
        if (Repeat == RepeatMode.One) return Current;                 // 单曲循环：预缓存仍是当前这首
        if (_pos + 1 < _order.Count) return _items[_order[_pos + 1]];
        if (Repeat != RepeatMode.Off && !_shuffle) return _items[_order[0]]; // 随机下一轮顺序未知，返回 null 不预拉
        return null;
    }
}

/*
 * Accumulates polled messages keyed by id, so repeated or overlapping batches add each message
 * only once, and advances the Since cursor used for the next fetch.
 */
namespace DralaDor.Api.Ceo;

/// <summary>
/// 留言的累积视图。
///
/// Since 只前进不后退。
/// </summary>
public sealed class CeoThread
{
    /// <summary>轮询间隔。</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);

    private readonly Dictionary<string, CeoMessage> _byId = new();

    /// <summary>拉取游标（毫秒）。</summary>
    public long Since { get; private set; }

    public IReadOnlyList<CeoMessage> Items =>
        _byId.Values.OrderBy(m => m.CreateAt).ThenBy(m => m.Id).ToList();

    /// <summary>合并一批结果，返回这批之中有多少条是新的。</summary>
    public int Merge(CeoMessagesResult r)
    {
        var added = 0;
        foreach (var m in r.Messages)
        {
            if (string.IsNullOrEmpty(m.Id)) continue; // 没有 id 无法去重，丢弃
            if (_byId.TryAdd(m.Id, m)) added++;
        }
        var maxAt = r.Messages.Count > 0 ? r.Messages.Max(m => m.CreateAt) : 0L;
        // 达到上限：服务器这一批截断过，游标只能跟到截出的最后一条的时间戳。
        // 未达上限：跟到服务器时间 now。
        var next = r.Messages.Count >= 500 ? maxAt : Math.Max(r.Now, maxAt);
        if (next > Since) Since = next;
        return added;
    }
}

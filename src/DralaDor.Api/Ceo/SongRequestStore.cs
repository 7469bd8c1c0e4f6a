/*
 * Keeps the local history of song requests as a JSON list, newest first, capped at 50 entries.
 * Every operation holds one lock and follows a load, modify and save cycle. Add, Update and Remove
 * re-enter that lock when they call Load, which Monitor allows. Saving writes a temporary file and
 * then moves it over the real one.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DralaDor.Api.Ceo;

/// <summary>
/// 点歌记录的本地存储（song_requests.json）。
///
/// 记录上限 50 条，新的在前；对同一 id 再写会顶掉旧的。
/// 保存是原子的（写临时文件再替换）。
/// </summary>
public sealed class SongRequestStore
{
    /// <summary>
    /// Persisted record: Prompt and CreateAt are set only by Add, while Update refreshes the fields
    /// that come from the server.
    /// </summary>
    public sealed class Entry
    {
        public string Id { get; set; } = "";
        public string Prompt { get; set; } = "";
        public string Status { get; set; } = "received";
        public string? Note { get; set; }
        public string? SongUrl { get; set; }
        public long CreateAt { get; set; }
        public long? UpdatedAt { get; set; }
    }

    private readonly string _path;
    private readonly object _lock = new();

    public SongRequestStore(string dataDir) =>
        _path = Path.Combine(dataDir, "song_requests.json");

    /// <summary>读不出时返回空表；strict 时只有内容损坏才如此，文件读不了（被占用、无权限）就抛出，免得拿空表覆盖旧记录。</summary>
    public List<Entry> Load(bool strict = false)
    {
        lock (_lock)
        {
            try
            {
                return !File.Exists(_path)
                    ? []
                    : JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(_path)) ?? [];
            }
            catch (Exception ex) when (!strict || ex is JsonException)
            {
                return [];
            }
        }
    }

    private void Save(List<Entry> l)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(l, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, _path, overwrite: true);
    }

    public Entry Add(SongRequestStatus s, string prompt)
    {
        lock (_lock)
        {
            // The strict load makes an unreadable file throw here instead of being replaced by a
            // list that holds only the new entry.
            var list = Load(strict: true);
            list.RemoveAll(e => e.Id == s.Id);
            var e = new Entry
            {
                Id = s.Id,
                Prompt = prompt.Trim(),
                Status = s.Status,
                Note = s.Note,
                SongUrl = s.SongUrl,
                CreateAt = s.CreateAt ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                UpdatedAt = s.UpdatedAt,
            };
            list.Insert(0, e);
            // With 50 stored entries plus the new one, the count is 51, and the entry at index 50,
            // the oldest, is dropped.
            if (list.Count > 50) list.RemoveRange(50, list.Count - 50);
            Save(list);
            return e;
        }
    }

    public bool Update(SongRequestStatus s)
    {
        lock (_lock)
        {
            var list = Load();
            var e = list.FirstOrDefault(x => x.Id == s.Id);
            // An unknown id leaves the file untouched and reports false.
            if (e == null) return false;
            e.Status = s.Status;
            e.Note = s.Note;
            e.SongUrl = s.SongUrl;
            e.UpdatedAt = s.UpdatedAt;
            Save(list);
            return true;
        }
    }

    public void Remove(string id)
    {
        lock (_lock)
        {
            var list = Load();
            // Writes the file only when something was actually removed.
            if (list.RemoveAll(e => e.Id == id) > 0) Save(list);
        }
    }
}

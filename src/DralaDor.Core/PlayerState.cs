/*
 * Persists the player settings and queue as indented JSON. Load falls back to defaults when the
 * file is missing or unreadable. Save writes to a temporary file and then replaces the target.
 * Resolve turns the saved ids back into songs using the current catalog.
 */
using DralaDor.Core.Models;
using System.Text.Json;

namespace DralaDor.Core;

/// <summary>播放器状态（原子写落盘，启动时恢复队列/音量/循环/位置等）。</summary>
public sealed class PlayerState
{
    public string? CurrentId { get; set; }                  // 当前曲目 id
    public List<string> QueueIds { get; set; } = new();     // 播放队列（id 序列）
    public double Volume { get; set; } = 0.8;               // 0..1
    public double PositionSeconds { get; set; }             // 恢复播放位置（秒）
    public bool Shuffle { get; set; }                       // 随机播放
    public RepeatMode Repeat { get; set; } = RepeatMode.All; // 循环
    public string Theme { get; set; } = "Default";          // 主题名
    public bool DeskLyrics { get; set; }                    // 桌面歌词开关
    public bool DeskLyricsLocked { get; set; }              // 桌面歌词鼠标穿透锁定
    public int? DeskLyricsX { get; set; }                   // 桌面歌词窗口位置（屏幕坐标 X）
    public int? DeskLyricsY { get; set; }                   // 桌面歌词窗口位置（屏幕坐标 Y）
    public double DeskLyricsFontSize { get; set; } = 30;    // 歌词主字号
    public string DeskLyricsColor { get; set; } = "#FFFF6FAE"; // 桌面歌词当前句颜色（#AARRGGBB，默认粉色）
    public bool ShowTray { get; set; } = true;              // 系统托盘图标
    public string MvQuality { get; set; } = "360p";         // MV 画质档首选（"360p"/"720p"/"1080p"）

    /// <summary>读取状态文件；不存在或损坏时返回默认状态。</summary>
    public static PlayerState Load(string path)
    {
        // Any exception, such as an unreadable file or malformed JSON, lands in the catch and
        // yields defaults. A literal JSON null also yields defaults.
        try { if (File.Exists(path)) return JsonSerializer.Deserialize<PlayerState>(File.ReadAllText(path)) ?? new PlayerState(); }
        catch { /* 文件损坏 → 使用默认 */ }
        return new PlayerState();
    }

    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Opts));
        // The full text goes to the .tmp file first and is then moved over the target with
        // overwrite. This keeps a partly written file from replacing the previous state.
        File.Move(tmp, path, true);
    }

    /// <summary>把保存的 id 列表按当前目录解析回 Song 列表（保持顺序，已不存在的曲目自动跳过）。</summary>
    public (List<Song> Queue, int CurrentIndex) Resolve(IEnumerable<Song> catalog)
    {
        var map = catalog.GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.First()); // 容错：重复 id 取首条
        // Ids missing from the catalog are dropped, so positions shift. For example, queue [a,x,b]
        // with x gone and CurrentId b gives ([a,b], 1). CurrentIndex is -1 when CurrentId is null
        // or no longer found.
        var q = QueueIds.Where(map.ContainsKey).Select(id => map[id]).ToList();
        return (q, CurrentId == null ? -1 : q.FindIndex(s => s.Id == CurrentId));
    }
}

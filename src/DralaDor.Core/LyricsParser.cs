/*
 * Turns lyric sources, either a JSON document or LRC text, into lists of timed lines sorted by
 * seconds. It then finds the line active at a playback time by binary search over such a list.
 * Both parsers sort their output, and FindLineIndex depends on that order.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using DralaDor.Core.Models;

namespace DralaDor.Core;

public static class LyricsParser
{
    private static readonly JsonSerializerOptions Opts = new() { PropertyNameCaseInsensitive = true };
    /// <summary>LRC 行时间标签：[mm:ss] / [mm:ss.xx] / [mm:ss:xx] / 毫秒位 1–3 位</summary>
    private static readonly Regex Tag = new(@"\[(\d{1,3}):(\d{1,2}(?:[.:]\d{1,3})?)\]", RegexOptions.Compiled);

    /// <summary>解析 JSON 歌词：{lines:[{t,text}]}</summary>
    public static IReadOnlyList<LyricLine> ParseJson(string json)
    {
        var doc = JsonSerializer.Deserialize<Doc>(json, Opts);
        // A null document or a missing lines array yields an empty list. Entries with a negative
        // time are dropped, and null text becomes an empty string.
        return (doc?.Lines ?? new List<Raw>())
            .Where(l => l.T >= 0)
            .Select(l => new LyricLine(l.T, l.Text ?? ""))
            .OrderBy(l => l.Time)
            .ToList();
    }

    /// <summary>解析 LRC 文本（.lrc）。</summary>
    public static IReadOnlyList<LyricLine> ParseLrc(string lrc)
    {
        var result = new List<LyricLine>();
        foreach (var raw in lrc.Split('\n'))
        {
            var ln = raw.TrimEnd('\r');
            var tags = Tag.Matches(ln);
            if (tags.Count == 0) continue;                        // 跳过元数据行 [ar:xxx]
            // The text is the line with every tag removed, so a line such as "[00:12.5][01:30]Hi"
            // adds "Hi" twice, at 12.5 s and at 90 s.
            var text = Tag.Replace(ln, "").Trim();
            foreach (Match tm in tags)
            {
                // A colon before the fraction is turned into a dot, so "07:50" parses as 7.5
                // seconds. The invariant culture keeps the dot as the decimal separator on any
                // locale.
                var sec = double.Parse(tm.Groups[2].Value.Replace(':', '.'), CultureInfo.InvariantCulture);
                result.Add(new LyricLine(int.Parse(tm.Groups[1].Value) * 60 + sec, text));
            }
        }
        return result.OrderBy(l => l.Time).ToList();
    }

    /// <summary>二分查找当前正在唱的句子下标（lines 已按时间升序）。返回 -1 表示 t 还没到第一句</summary>
    public static int FindLineIndex(IReadOnlyList<LyricLine> lines, double t)
    {
        int lo = 0, hi = lines.Count - 1, idx = -1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            // Keeps the last index whose time is at or before t. With times 0, 5 and 9, t = 6
            // gives 1, and any t below 0 gives -1.
            if (lines[mid].Time <= t) { idx = mid; lo = mid + 1; }
            else hi = mid - 1;
        }
        return idx;
    }

    private sealed class Doc { public List<Raw>? Lines { get; set; } }
    private sealed class Raw { public double T { get; set; } public string? Text { get; set; } }
}

/*
 * Keeps downloaded MP3s in one directory so songs can play from disk. PrefetchAsync streams a song
 * into a .part file, renames it into place, then trims the directory. TryGet returns the path and
 * bumps the file's last-access time, which Trim uses to keep the most recently accessed files
 * within the byte budget.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using DralaDor.Core.Models;

namespace DralaDor.Playback;

/// <summary>
/// MP3 本地缓存。目的：秒切歌（命中时不再发起网络请求、不受站点压制/限速波动影响）。
/// 只做统一的字节预算裁剪（最久未访问先删），以最省心为优先。
/// </summary>
public sealed class AudioCache
{
    private readonly HttpClient _http;
    private readonly string _dir;
    private readonly long _maxBytes;
    /// <summary>
    /// Song ids currently downloading, guarded by a lock on the set itself, so two concurrent
    /// prefetches of one id never write the same .part file.
    /// </summary>
    private readonly HashSet<string> _inFlight = new();

    public AudioCache(HttpClient http, string dir, long maxBytes)
    {
        _http = http;
        _dir = dir;
        _maxBytes = maxBytes;
        Directory.CreateDirectory(dir);
        // 清理上次崩溃留下的未完成文件
        foreach (var p in Directory.GetFiles(dir, "*.part")) TryDelete(p);
    }

    /// <summary>
    /// Invalid file-name characters are dropped from the id, e.g. "a:b" becomes "ab.mp3".
    /// </summary>
    private string PathFor(Song s) =>
        Path.Combine(_dir, string.Concat(s.Id.Split(Path.GetInvalidFileNameChars())) + ".mp3");

    /// <summary>命中返回本地路径，并刷新访问时间（用于 LRA 裁剪顺序）。</summary>
    public string? TryGet(Song s)
    {
        var p = PathFor(s);
        if (!File.Exists(p)) return null;
        try { File.SetLastAccessTimeUtc(p, DateTime.UtcNow); } catch { }
        return p;
    }

    /// <summary>后台预取：先写 .part 再原子改名，绝不让播放器读到半截文件。</summary>
    public async Task PrefetchAsync(Song s, CancellationToken ct = default)
    {
        if (s.Mp3Url == null || TryGet(s) != null) return;
        lock (_inFlight)
            if (!_inFlight.Add(s.Id)) return;
        var final = PathFor(s);
        var part = final + ".part";
        try
        {
            using var resp = await _http.GetAsync(s.Mp3Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            await using (var fs = File.Create(part))
                await resp.Content.CopyToAsync(fs, ct).ConfigureAwait(false);
            // Only a fully copied download gets the .mp3 name that TryGet checks for.
            File.Move(part, final, overwrite: true);
            Trim();
        }
        catch (Exception ex)
        {
            // Any failure, cancellation included, is swallowed: the partial file is removed and
            // one tab-separated line goes to the log.
            TryDelete(part);
            try { File.AppendAllText(Path.Combine(_dir, "prefetch-errors.log"), $"{DateTimeOffset.Now:o}\t{s.Id}\t{ex.GetType().Name}: {ex.Message}\n"); }
            catch { }
        }
        finally { lock (_inFlight) _inFlight.Remove(s.Id); }
    }

    private void Trim()
    {
        var files = new DirectoryInfo(_dir).GetFiles("*.mp3")
            .OrderByDescending(f => f.LastAccessTimeUtc).ToList();
        long used = 0;
        foreach (var f in files)
        {
            used += f.Length;
            // Once the running total passes the budget, every older file is deleted: with 10 MB
            // allowed and files of 4, 4, 4 MB newest first, totals run 4, 8, 12 and only the
            // oldest goes.
            if (used > _maxBytes) TryDelete(f.FullName);
        }
    }

    private static void TryDelete(string p) { try { File.Delete(p); } catch { } }
}

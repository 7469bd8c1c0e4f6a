/*
 * Wraps one Windows MediaPlayer for song playback. Load picks a source (cached MP3, then Opus if
 * allowed, then streamed MP3) and attaches title, artist and cover. It then either plays at once
 * or, on MediaOpened, waits for enough download before playing. OnMediaFailed walks a fallback
 * chain from Opus to MP3 to the mirror host, remembering an Opus failure in the caps file. Session
 * events are re-raised as state, buffering and position events, and the first real advance past
 * the start point raises FirstAudio with the time since Load.
 */
using System;
using System.Diagnostics;
using System.IO;
using DralaDor.Core;
using DralaDor.Core.Models;
using Windows.Media;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage.Streams;

namespace DralaDor.Playback;

/// <summary>
/// 基于 MediaPlayer。开启 CommandManager，SMTC 上下曲铺满按钮区。
/// 可选 Opus，自动回退 MP3；本地优先（AudioCache）命中即离线秒开。
/// </summary>
public sealed class MediaPlayerService : IPlaybackService, IDisposable
{
    private readonly MediaPlayer _player = new();
    private readonly AudioCache? _cache;
    private readonly string? _capsPath;
    private readonly bool _legacy;
    /// <summary>
    /// Song of the latest Load, reused by the failure fallbacks.
    /// </summary>
    private Song? _current;
    private bool _autoPlay = true;
    /// <summary>
    /// True when the current source is an MP3, cached or streamed; decides whether the MP3 fallback
    /// is still left and whether an open counts as proof of Opus support.
    /// </summary>
    private bool _usingMp3;
    /// <summary>
    /// Resume point: applied on MediaOpened and used as the baseline for the buffering target and
    /// the first-audio check.
    /// </summary>
    private TimeSpan _start;

    // TTFA：点播放 → 真正有声音的耗时
    private readonly Stopwatch _ttfa = new();
    /// <summary>
    /// Set by an autoplay Load and cleared once FirstAudio fires, so it is raised at most once per
    /// load.
    /// </summary>
    private bool _ttfaPending;
    /// <summary>
    /// Label of the chosen source; StartWhenBufferedAsync treats any label containing 缓存 as a local
    /// file and skips the wait.
    /// </summary>
    private string _sourceKind = "";

    // 缓冲与站点探测
    private readonly bool _preferOpus;
    private readonly double _preBufferSec;
    private readonly int _preBufferMaxWait;
    /// <summary>
    /// Limits the mirror-host retry to one per Load.
    /// </summary>
    private bool _triedOtherHost;
    /// <summary>
    /// Incremented on every Load; a pending buffered start compares against it and gives up once a
    /// newer load has begun.
    /// </summary>
    private int _loadGen;

    public event EventHandler<bool>? StateChanged;
    public event EventHandler<bool>? BufferingChanged;
    public event EventHandler<PlaybackPosition>? PositionChanged;
    public event EventHandler? MediaEnded;
    public event EventHandler? NextRequested;
    public event EventHandler? PreviousRequested;
    public event EventHandler<string>? Failed;
    /// <summary>点播放 → 真正出声 的耗时。</summary>
    public event EventHandler<(TimeSpan ttfa, string source, string songId)>? FirstAudio;

    /// <summary>这台机器实际支持 Opus 吗？null=还没试过/没缓存。以实际打开结果为准，不靠静态嗅探。</summary>
    public bool? OpusSupported { get; private set; }
    public string CurrentFormat { get; private set; } = "";

    public bool IsPlaying => _player.PlaybackSession.PlaybackState == MediaPlaybackState.Playing;

    public double Volume
    {
        get => _player.Volume;
        // Out-of-range values are clamped, e.g. 1.5 becomes 1 and -0.2 becomes 0.
        set => _player.Volume = Math.Clamp(value, 0, 1);
    }

    public MediaPlayerService(AudioCache? cache = null, string? capsPath = null,
                              bool legacy = false, bool preferOpus = false,
                              double preBufferSeconds = 4, int preBufferMaxWaitMs = 1500)
    {
        _cache = legacy ? null : cache;     // legacy 不走缓存，复现本项目第一天的形状
        _capsPath = capsPath;
        _legacy = legacy;
        _preferOpus = legacy || preferOpus;  // legacy 一定是 Opus-first
        _preBufferSec = legacy ? 0 : Math.Max(0, preBufferSeconds);  // 缓冲够了才开口
        _preBufferMaxWait = preBufferMaxWaitMs;
        // Content other than opus=1 or opus=0 leaves support unknown, so Opus is still tried.
        if (!legacy && capsPath != null && File.Exists(capsPath))
            OpusSupported = File.ReadAllText(capsPath).Trim() switch { "opus=1" => true, "opus=0" => false, _ => null };

        _player.AudioCategory = MediaPlayerAudioCategory.Media;
        var cmd = _player.CommandManager;
        cmd.IsEnabled = true;
        cmd.NextBehavior.EnablingRule = MediaCommandEnablingRule.Always;
        cmd.PreviousBehavior.EnablingRule = MediaCommandEnablingRule.Always;   // ← 解锁 SMTC 的 App 自体按钮空间
        // Marking the commands handled hands SMTC next/previous to the caller through
        // NextRequested and PreviousRequested.
        cmd.NextReceived += (_, e) => { e.Handled = true; NextRequested?.Invoke(this, EventArgs.Empty); };
        cmd.PreviousReceived += (_, e) => { e.Handled = true; PreviousRequested?.Invoke(this, EventArgs.Empty); };

        _player.MediaFailed += OnMediaFailed;
        _player.MediaOpened += (_, _) =>
        {
            // Opus 成功打开才有资格下「这台支持 Opus」的结论
            if (!_usingMp3 && OpusSupported != true) Learn(true);
            // Seeking only after the source has opened is what applies the resume point.
            if (_start > TimeSpan.Zero) _player.PlaybackSession.Position = _start;
            // The current generation is captured so a wait begun for an earlier song cannot start
            // playback after a newer Load.
            if (_autoPlay) _ = StartWhenBufferedAsync(_loadGen);
        };
        _player.MediaEnded += (_, _) => MediaEnded?.Invoke(this, EventArgs.Empty);

        var ses = _player.PlaybackSession;
        ses.PlaybackStateChanged += (s, _) =>
        {
            StateChanged?.Invoke(this, IsPlaying);
            var st = s.PlaybackState;
            // Opening counts as buffering too, so listeners see buffering while the source is
            // still opening.
            BufferingChanged?.Invoke(this, st == MediaPlaybackState.Buffering || st == MediaPlaybackState.Opening);
        };
        ses.BufferingStarted += (_, _) => BufferingChanged?.Invoke(this, true);
        // 缓冲追平了
        ses.BufferingEnded += (_, _) => BufferingChanged?.Invoke(this, false);
        ses.PositionChanged += (s, _) =>
        {
            // The 50 ms margin past the start means playback has actually advanced, not just
            // landed on the seek position.
            if (_ttfaPending && s.PlaybackState == MediaPlaybackState.Playing && s.Position > _start + TimeSpan.FromMilliseconds(50))
            {
                _ttfaPending = false;
                _ttfa.Stop();
                FirstAudio?.Invoke(this, (_ttfa.Elapsed, _sourceKind, _current?.Id ?? ""));
            }
            PositionChanged?.Invoke(this, new PlaybackPosition(s.Position, s.NaturalDuration));
        };
    }

    private void Learn(bool supported)
    {
        // Legacy mode never records or persists support.
        if (_legacy) return;
        OpusSupported = supported;
        try { if (_capsPath != null) File.WriteAllText(_capsPath, supported ? "opus=1" : "opus=0"); } catch { }
    }

    public void Play(Song song) => Load(song, autoPlay: true, start: TimeSpan.Zero);

    /// <summary>自动播放：等缓冲够（或超时）再开口。这就是「打开就不断片」的关键。</summary>
    private async Task StartWhenBufferedAsync(int gen)
    {
        var s = _player.PlaybackSession;
        double total = s.NaturalDuration.TotalSeconds;
        bool local = _sourceKind.Contains("缓存");     // 本地文件不需要等
        if (_preBufferSec > 0 && !local && total > 0)
        {
            BufferingChanged?.Invoke(this, true);
            // Target is the share of the file covering the start point plus the pre-buffer, capped
            // at 1: resuming at 30 s with 4 s of pre-buffer in a 200 s song needs 34/200 = 0.17
            // downloaded.
            double need = Math.Min(1.0, (_start.TotalSeconds + _preBufferSec) / total);
            var sw = Stopwatch.StartNew();
            // Polls every 50 ms and stops on reaching the target, on the max wait (1500 ms by
            // default), or when a newer Load bumps the generation; playback then starts anyway
            // unless superseded or autoplay is off.
            while (gen == _loadGen && s.DownloadProgress < need && sw.ElapsedMilliseconds < _preBufferMaxWait)
                await Task.Delay(50);
        }
        if (gen == _loadGen && _autoPlay)
            _player.Play();
    }

    /// <summary>
    /// 在两个镜像域名之间互换地址；不认识的地址返回 null。
    /// </summary>
    private static Uri? OtherHost(string? url)
    {
        if (url == null) return null;
        if (url.Contains("://dralador.com/")) return new Uri(url.Replace("://dralador.com/", "://opendoremi.com/"));
        if (url.Contains("://opendoremi.com/")) return new Uri(url.Replace("://opendoremi.com/", "://dralador.com/"));
        return null;
    }

    public void Load(Song song, bool autoPlay, TimeSpan start)
    {
        // Bumping the generation first cancels any buffered start still waiting for the previous
        // song.
        _loadGen++; _triedOtherHost = false;
        _autoPlay = autoPlay; _start = start; _current = song;
        _ttfa.Restart(); _ttfaPending = autoPlay;

        // 优先级：本地 MP3 缓存（命中=离线秒开）→ Opus/MP3 搭配 → MP3-only
        var local = _cache?.TryGet(song);
        if (local != null)
        {
            _usingMp3 = true; _sourceKind = "MP3 缓存";
            SetSource(song, new Uri(local));
        }
        else if (song.OpusUrl != null && _preferOpus && (_legacy || OpusSupported != false))
        {
            _usingMp3 = false; _sourceKind = "Opus 流";
            SetSource(song, new Uri(song.OpusUrl));
        }
        else if (song.Mp3Url != null)
        {
            _usingMp3 = true; _sourceKind = "MP3 流";
            SetSource(song, new Uri(song.Mp3Url));
        }
        else
        {
            // Returns before touching the player, so its current source is left as it was.
            Failed?.Invoke(this, "该歌曲没有可用音频"); return;
        }

        // 流式才需要等缓冲；本地文件瞬开。legacy 不等。
        if (autoPlay && (_legacy || _preBufferSec <= 0)) _player.Play();
    }

    /// <summary>这首是否已经本地缓存。</summary>
    public bool IsCached(Song song) => _cache?.TryGet(song) != null;

    /// <summary>
    /// Fire-and-forget; does nothing without a cache, which includes legacy mode.
    /// </summary>
    public void Prefetch(Song song) => _ = _cache?.PrefetchAsync(song);

    private void SetSource(Song song, Uri uri)
    {
        var item = new MediaPlaybackItem(MediaSource.CreateFromUri(uri));
        // 把元数据挂上去 → SMTC/音量合成器就会有可能显示封面
        var props = item.GetDisplayProperties();
        props.Type = MediaPlaybackType.Music;
        props.MusicProperties.Title = song.Title;
        props.MusicProperties.Artist = song.Singer;
        if (song.Cover != null)
            props.Thumbnail = RandomAccessStreamReference.CreateFromUri(new Uri(song.Cover));
        item.ApplyDisplayProperties(props);

        // Set before assigning the source, so the format reflects the attempt even if it later
        // fails.
        CurrentFormat = _usingMp3 ? "MP3" : "Opus";
        _player.Source = item;
    }

    private void OnMediaFailed(MediaPlayer sender, MediaPlayerFailedEventArgs e)
    {
        // Opus 栽了 → 马上改走 MP3，续播。这样「页面支持 Opus」就只会犯错一次。
        if (!_usingMp3 && _current?.Mp3Url != null)
        {
            // An Opus failure with an MP3 available marks Opus unsupported and reopens as MP3;
            // outside legacy, MediaOpened starts it after buffering.
            Learn(false);
            _usingMp3 = true; _sourceKind = _legacy ? "Opus 失败→MP3" : "Opus 失败→MP3(已记住)";
            SetSource(_current, new Uri(_current.Mp3Url));
            if (_autoPlay && _legacy) _player.Play();
            return;
        }
        // MP3 也栽了 → 换镜像站点
        if (!_triedOtherHost && _current != null)
        {
            // The mirror swap uses the MP3 URL, so it also applies when a cached file failed; an
            // unrecognised host falls through to Failed.
            var other = OtherHost(_current.Mp3Url);
            if (other != null)
            {
                _triedOtherHost = true;
                _usingMp3 = true; _sourceKind = "MP3 流(备用站点)";
                SetSource(_current, other);
                return;                       // 不要 Play()：等 MediaOpened 看结果
            }
        }
        // Reached only when no fallback remains, carrying the player's error message.
        Failed?.Invoke(this, e.ErrorMessage);
    }

    public void TogglePlayPause()
    {
        // Pausing leaves autoplay as it was; resuming sets it, so a source reopened later by a
        // fallback also starts by itself.
        if (IsPlaying) _player.Pause();
        else { _autoPlay = true; _player.Play(); }
    }

    /// <summary>
    /// Seeks the current item directly; unlike the Load start point, this is not reapplied on a
    /// later open.
    /// </summary>
    public void Seek(TimeSpan position) => _player.PlaybackSession.Position = position;

    /// <summary>开关系统媒体控件（SMTC）的按钮。</summary>
    public void SetSystemControlsEnabled(bool enabled) => _player.CommandManager.IsEnabled = enabled;

    public void Dispose() => _player.Dispose();
}

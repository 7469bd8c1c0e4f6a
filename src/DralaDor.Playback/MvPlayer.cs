/*
 * Plays a song's music video through a WinRT MediaPlayer. It opens an HLS stream via an
 * AdaptiveMediaSource when an HLS URL exists and switches to the single MP4 URL when HLS cannot be
 * created or later fails. OpenAsync records the song, MV info and quality. ApplyQuality turns that
 * quality into bitrate bounds through MvQualityPolicy. Player and session callbacks raise
 * StatusChanged, BufferingChanged and Failed. The _usingMp4 flag limits the MP4 switch to once per
 * OpenAsync, and repeated stalls at 480p step the stream down to 360p.
 */
using DralaDor.Core.Models;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Media.Streaming.Adaptive;

namespace DralaDor.Playback;

public sealed class MvPlayer : IDisposable
{
  public MediaPlayer Player { get; } = new();
  public bool UsingMp4 => _usingMp4;
  public string? CurrentLabel { get; private set; }
  public bool IsPlaying => Player.PlaybackSession.PlaybackState == MediaPlaybackState.Playing;

  public event EventHandler<string>? StatusChanged;
  public event EventHandler<string>? Failed;
  public event EventHandler<bool>? BufferingChanged;

  private AdaptiveMediaSource? _ams;
  private Song? _song;
  private MvInfo _mv = new();
  private MvQuality _quality = MvQualityPolicy.Default;
  private readonly string? _logPath;
  private bool _usingMp4;
  private bool _disposed;
  private int _stalls;
  private DateTime _lastStall;

  public MvPlayer(string? logPath = null)
  {
    _logPath = logPath;
    Player.AudioCategory = MediaPlayerAudioCategory.Movie;
    Player.RealTimePlayback = false;
    // The command manager stays on for system media controls, but next and previous are never
    // enabled, since a single video has no track to skip to.
    var mgr = Player.CommandManager; mgr.IsEnabled = true;
    mgr.NextBehavior.EnablingRule = MediaCommandEnablingRule.Never;
    mgr.PreviousBehavior.EnablingRule = MediaCommandEnablingRule.Never;

    Player.MediaFailed += (_, e) =>
    {
      Log($"MediaFailed {(_usingMp4 ? "mp4" : "hls")} {e.Error} {e.ErrorMessage} {e.ExtendedErrorCode?.HResult:X}");
      // The first failure while on HLS tries MP4. If MP4 is already in use or has no URL, TryMp4
      // returns false and Failed is raised instead.
      if (!_usingMp4 && TryMp4("HLS 播放失败")) return;
      Failed?.Invoke(this, "MV 加载失败：" + (string.IsNullOrWhiteSpace(e.ErrorMessage) ? e.Error.ToString() : e.ErrorMessage));
    };
    var s = Player.PlaybackSession;
    s.BufferingStarted += (_, __) => { BufferingChanged?.Invoke(this, true); OnStall(); };
    s.BufferingEnded += (_, __) => BufferingChanged?.Invoke(this, false);
    // Opening counts as buffering too, so the indicator also covers the initial load and turns off
    // in any other state.
    s.PlaybackStateChanged += (ses, __) => BufferingChanged?.Invoke(this, ses.PlaybackState is MediaPlaybackState.Opening or MediaPlaybackState.Buffering);
  }

  /// <summary>
  /// Writes one tab-separated line of timestamp, song id and message. It does nothing without a
  /// path, and write errors are swallowed so logging cannot interrupt playback.
  /// </summary>
  public void Log(string msg) { if (_logPath is null) return; try { File.AppendAllText(_logPath, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff}\t{_song?.Id}\t{msg}\n"); } catch { } }

  /// <summary>Open MV. Prefers HLS at the user's quality; auto-falls back to MP4.</summary>
  public async Task OpenAsync(Song song, MvInfo mv, MvQuality quality, bool autoPlay = true)
  {
    // The previous adaptive source is detached first so its events cannot change the new video's
    // label. The fields below are then reset so fallback and stall counting start fresh.
    DropAms();
    _song = song; _mv = mv; _quality = quality; _usingMp4 = false; _stalls = 0;
    Log($"open quality={MvQualityPolicy.Format(quality)} hls={mv.HlsUrl} mp4={mv.Mp4Url}");

    if (mv.HlsUrl is { } hls)
    {
      try
      {
        var created = await AdaptiveMediaSource.CreateFromUriAsync(new Uri(hls));
        // Disposed while awaiting creation, so the player must not be touched.
        if (_disposed) return;
        if (created.Status == AdaptiveMediaSourceCreationStatus.Success)
        {
          _ams = created.MediaSource;
          Log("hls bitrates=" + string.Join(",", _ams.AvailableBitrates));
          // Bitrate limits are applied before the source goes to the player, and the label below
          // reads the initial bitrate they may have changed.
          ApplyQuality();
          _ams.PlaybackBitrateChanged += OnBitrateChanged;
          _ams.DownloadFailed += OnDownloadFailed;
          SetItem(MediaSource.CreateFromAdaptiveMediaSource(_ams));
          CurrentLabel = $"{MvQualityPolicy.HeightFor(_ams.InitialBitrate, _ams.AvailableBitrates, _mv.Variants)}p";
          Status();
          if (autoPlay) Player.Play();
          return;
        }
        Log($"hls create failed {created.Status} http={created.HttpResponseMessage?.StatusCode} {created.ExtendedError?.Message}");
      }
      catch (Exception ex) { Log("hls exception " + ex.Message); }
    }
    // Without an HLS URL the reason is null, so the status shows a plain MP4 label. Failed is
    // raised only when there is no MP4 URL either.
    if (!TryMp4(mv.HlsUrl is null ? null : "HLS 不可用", autoPlay))
      Failed?.Invoke(this, "MV 暂时无法播放，请稍后再试");
  }

  private bool TryMp4(string? reason, bool autoPlay = true)
  {
    if (_usingMp4 || _mv.Mp4Url is not { } url || _disposed) return false;
    // MP4 is always labelled 480p, and DropAms clears the player source before the file source
    // replaces it.
    _usingMp4 = true; DropAms(); CurrentLabel = "480p";
    Log("fallback mp4 (" + reason + ")");
    SetItem(MediaSource.CreateFromUri(new Uri(url)));
    StatusChanged?.Invoke(this, reason is null ? "MP4 · 480p" : $"MP4 · 480p（{reason}，已切换）");
    if (autoPlay) Player.Play();
    return true;
  }

  private void SetItem(MediaSource src)
  {
    var item = new MediaPlaybackItem(src);
    if (_song is not null)
    {
      var props = item.GetDisplayProperties();
      props.Type = Windows.Media.MediaPlaybackType.Video;
      props.VideoProperties.Title = _song.Title + "（MV）";
      props.VideoProperties.Subtitle = _song.Singer;
      // The MV poster wins over the song cover, and a malformed URI only leaves the thumbnail
      // unset.
      var poster = _mv.Poster ?? _song.Cover;
      if (poster is not null) { try { props.Thumbnail = Windows.Storage.Streams.RandomAccessStreamReference.CreateFromUri(new Uri(poster)); } catch { } }
      item.ApplyDisplayProperties(props);
    }
    Player.Source = item;
  }

  /// <summary>User switch 480p/360p/auto: apply immediately.</summary>
  public void SetQuality(MvQuality q)
  {
    // The stall count is reset so stalls from before a manual choice cannot trigger an immediate
    // step-down.
    _quality = q; _stalls = 0;
    Log("quality -> " + MvQualityPolicy.Format(q));
    ApplyQuality();
    Status();
  }

  private void ApplyQuality()
  {
    if (_ams is null) return;
    var (init, min, max) = MvQualityPolicy.Bitrates(_ams.AvailableBitrates, _mv.Variants, _quality);
    // A zero initial bitrate means the policy found nothing usable, so current limits are kept.
    if (init == 0) return;
    try { _ams.InitialBitrate = init; } catch { }
    // The minimum is cleared before the maximum is set and restored afterwards, so the old minimum
    // never sits above the new maximum.
    _ams.DesiredMinBitrate = null;
    _ams.DesiredMaxBitrate = max;
    _ams.DesiredMinBitrate = min;
    Log($"apply {MvQualityPolicy.Format(_quality)} init={init} min={min} max={max}");
  }

  private void OnBitrateChanged(AdaptiveMediaSource s, AdaptiveMediaSourcePlaybackBitrateChangedEventArgs e)
  {
    var h = MvQualityPolicy.HeightFor(e.NewValue, s.AvailableBitrates, _mv.Variants);
    // Falls back to kbps when no height matches, e.g. 1200000 becomes "1200 kbps".
    CurrentLabel = h > 0 ? $"{h}p" : $"{e.NewValue / 1000} kbps";
    Log($"bitrate {e.OldValue}->{e.NewValue} ({CurrentLabel}) audioOnly={e.AudioOnly}");
    Status();
  }

  private void OnDownloadFailed(AdaptiveMediaSource source, AdaptiveMediaSourceDownloadFailedEventArgs e)
  { Log($"download failed {e.ResourceType} {e.ResourceUri} {e.HttpResponseMessage?.StatusCode}"); }

  // Detach the old adaptive source (its bitrate events must not touch the label/status), then free it.
  private void DropAms()
  {
    if (_ams is null) return;
    _ams.PlaybackBitrateChanged -= OnBitrateChanged;
    _ams.DownloadFailed -= OnDownloadFailed;
    Player.Source = null; _ams.Dispose(); _ams = null;
  }

  private void OnStall()
  {
    var now = DateTime.UtcNow;
    // Buffering in the first second is start-up loading, not a stall.
    if (Player.PlaybackSession.Position < TimeSpan.FromSeconds(1)) return;
    // Stalls under 30 s apart accumulate: stalls at 0 s and 20 s give a count of 2, while a later
    // one at 60 s resets the count to 1.
    _stalls = now - _lastStall < TimeSpan.FromSeconds(30) ? _stalls + 1 : 1;
    _lastStall = now;
    Log($"stall #{_stalls}");
    // Only an explicit 480p HLS choice steps down, and once the quality becomes 360p this cannot
    // repeat.
    if (_stalls >= 2 && _quality == MvQuality.P480 && _ams is not null)
    {
      _quality = MvQuality.P360; ApplyQuality();
      Log("auto step-down 480p -> 360p after stalls");
      StatusChanged?.Invoke(this, "HLS · 360p（网络较慢，已自动降为流畅）");
    }
  }

  private void Status()
  {
    var m = _quality == MvQuality.Auto ? "自动" : "手动";
    StatusChanged?.Invoke(this, _usingMp4 ? "MP4 · 480p" : $"HLS · {CurrentLabel}（{m}）");
  }

  public void TogglePlayPause() { if (IsPlaying) Player.Pause(); else Player.Play(); }

  public void Dispose()
  {
    if (_disposed) return;
    _disposed = true;
    // Wrapped in a try so that, even if these calls throw, the adaptive source and player are
    // still freed.
    try { Player.Pause(); Player.Source = null; } catch { }
    DropAms();
    Player.Dispose();
    Log("closed");
  }
}

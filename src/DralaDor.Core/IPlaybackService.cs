namespace DralaDor.Core;

/// <summary>一次播放位置 + 总时长快照</summary>
public sealed record PlaybackPosition(TimeSpan Position, TimeSpan Duration);

/// <summary>
/// 播放引擎抽象。
/// </summary>
public interface IPlaybackService
{
    /// <summary>
    /// The bool argument is true when playback is running and false when paused.
    /// </summary>
    event EventHandler<bool>? StateChanged;          // 播放/暂停
    /// <summary>
    /// Each snapshot carries the duration along with the position, so listeners need no second call
    /// to get it.
    /// </summary>
    event EventHandler<PlaybackPosition>? PositionChanged;
    event EventHandler? MediaEnded;
    event EventHandler? NextRequested;               // 系统媒体键 下一首
    event EventHandler? PreviousRequested;           // 系统媒体键 上一首
    event EventHandler<string>? Failed;              // 不可恢复的播放错误
    event EventHandler<bool>? BufferingChanged;      // 缓冲中/已恢复

    bool IsPlaying { get; }
    /// <summary>
    /// Reports the format of the current source.
    /// </summary>
    string CurrentFormat { get; }                    // "opus" | "mp3" | "n/a"
    double Volume { get; set; }                      // 0..1

    void Play(Models.Song song);                     // == Load(song, autoPlay:true, start:0)
    /// <summary>加载并（可选）自动播放。start &gt; 0 时从该位置续播（用于音频→MV 无缝衔接）。</summary>
    void Load(Models.Song song, bool autoPlay, TimeSpan start);
    void TogglePlayPause();
    void Seek(TimeSpan position);

    /// <summary>后台预拉取下一首（下载到本地缓存，不占用当前播放状态）。</summary>
    void Prefetch(Models.Song song);

    /// <summary>设置系统媒体控件开关（Windows SMTC / Linux MPRIS / Android 通知栏）。</summary>
    public void SetSystemControlsEnabled(bool enabled) { }
}

/*
 * Playback tuning from the Playback section. PreferOpus defaults to false, and prebuffering waits
 * for 4 seconds of audio but for at most 1500 ms.
 */
using System.Text.Json;

namespace DralaDor.App.Services;

/// <summary>播放器调参（appsettings.json Playback 节）：服务端有 Opus 版本时的偏好。</summary>
public sealed class PlaybackOptions
{
    public static PlaybackOptions Load() => AppSettings.Section<PlaybackOptions>("Playback");

    public bool PreferOpus { get; set; }

    /// <summary>起播预缓冲：远程音频攒够这么多秒再开播。0 = 不预缓冲。</summary>
    public double PreBufferSeconds { get; set; } = 4.0;

    /// <summary>预缓冲最长等待（ms）。</summary>
    public int PreBufferMaxWaitMs { get; set; } = 1500;
}

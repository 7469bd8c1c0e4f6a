/*
 * Holds the data shapes for songs, catalogs, lyric lines and MV variants read from JSON with
 * System.Text.Json. Song exposes its MV through EffectiveMv, which prefers the structured Mv
 * object and otherwise asks MvParser to build one from the flat legacy fields. HasMv is derived
 * from EffectiveMv. MvInfo is read through the custom converter named in its attribute.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DralaDor.Core.Models;

/// <summary>歌曲</summary>
public sealed class Song
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string? TitleOriginal { get; set; }
    public string Singer { get; set; } = "";
    public string? SingerId { get; set; }
    public string? SingerAvatar { get; set; }
    public string? SingerAvatarSmall { get; set; }
    /// <summary>
    /// Album is kept as a raw JsonElement, so any JSON shape is accepted without a typed model.
    /// </summary>
    public JsonElement? Album { get; set; }
    public string? Cover { get; set; }
    public string? Genre { get; set; }
    public int DurationSec { get; set; }
    public string? OpusUrl { get; set; }
    public string? Mp3Url { get; set; }
    public string? LyricsUrl { get; set; }
    public string? LyricsLrcUrl { get; set; }
    public string? MvHlsUrl { get; set; }

    /// <summary>结构化 MV</summary>
    public MvInfo? Mv { get; set; }
    /// <summary>兼容旧扁平格式（has_mv 等）</summary>
    [JsonPropertyName("has_mv")] public bool? HasMvFlag { get; set; }
    public string? MvUrl { get; set; }
    public string? MvMp4Url { get; set; }
    public string? MvPoster { get; set; }
    public double? MvDurationSec { get; set; }
    public List<int>? MvQualities { get; set; }

    /// <summary>有效 MV：结构化优先，否则由旧扁平字段合成；都无则 null（仅音频）</summary>
    [JsonIgnore]
    public MvInfo? EffectiveMv => Mv ?? MvParser.FromFlat(HasMvFlag, MvUrl, MvMp4Url, MvPoster, MvDurationSec, MvQualities);
    [JsonIgnore] public bool HasMv => EffectiveMv != null;

    public DateTimeOffset? PublishedAt { get; set; }
}

/// <summary>目录容器</summary>
public sealed class Catalog
{
    public string? Version { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
    public string? Site { get; set; }
    public string? Lang { get; set; }
    public int? Count { get; set; }
    /// <summary>
    /// Defaults to an empty list, so code that iterates Songs needs no null check when the JSON
    /// omits the property.
    /// </summary>
    public List<Song> Songs { get; set; } = new();
}

/// <summary>歌词行（时间单位：秒）</summary>
public sealed record LyricLine(double Time, string Text);

/// <summary>一档 MV 码率</summary>
public sealed class MvVariant
{
    public string Label { get; set; } = "";
    public int Height { get; set; }
    public int? Width { get; set; }
    public long Bandwidth { get; set; }
    public long? AverageBandwidth { get; set; }
    public string? Url { get; set; }
}

/// <summary>强类型 MV；反序列化由 MvInfoJsonConverter 负责。</summary>
[JsonConverter(typeof(MvInfoJsonConverter))]
public sealed class MvInfo
{
    public double? Duration { get; set; }
    public List<MvVariant> Variants { get; set; } = new();
    public string? HlsUrl { get; set; }
    public string? Mp4Url { get; set; }
    public string? Poster { get; set; }
}

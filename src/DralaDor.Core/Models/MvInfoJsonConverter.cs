/*
 * Converts MV info to and from JSON. Reading hands the whole value, JSON null included, to
 * MvParser.Parse, so every shape that parser accepts can be loaded. Writing emits one fixed object
 * with snake_case keys.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DralaDor.Core.Models;

public sealed class MvInfoJsonConverter : JsonConverter<MvInfo?>
{
    /// <summary>
    /// True so that Read also receives JSON null; MvParser.Parse returns null for it, because it is
    /// neither a string nor an object.
    /// </summary>
    public override bool HandleNull => true;

    public override MvInfo? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        return MvParser.Parse(doc.RootElement);
    }

    public override void Write(Utf8JsonWriter w, MvInfo? v, JsonSerializerOptions options)
    {
        if (v is null) { w.WriteNullValue(); return; }
        w.WriteStartObject();
        // Optional fields are left out rather than written as null; when read back, Get treats a
        // null value as absent anyway.
        if (v.Duration is { } d) w.WriteNumber("duration", d);
        if (v.HlsUrl != null) w.WriteString("hls_url", v.HlsUrl);
        if (v.Mp4Url != null) w.WriteString("mp4_url", v.Mp4Url);
        if (v.Poster != null) w.WriteString("poster", v.Poster);
        // The variants array is written even when it is empty. Its keys, such as
        // average_bandwidth, normalize to the names the parser looks up.
        w.WriteStartArray("variants");
        foreach (var x in v.Variants)
        {
            w.WriteStartObject();
            w.WriteString("label", x.Label);
            w.WriteNumber("height", x.Height);
            if (x.Width is { } ww) w.WriteNumber("width", ww);
            w.WriteNumber("bandwidth", x.Bandwidth);
            if (x.AverageBandwidth is { } ab) w.WriteNumber("average_bandwidth", ab);
            if (x.Url != null) w.WriteString("url", x.Url);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteEndObject();
    }
}

/*
 * Defines the CEO endpoint data. Messages and their result wrapper are bound by System.Text.Json.
 * Song-request status is read by hand from a JsonElement, so missing or mistyped fields fall back
 * to defaults instead of failing the whole parse. The computed members are marked JsonIgnore, so
 * they are never written out and never expected in the JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DralaDor.Api.Ceo;

/// <summary>CEO 端点返回的消息。</summary>
public sealed class CeoMessage
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "";
    public string? SenderNick { get; set; }
    public CeoText? Text { get; set; }
    /// <summary>
    /// Unix time in milliseconds, which Time converts; for example, 1000 becomes one second past
    /// the epoch.
    /// </summary>
    public long CreateAt { get; set; }
    public string? Client { get; set; }
    public string? InReplyTo { get; set; }

    /// <summary>正文（缺省时为空串）。</summary>
    [JsonIgnore]
    public string Content => Text?.Content ?? "";
    /// <summary>
    /// Only the exact, case-sensitive string "reply" counts, so "Reply" is not a reply.
    /// </summary>
    [JsonIgnore] public bool IsReply => Type == "reply";
    [JsonIgnore] public DateTimeOffset Time => DateTimeOffset.FromUnixTimeMilliseconds(CreateAt);
}

public sealed class CeoText
{
    public string? Content { get; set; }
}

public sealed class CeoMessagesResult
{
    public bool Ok { get; set; }
    public long Now { get; set; }
    public List<CeoMessage> Messages { get; set; } = [];
}

/// <summary>点歌工单状态。</summary>
public sealed class SongRequestStatus
{
    public string Id { get; set; } = "";
    public string Status { get; set; } = "";
    public string? Note { get; set; }
    public string? SongUrl { get; set; }
    public long? CreateAt { get; set; }
    public long? UpdatedAt { get; set; }

    /// <summary>
    /// Recomputed on each read through CeoClient.StatusLabel, so it follows Status if Status
    /// changes later.
    /// </summary>
    [JsonIgnore] public string StatusText => CeoClient.StatusLabel(Status);

    /// <summary>
    /// 容错解析：字段缺失或类型不符时取默认值。
    /// </summary>
    public static SongRequestStatus FromJson(JsonElement el) => new()
    {
        Id = Str(el, "id") ?? "",
        Status = Str(el, "status") ?? "",
        Note = Str(el, "note"),
        SongUrl = Str(el, "songUrl","song_url"),
        CreateAt = Long(el, "createdAt","createAt"),
        UpdatedAt = Long(el, "updatedAt"),
    };
    /// <summary>
    /// Returns the first listed name that is present with a string value. A name present with
    /// another kind is skipped, so "songUrl": 5 falls through to "song_url".
    /// </summary>
    internal static string? Str(JsonElement e, params string[] names)
    {
        foreach (var n in names)
            if (e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String) return v.GetString();
        return null;
    }
    /// <summary>
    /// Works like Str but for numbers; a fractional or out-of-range number fails TryGetInt64 and
    /// moves on to the next name, ending in null.
    /// </summary>
    static long? Long(JsonElement e, params string[] names)
    {
        foreach (var n in names)
            if (e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number
                && v.TryGetInt64(out var r)) return r;
        return null;
    }
}

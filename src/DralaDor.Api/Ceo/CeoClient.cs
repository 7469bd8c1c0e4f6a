/*
 * Wraps the message and song-request HTTP endpoints of two servers whose base URLs are fixed at
 * construction. Each public call checks its input locally, throwing CeoApiException before any
 * network traffic, then hands SendAsync a factory that builds the request from a base URL.
 * SendAsync runs SendOnceAsync against the chosen server. For calls that allow failover, it
 * repeats once on the other server when the first attempt fails at the network level.
 * SendOnceAsync maps non-success statuses to CeoErrorKind values and records LastServer whenever
 * any response arrives.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DralaDor.Api.Ceo;

/// <summary>
/// 留言与点歌服务的客户端。
///
/// 两件事：1）以管理员身份读写留言；2）点歌。
/// 网络失败时，允许转移的请求会改走另一台服务器重试一次。
/// </summary>
public sealed class CeoClient
{
    public const string DefaultBase = "https://ceo-cn.example/api/v1/ceo";

    public const int MaxMessage = 2000;
    public const int MaxPrompt = 500;
    public const int MaxContact = 100;

    /// <summary>上报给服务器的客户端标识。</summary>
    public const string ClientName = "windows";

    /// <summary>
    /// Shared options: property matching is case-insensitive when reading and names are camelCase
    /// when writing; they are used here when deserializing the messages result.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly HttpClient _http;
    private readonly string _cn;
    private readonly string _gl;

    /// <summary>默认使用的服务器。</summary>
    public CeoServer Server { get; set; }

    /// <summary>最近一次收到响应的服务器。</summary>
    public CeoServer? LastServer { get; private set; }

    public CeoClient(HttpClient http, CeoServer server = CeoServer.Cn,
        string? cnBase = null, string? glBase = null)
    {
        _http = http;
        Server = server;
        // Trailing slashes are removed so that appending paths such as "/message" never produces a
        // double slash.
        _cn = (cnBase ?? DefaultBase).TrimEnd('/');
        _gl = (glBase ?? "https://ceo-gl.example/api/v1/ceo").TrimEnd('/');
    }

    public string BaseOf(CeoServer s) => s == CeoServer.Cn ? _cn : _gl;

    /// <summary>字符数（代理对计 1）。</summary>
    public static int Length(string s)
    {
        // Counts code points rather than UTF-16 units. A high surrogate followed by a low
        // surrogate counts once, and an unpaired surrogate counts as one on its own. For "a😀",
        // s.Length is 3 but the result is 2, and MaxMessage, MaxPrompt and MaxContact are compared
        // against this count.
        var n = 0;
        for (var i = 0; i < s.Length; i++)
        {
            n++;
            if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                i++;
        }
        return n;
    }

    // ---- 以管理员身份（需令牌） ----

    /// <summary>以管理员身份发送留言，返回新留言的 id。</summary>
    public async Task<string> SendMessageAsync(string token, string text, CancellationToken ct = default)
    {
        // The token and the text are checked before any request is made, so these failures carry
        // no status code.
        if (string.IsNullOrWhiteSpace(token))
            throw new CeoApiException(CeoErrorKind.Unauthorized, null, "未设置管理员令牌");
        text = (text ?? "").Trim();
        if (text.Length == 0)
            throw new CeoApiException(CeoErrorKind.BadRequest, null, "消息不能为空");
        if (Length(text) > MaxMessage)
            throw new CeoApiException(CeoErrorKind.TooLong, null, $"消息不能超过 {MaxMessage} 字");

        using var doc = await SendAsync(b => Auth(new HttpRequestMessage(HttpMethod.Post, b + "/message")
        {
            Content = Body(new { text, client = ClientName }),
        }, token), Server, failover: true, ct);
        // A success response with no id, or with a null id, yields an empty string rather than an
        // error.
        return doc.RootElement.TryGetProperty("id", out var e) ? e.GetString() ?? "" : "";
    }

    /// <summary>拉取 since（毫秒）之后的留言。</summary>
    public async Task<CeoMessagesResult> GetMessagesAsync(string token, long since, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(token))
            throw new CeoApiException(CeoErrorKind.Unauthorized, null, "未设置管理员令牌");
        // Negative cursors are clamped to zero: since = -5 sends since=0. Polling does not fail
        // over, so a network failure reaches the caller.
        using var doc = await SendAsync(b => Auth(new HttpRequestMessage(HttpMethod.Get,
            $"{b}/messages?since={Math.Max(0, since)}"), token), Server, failover: false, ct);
        // A JSON null body deserializes to null and is replaced by an empty result.
        return doc.RootElement.Deserialize<CeoMessagesResult>(Json) ?? new CeoMessagesResult();
    }

    /// <summary>这个令牌是否是管理员。无效返回 false；网络问题抛异常。</summary>
    public async Task<bool> ValidateTokenAsync(string token, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(token)) return false;
        // Only Unauthorized becomes false; network, rate-limit and other errors keep propagating.
        // Any role other than exactly "admin" also gives false.
        try
        {
            using var doc = await SendAsync(b => Auth(new HttpRequestMessage(HttpMethod.Get, b + "/whoami"), token),
                Server, failover: true, ct);
            return doc.RootElement.TryGetProperty("role", out var e) && e.GetString() == "admin";
        }
        catch (CeoApiException ex) when (ex.Kind == CeoErrorKind.Unauthorized)
        {
            return false;
        }
    }

    // ---- 点歌 ----

    /// <summary>提交点歌。</summary>
    public async Task<SongRequestStatus> SubmitSongRequestAsync(string prompt, string? contact,
        CancellationToken ct = default)
    {
        prompt = (prompt ?? "").Trim();
        // A blank contact becomes null, which selects the body shape without a contact property
        // below.
        contact = string.IsNullOrWhiteSpace(contact) ? null : contact.Trim();
        if (prompt.Length == 0) throw new CeoApiException(CeoErrorKind.BadRequest, null, "请写下想要的歌");
        if (Length(prompt) > MaxPrompt)
            throw new CeoApiException(CeoErrorKind.TooLong, null, $"点歌内容不能超过 {MaxPrompt} 字");
        if (contact != null && Length(contact) > MaxContact)
            throw new CeoApiException(CeoErrorKind.BadRequest, null, $"联系方式不能超过 {MaxContact} 字");

        // Two anonymous types are used so that the contact key is absent, not null, when no
        // contact was given.
        object body = contact != null
            ? new { prompt, client = ClientName, contact }
            : new { prompt, client = ClientName };

        // No Auth call here, so song requests carry no token.
        using var doc = await SendAsync(b => new HttpRequestMessage(HttpMethod.Post, b + "/song-request")
        {
            Content = Body(body),
        }, Server, failover: true, ct);
        var s = SongRequestStatus.FromJson(doc.RootElement);
        // A success response without an id is raised as an error with status 200, because the id
        // is what GetSongRequestAsync later routes on.
        if (string.IsNullOrEmpty(s.Id))
            throw new CeoApiException(CeoErrorKind.Unknown, 200, "服务器没有返回点歌编号");
        // A missing status and creation time are filled in locally, and CreateAt falls back to
        // this machine's clock in Unix milliseconds.
        if (string.IsNullOrEmpty(s.Status)) s.Status = "received";
        s.CreateAt ??= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return s;
    }

    /// <summary>查询点歌，发往编号所属的服务器。</summary>
    public async Task<SongRequestStatus> GetSongRequestAsync(string id, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(id) || !IsValidId(id))
            throw new CeoApiException(CeoErrorKind.BadRequest, null, "点歌编号不合法");
        // IsValidId has just confirmed that ServerOfId returns non-null, so .Value does not throw.
        // The lookup goes to the server the id maps to, with no failover.
        var s = CeoServers.ServerOfId(id)!.Value;
        using var doc = await SendAsync(b => new HttpRequestMessage(HttpMethod.Get,
            b + "/song-request/" + Uri.EscapeDataString(id)), s, failover: false, ct);
        return SongRequestStatus.FromJson(doc.RootElement);
    }

    public static bool IsHex32(string id) => id.Length == 32 && id.All(c =>
        (c is >= '0' and <= '9') || (c is >= 'a' and <= 'f'));

    public static bool IsValidId(string id) => CeoServers.ServerOfId(id) != null;

    // ---- 内部 ----

    private static HttpRequestMessage Auth(HttpRequestMessage r, string token)
    {
        // The token is trimmed here as well, so surrounding whitespace never reaches the header.
        r.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim());
        return r;
    }

    /// <summary>
    /// Known statuses map to display labels. Any other non-empty status is shown as it is, and null
    /// or empty gets the unknown label.
    /// </summary>
    public static string StatusLabel(string? s) => s switch
    {
        "received" => "已收到",
        "accepted" => "已接受",
        "generating" => "生成中",
        "done" => "已完成",
        "rejected" => "未采纳",
        { Length: > 0 } other => other,
        _ => "未知",
    };

    /// <summary>终态：done / rejected。</summary>
    public static bool IsFinal(string? s) => s is "done" or "rejected";

    /// <summary>
    /// Serialized without the shared options; the anonymous types' property names are already
    /// lower-case.
    /// </summary>
    private static StringContent Body(object o) =>
        new(JsonSerializer.Serialize(o), Encoding.UTF8, "application/json");

    private async Task<JsonDocument> SendAsync(Func<string, HttpRequestMessage> make, CeoServer server,
        bool failover, CancellationToken ct)
    {
        // The retry happens only when failover is allowed and the failure is a network error; an
        // HTTP error status from the first server is thrown without trying the other. The factory
        // runs again for the retry and produces a new HttpRequestMessage, because a request
        // message can be sent only once.
        try
        {
            return await SendOnceAsync(make, server, ct);
        }
        catch (CeoApiException ex) when (failover && ex.Kind == CeoErrorKind.Network)
        {
            return await SendOnceAsync(make, CeoServers.Other(server), ct);
        }
    }

    private async Task<JsonDocument> SendOnceAsync(Func<string, HttpRequestMessage> make, CeoServer server,
        CancellationToken ct)
    {
        // The request, including its content, is disposed after this single attempt.
        using var req = make(BaseOf(server));
        HttpResponseMessage resp;
        try
        {
            resp = await _http.SendAsync(req, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new CeoApiException(CeoErrorKind.Network, null, "网络连接失败，请稍后重试", ex);
        }

        // Set as soon as any response arrives, including error statuses, but not when the network
        // fails.
        LastServer = server;
        using (resp)
        {
            // The body is read before the status is checked; for errors it is discarded and only
            // the status code is used.
            var raw = await resp.Content.ReadAsStringAsync(ct);
            if (resp.IsSuccessStatusCode)
            {
                try
                {
                    // The caller owns the returned document and disposes it through its using
                    // declaration.
                    return JsonDocument.Parse(raw);
                }
                catch (JsonException ex)
                {
                    throw new CeoApiException(CeoErrorKind.Unknown, (int)resp.StatusCode, "服务器返回格式不正确", ex);
                }
            }

            var code = (int)resp.StatusCode;
            // Statuses not listed here, including other 5xx codes, become Unknown with the code in
            // the message.
            var (kind, msg) = code switch
            {
                401 => (CeoErrorKind.Unauthorized, "管理员令牌无效或已失效"),
                400 => (CeoErrorKind.BadRequest, "内容不合法"),
                404 => (CeoErrorKind.NotFound, "找不到这条点歌记录"),
                413 => (CeoErrorKind.TooLong, "内容太长"),
                429 => (CeoErrorKind.RateLimited, "发送太频繁，请稍后再试"),
                503 => (CeoErrorKind.NotConfigured, "服务暂未开放"),
                502 => (CeoErrorKind.RelayFailed, "转发失败，请稍后重试"),
                _ => (CeoErrorKind.Unknown, $"服务器错误（{code}）"),
            };
            throw new CeoApiException(kind, code, msg);
        }
    }
}

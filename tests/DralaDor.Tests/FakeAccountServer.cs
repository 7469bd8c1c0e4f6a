using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using DralaDor.Api.Account;

namespace DralaDor.Tests;

/// <summary>The test's own account server, in memory: it keeps every accepted change in one log whose
/// position is the pull cursor, lets the newer change win, and answers pages of at most PageSize.</summary>
sealed class FakeAccountServer : HttpMessageHandler
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so the anonymous bodies and
    /// ResumeState match what the client sends and expects.
    /// </summary>
    static readonly JsonSerializerOptions J = new(JsonSerializerDefaults.Web);
    public const string Base = "http://acc.test/api/v1";

    /// <summary>
    /// Table is the request path, such as "sync/favorites". An entry's index plus one is the cursor
    /// value a pull reports for it.
    /// </summary>
    readonly List<(string Table, string Key, JsonNode Change, DateTimeOffset At)> _log = new();
    /// <summary>
    /// Counts issued token pairs, giving "a1"/"r1", then "a2"/"r2", and so on.
    /// </summary>
    int _tokens;
    public int PageSize = 2;
    public ResumeState? Resume;
    /// <summary>
    /// Swapped into Resume at each PUT, before the UpdatedAt comparison, so that PUT can lose and
    /// get a 409.
    /// </summary>
    public ResumeState? WriteBeforePut;            // another device writes between our GET and PUT
    public Dictionary<string, string> Reject = new(); // access token -> 401 error code
    public List<string> Calls { get; } = new();
    public List<int> Pushed { get; } = new();
    public List<HttpResponseMessage> Answers { get; } = new();

    public AccountClient Client(Func<DateTimeOffset>? now = null)
        => new(new HttpClient(this), Base, new InMemoryTokenStore(), new ClientInfo("windows", "dev", "pc", "0.1.0"), now);

    HttpResponseMessage Ok(object body, HttpStatusCode code = HttpStatusCode.OK)
    {
        var answer = new HttpResponseMessage(code) { Content = JsonContent.Create(body, body.GetType(), options: J) };
        lock (Answers) Answers.Add(answer);
        return answer;
    }

    HttpResponseMessage Error(HttpStatusCode code, string error)
        => Ok(new { error = new { code = error, message = error, request_id = "r1" } }, code);

    /// <summary>A new token pair; login reads the session and user as well, refresh ignores them.</summary>
    HttpResponseMessage Tokens()
    {
        _tokens++;
        return Ok(new { accessToken = "a" + _tokens, refreshToken = "r" + _tokens, expiresIn = 3600, sessionId = "s", user = new { id = "u1", email = "a@b.c" } });
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
    {
        // Drops "/api/v1" (7 characters) and the slash after it, so "/api/v1/sync/favorites"
        // becomes "sync/favorites".
        var path = r.RequestUri!.AbsolutePath[(new Uri(Base).AbsolutePath.Length + 1)..];
        var body = r.Content == null ? null : JsonNode.Parse(await r.Content.ReadAsStringAsync(ct));
        lock (Calls) Calls.Add($"{r.Method} {path}");
        if (path is "auth/login" or "auth/refresh") return Tokens();
        // A request without a bearer token is looked up under the empty string.
        if (Reject.TryGetValue(r.Headers.Authorization?.Parameter ?? "", out var code)) return Error(HttpStatusCode.Unauthorized, code);
        switch (r.Method.Method, path)
        {
            case ("GET", "me"): return Ok(new { id = "u1", email = "a@b.c" });
            case ("GET", "sync/resume"): return Resume == null ? Error(HttpStatusCode.NotFound, "NOT_FOUND") : Ok(Resume);
            case ("PUT", "sync/resume"):
                Resume = WriteBeforePut ?? Resume;
                var put = body.Deserialize<ResumeState>(J)!;
                // An older PUT gets 409 with the server's current state as its body. An equal
                // timestamp is accepted.
                if (Resume != null && Resume.UpdatedAt > put.UpdatedAt) return Ok(Resume, HttpStatusCode.Conflict);
                return Ok(Resume = put);
            case ("POST", _):
                var changes = body!["changes"]!.AsArray();
                Pushed.Add(changes.Count);
                foreach (var c in changes)
                {
                    var key = (string)c![path == "sync/favorites" ? "trackId" : "id"]!;
                    var at = c["updatedAt"].Deserialize<DateTimeOffset>(J);
                    // Looks at the latest logged change for this table and key. If that change is
                    // as new or newer, the incoming one is dropped, so ties keep what the server
                    // already has.
                    if (_log.FindLastIndex(e => e.Table == path && e.Key == key) is var i && i >= 0 && _log[i].At >= at) continue;
                    _log.Add((path, key, c.DeepClone(), at));
                }
                return Ok(new { });
            default:
                var q = System.Web.HttpUtility.ParseQueryString(r.RequestUri.Query);
                // With no cursor the pull starts at 0 and sees the whole table.
                var from = int.Parse(q["cursor"] ?? "0");
                // Positions count across every table, so one table's cursor can skip numbers.
                var rows = _log.Select((e, i) => (e, Pos: i + 1)).Where(x => x.Pos > from && x.e.Table == path).ToList();
                var page = rows.Take(PageSize).ToList();
                // nextCursor is the last returned position, or the unchanged cursor on an empty
                // page. For example, six rows with PageSize 2 take three pulls, and the third
                // reports hasMore false.
                return Ok(new { items = page.Select(x => x.e.Change), nextCursor = (page.Count > 0 ? page[^1].Pos : from).ToString(), hasMore = rows.Count > page.Count });
        }
    }
}

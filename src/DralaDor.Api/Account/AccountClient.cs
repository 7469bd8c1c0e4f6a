/*
 * Wraps an account-and-sync HTTP API. Registering or logging in stores a TokenSet in an
 * ITokenStore. Every later call goes through SendAsync, which reads that store, attaches the
 * bearer token, and either returns the response or throws an ApiException built from the error
 * body. SendAsync renews tokens shortly before expiry, or once after a TOKEN_EXPIRED 401;
 * RefreshAsync runs one refresh at a time and skips the request when another caller has already
 * rotated the refresh token. Terminal 401s clear the store and raise SignedOut. The in-memory
 * ITokenStore and ILocalSyncStore classes keep everything in fields and settle remote-versus-local
 * conflicts by UpdatedAt.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace DralaDor.Api.Account;

/// <summary>
/// Requests and responses share these options, so every body and every deserialized type uses the
/// same property naming.
/// </summary>
static class AccountJson
{
    /// <summary>
    /// The Web defaults give camelCase names and case-insensitive reading, so new { allSessions }
    /// is sent as "allSessions". WhenWritingNull leaves null properties such as a null
    /// ResumeState.Queue out of request bodies entirely.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };
}

/// <summary>
/// Sent as the "client" object in the register and login bodies.
/// </summary>
public sealed record ClientInfo(string Platform, string DeviceId, string DeviceName, string AppVersion);

/// <summary>Abstraction over the platform credential stores (Keychain / DPAPI / libsecret / Keystore).
/// The client decides WHEN to persist mid-flow; the store just persists.</summary>
public interface ITokenStore
{
    /// <summary>
    /// Returns null when no one is signed in; IsSignedIn, Session, SendAsync and RefreshAsync all
    /// treat null that way.
    /// </summary>
    TokenSet? Load();
    void Save(TokenSet tokens);
    void Clear();
}

/// <summary>Platform data the account client reads/writes opportunistically. All methods are
/// called ON YOUR THREAD — marshal to the player thread yourself, exactly like PlaybackClient.</summary>
public interface ILocalSyncStore
{
    void LocalFavorite(string id, bool fav, DateTimeOffset at);
    IReadOnlyList<FavoriteChange> LocalFavorites(bool all);
    void MarkFavoritesSynced(IEnumerable<string> ids);
    void ApplyRemoteFavorite(FavoriteChange c);

    IReadOnlyList<HistoryChange> LocalHistory(bool all);
    void MarkHistorySynced(IEnumerable<string> ids);
    void ApplyRemoteHistory(HistoryChange c);

    ResumeState? LocalResume();
    void ApplyRemoteResume(ResumeState s);

    string? GetMeta(string key);
    void SetMeta(string key, string value);
}

public sealed class InMemoryTokenStore : ITokenStore
{
    private TokenSet? _t;
    public TokenSet? Load() => _t;
    public void Save(TokenSet tokens) => _t = tokens;
    public void Clear() => _t = null;
}

public sealed class InMemoryLocalSyncStore : ILocalSyncStore
{
    /// <summary>
    /// Dirty is true for a row changed locally and not yet marked synced. LocalFavorites(false)
    /// returns only dirty rows, and rows applied from the server are stored clean.
    /// </summary>
    public Dictionary<string, (FavoriteChange C, bool Dirty)> Favs { get; } = new();
    public Dictionary<string, (HistoryChange C, bool Dirty)> Hist { get; } = new();
    public ResumeState? Resume { get; set; }
    public Dictionary<string, string> Meta { get; } = new();

    /// <summary>
    /// Unfavoriting keeps the row as a tombstone instead of removing it, so the removal can still
    /// be pushed. For example, LocalFavorite("t1", false, at) stores ("t1", at, Deleted: true) as
    /// dirty.
    /// </summary>
    public void LocalFavorite(string id, bool fav, DateTimeOffset at) => Favs[id] = (new FavoriteChange(id, at, !fav), true);
    public IReadOnlyList<FavoriteChange> LocalFavorites(bool all) => Favs.Values.Where(v => all || v.Dirty).Select(v => v.C).ToList();
    /// <summary>
    /// Ids with no row are skipped, and the stored change is kept with only its flag cleared.
    /// </summary>
    public void MarkFavoritesSynced(IEnumerable<string> ids) { foreach (var id in ids) if (Favs.TryGetValue(id, out var v)) Favs[id] = (v.C, false); }
    public void ApplyRemoteFavorite(FavoriteChange c)
    {
        // The remote change is dropped only when the local row is strictly newer. On equal
        // UpdatedAt the remote row replaces the local one, and a dirty local row then becomes
        // clean.
        if (Favs.TryGetValue(c.TrackId, out var cur) && cur.C.UpdatedAt > c.UpdatedAt) return;
        Favs[c.TrackId] = (c, false);
    }

    public IReadOnlyList<HistoryChange> LocalHistory(bool all) => Hist.Values.Where(v => all || v.Dirty).Select(v => v.C).ToList();
    public void MarkHistorySynced(IEnumerable<string> ids) { foreach (var id in ids) if (Hist.TryGetValue(id, out var v)) Hist[id] = (v.C, false); }
    public void ApplyRemoteHistory(HistoryChange c)
    {
        // Same rule as favorites, keyed by the history entry Id rather than TrackId.
        if (Hist.TryGetValue(c.Id, out var cur) && cur.C.UpdatedAt > c.UpdatedAt) return;
        Hist[c.Id] = (c, false);
        // After each remote apply, only the 500 entries with the latest PlayedAt are kept; dirty
        // rows and the entry just applied can be trimmed too. With 501 entries, the one with the
        // oldest PlayedAt is removed. Local changes alone never trigger the trim.
        foreach (var old in Hist.Values.OrderByDescending(h => h.C.PlayedAt).Skip(500).ToList()) Hist.Remove(old.C.Id);
    }

    public ResumeState? LocalResume() => Resume;
    /// <summary>
    /// With no local state any remote state is taken. Otherwise ties go to the remote side because
    /// of &gt;=.
    /// </summary>
    public void ApplyRemoteResume(ResumeState s) { if (Resume == null || s.UpdatedAt >= Resume.UpdatedAt) Resume = s; }

    /// <summary>
    /// A missing key gives null rather than throwing.
    /// </summary>
    public string? GetMeta(string key) => Meta.TryGetValue(key, out var v) ? v : null;
    public void SetMeta(string key, string value) => Meta[key] = value;
}

public sealed class TokenSet
{
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    /// <summary>
    /// Computed on the client as local clock plus ExpiresIn at the moment tokens arrive, not taken
    /// from the server's clock.
    /// </summary>
    public DateTimeOffset AccessExpiresAt { get; set; }
    /// <summary>
    /// Set only by register or login. RefreshAsync edits the stored object in place, so these
    /// identity fields survive a refresh.
    /// </summary>
    public string? SessionId { get; set; }
    public string? UserId { get; set; }
    public string? Email { get; set; }
}

/// <summary>Raw refresh response — no User block, unlike register/login.</summary>
public sealed class TokenPair
{
    public string TokenType { get; set; } = "Bearer";
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    /// <summary>
    /// Lifetime in seconds; RefreshAsync adds it to the current time to get AccessExpiresAt.
    /// </summary>
    public int ExpiresIn { get; set; }
    public int RefreshExpiresIn { get; set; }
}

public sealed class User
{
    public string Id { get; set; } = "";
    public string? Email { get; set; }
    public List<string> LoginMethods { get; set; } = new();
    /// <summary>
    /// Stays "free" when the response has no membershipTier.
    /// </summary>
    public string MembershipTier { get; set; } = "free";
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed class AuthResult
{
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    /// <summary>
    /// Seconds; AuthAsync turns this into AccessExpiresAt.
    /// </summary>
    public int ExpiresIn { get; set; }
    public string SessionId { get; set; } = "";
    public User User { get; set; } = new();
    public bool IsNewUser { get; set; }
}

public sealed class Device
{
    public string SessionId { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string Platform { get; set; } = "";
    public string? DeviceName { get; set; }
    public string? AppVersion { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset LastSeenAt { get; set; }
    public bool Current { get; set; }
}

/// <summary>
/// Deserializes the "items" array of the me/devices answer.
/// </summary>
public sealed class DeviceList { public List<Device> Items { get; set; } = new(); }

/// <summary>
/// Deleted marks a removal tombstone, matching what InMemoryLocalSyncStore.LocalFavorite writes for
/// an unfavorite.
/// </summary>
public sealed record FavoriteChange(string TrackId, DateTimeOffset UpdatedAt, bool Deleted);
public sealed record HistoryChange(string Id, string TrackId, DateTimeOffset PlayedAt, long? PositionMs, long? DurationMs,
    DateTimeOffset UpdatedAt, bool Deleted, string Platform);
public sealed record ResumeState(string TrackId, long PositionMs, List<string>? Queue, string DeviceId, DateTimeOffset UpdatedAt, bool Deleted);

/// <summary>One page of sync changes; NextCursor continues after its last item.</summary>
public sealed class Page<T>
{
    public List<T> Items { get; set; } = new();
    public string? NextCursor { get; set; }
    /// <summary>
    /// Pull*Async takes NextCursor back as its cursor argument. A null cursor sends no cursor
    /// parameter at all.
    /// </summary>
    public bool HasMore { get; set; }
}

/// <summary>The server's answer to a push; the pushed changes count as synced once it arrives.</summary>
public sealed class BatchResult { }

/// <summary>An error answer of the account service: {"error":{"code","message","request_id"}}.</summary>
public sealed class ApiException(int status, string code, string message, string? requestId) : Exception(message)
{
    /// <summary>
    /// The HTTP status of the failed response, or 401 with Code "TOKEN_MISSING" when the client
    /// throws before sending because the store is empty.
    /// </summary>
    public int Status => status;
    public string Code => code;
    public string? RequestId => requestId;
}

public sealed class AccountClient
{
    /// <summary>
    /// The constructor does not fall back to this value; callers pass it as baseUrl themselves.
    /// </summary>
    public const string DefaultBaseUrl = "https://media-service.example/api/v1";

    private static readonly JsonSerializerOptions Json = AccountJson.Options;

    private readonly HttpClient _http;
    private readonly Uri _base;
    private readonly ITokenStore _tokens;
    public ClientInfo Client { get; }
    /// <summary>
    /// The injected clock drives both the stored expiry and the 30-second proactive-refresh window,
    /// so a fixed clock makes expiry behaviour testable.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;

    /// <summary>Fires after an unrecoverable 401 (TOKEN_EXPIRED / SESSION_REVOKED): tokens are
    /// cleared, no refresh token still works, re-login required.</summary>
    public event EventHandler<string>? SignedOut;

    /// <summary>
    /// Serializes RefreshAsync, so concurrent requests that all find the token expired trigger at
    /// most one refresh at a time.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    public AccountClient(HttpClient http, string baseUrl, ITokenStore tokens, ClientInfo client, Func<DateTimeOffset>? now = null)
    {
        _http = http;
        _tokens = tokens;
        Client = client;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _base = new Uri(baseUrl.TrimEnd('/') + "/");
    }

    /// <summary>
    /// Both properties call Load on every read, so they reflect a clear done by ForceSignOut or
    /// LogoutAsync immediately.
    /// </summary>
    public bool IsSignedIn => _tokens.Load() != null;
    public TokenSet? Session => _tokens.Load();

    /// <summary>
    /// A new GUID is made per call, so the key only covers resends of this one request message; a
    /// second RegisterAsync call carries a different key.
    /// </summary>
    public Task<AuthResult> RegisterAsync(string email, string password, CancellationToken ct = default)
        => AuthAsync("auth/register", new { email, password, client = Client }, ct, idempotent: true);
    public Task<AuthResult> LoginAsync(string email, string password, CancellationToken ct = default)
        => AuthAsync("auth/login", new { email, password, client = Client }, ct);

    /// <summary>
    /// This path bypasses SendAsync: there is no Authorization header and no refresh or 401
    /// handling. A failure throws from EnsureOk before the store is touched; success replaces
    /// whatever TokenSet was stored.
    /// </summary>
    private async Task<AuthResult> AuthAsync(string path, object body, CancellationToken ct, bool idempotent = false)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(_base, path)) { Content = JsonContent.Create(body, options: Json) };
        if (idempotent) req.Headers.Add("Idempotency-Key", Guid.NewGuid().ToString());
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        await EnsureOk(resp, ct).ConfigureAwait(false);
        var r = await resp.Content.ReadFromJsonAsync<AuthResult>(Json, ct).ConfigureAwait(false)!;
        _tokens.Save(new TokenSet
        {
            AccessToken = r.AccessToken, RefreshToken = r.RefreshToken, SessionId = r.SessionId,
            AccessExpiresAt = _now().AddSeconds(r.ExpiresIn), UserId = r.User.Id, Email = r.User.Email,
        });
        return r;
    }

    public async Task LogoutAsync(bool allSessions = false, CancellationToken ct = default)
    {
        // Every exception is swallowed here, including network errors, cancellation and
        // TOKEN_MISSING when already signed out. A SESSION_REVOKED answer can still raise
        // SignedOut first, through SendAsync.
        try { using var _ = await SendAsync(HttpMethod.Post, "auth/logout", new { allSessions }, ct).ConfigureAwait(false); }
        catch (Exception) { /* local sign-out proceeds regardless */ }
        finally { _tokens.Clear(); }
    }

    public Task<User> GetMeAsync(CancellationToken ct = default) => GetJson<User>("me", ct);
    public Task<DeviceList> GetDevicesAsync(CancellationToken ct = default) => GetJson<DeviceList>("me/devices", ct);

    /// <summary>Server-side delete, then local wipe of the stored tokens.
    /// The caller should also clear its local cache dir.</summary>
    public async Task DeleteAccountAsync(string password, CancellationToken ct = default)
    {
        // Tokens are cleared only after the server answers with success; if SendAsync throws, the
        // stored tokens stay in place.
        using var _ = await SendAsync(HttpMethod.Delete, "me", new { password, confirm = "DELETE" }, ct).ConfigureAwait(false);
        _tokens.Clear();
    }

    // ------------------------------------------------------------------ sync

    public Task<Page<FavoriteChange>> PullFavoritesAsync(string? cursor, int limit = 200, CancellationToken ct = default)
        => GetJson<Page<FavoriteChange>>(PageQuery("sync/favorites", cursor, limit), ct);
    /// <summary>
    /// The caller supplies the idempotency key, so retrying the same batch can reuse it. SendAsync
    /// also keeps the key across its own 401 retry.
    /// </summary>
    public Task<BatchResult> PushFavoritesAsync(IReadOnlyList<FavoriteChange> changes, string idempotencyKey, CancellationToken ct = default)
        => PostJson<BatchResult>("sync/favorites", new { changes }, idempotencyKey, ct);

    /// <summary>
    /// PageQuery clamps limit to 1..500 (0 becomes 1, 1000 becomes 500) and escapes the cursor. For
    /// example, ("sync/history", "a b", 200) gives "sync/history?limit=200&amp;cursor=a%20b".
    /// </summary>
    public Task<Page<HistoryChange>> PullHistoryAsync(string? cursor, int limit = 200, CancellationToken ct = default)
        => GetJson<Page<HistoryChange>>(PageQuery("sync/history", cursor, limit), ct);
    public Task<BatchResult> PushHistoryAsync(IReadOnlyList<HistoryChange> changes, string idempotencyKey, CancellationToken ct = default)
        => PostJson<BatchResult>("sync/history", new { changes }, idempotencyKey, ct);

    /// <summary>Null = nothing stored server-side (fine, not an error).</summary>
    public async Task<ResumeState?> GetResumeAsync(CancellationToken ct = default)
    {
        // Only a 404 ApiException becomes null; any other status or exception propagates.
        try { return await GetJson<ResumeState>("sync/resume", ct).ConfigureAwait(false); }
        catch (ApiException ex) when (ex.Status == 404) { return null; }
    }

    /// <summary>Returns (Ok, server) — Ok false means someone's last-write-wins and the
    /// server's winner is returned so you can adopt it.</summary>
    public async Task<(bool Ok, ResumeState? Server)> PutResumeAsync(ResumeState state, CancellationToken ct = default)
    {
        // A 409 is returned to this method instead of being thrown, and the body is read as a
        // ResumeState for both 2xx and 409. Ok is false only on 409.
        using var resp = await SendAsync(HttpMethod.Put, "sync/resume", state, ct, allowStatus: System.Net.HttpStatusCode.Conflict).ConfigureAwait(false);
        var server = await resp.Content.ReadFromJsonAsync<ResumeState>(Json, ct).ConfigureAwait(false)!;
        return (resp.StatusCode != System.Net.HttpStatusCode.Conflict, server);
    }

    // ------------------------------------------------------------------ plumbing

    private static string PageQuery(string path, string? cursor, int limit)
        => $"{path}?limit={Math.Clamp(limit, 1, 500)}" + (cursor == null ? "" : "&cursor=" + Uri.EscapeDataString(cursor));

    private async Task<T> GetJson<T>(string path, CancellationToken ct)
    {
        using var resp = await SendAsync(HttpMethod.Get, path, null, ct).ConfigureAwait(false);
        // The response is disposed when this method returns, after the body has been fully read.
        return (await resp.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false))!;
    }

    private async Task<T> PostJson<T>(string path, object body, string? idem, CancellationToken ct)
    {
        using var resp = await SendAsync(HttpMethod.Post, path, body, ct, idem).ConfigureAwait(false);
        return (await resp.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false))!;
    }

    /// <summary>One authenticated request. Proactive refresh inside 30s of expiry; one automatic
    /// retry on 401 (refresh, or terminal sign-out when the server code says so).</summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body, CancellationToken ct,
        string? idem = null, System.Net.HttpStatusCode? allowStatus = null)
    {
        // Only attempt 0 may refresh ahead of expiry or retry after a 401, so there are at most
        // two sends. For example, attempt 0 gets 401 TOKEN_EXPIRED, refreshes and continues; if
        // attempt 1 also gets a 401, EnsureOk throws it without signing out.
        for (var attempt = 0; ; attempt++)
        {
            // Reloading on every attempt picks up the token that RefreshAsync just saved.
            var tokens = _tokens.Load() ?? throw new ApiException(401, "TOKEN_MISSING", "not signed in", null);
            // If expiry is 12:15:00 and now is 12:14:31, the check 12:15:00 <= 12:15:01 holds and
            // the token is refreshed before sending.
            if (tokens.AccessExpiresAt <= _now().AddSeconds(30) && attempt == 0)
                tokens = await RefreshAsync(tokens, ct).ConfigureAwait(false);

            // A fresh message is built on each attempt because HttpClient refuses to send the same
            // HttpRequestMessage twice.
            using var req = new HttpRequestMessage(method, new Uri(_base, path));
            // Serializing with the runtime type writes every member of anonymous objects and
            // records that arrive typed as object.
            if (body != null) req.Content = JsonContent.Create(body, body.GetType(), options: Json);
            if (idem != null) req.Headers.Add("Idempotency-Key", idem);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokens.AccessToken);

            var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized && attempt == 0)
            {
                // Reading the error consumes the body, so this response cannot be passed on
                // afterwards and is disposed on every path.
                var err = await ReadError(resp, ct).ConfigureAwait(false);
                if (err.Code == "TOKEN_EXPIRED")
                {
                    resp.Dispose();
                    // The stale token set is passed so that, if another caller already rotated,
                    // RefreshAsync returns without a request. The next attempt reloads the result
                    // from the store.
                    await RefreshAsync(tokens, ct).ConfigureAwait(false);
                    continue;
                }
                // Only these two codes clear the store and raise SignedOut; any other 401 code is
                // thrown with the tokens kept.
                if (err.Code is "SESSION_REVOKED" or "TOKEN_INVALID") ForceSignOut(err.Code);
                resp.Dispose();
                throw err;
            }
            // The allowed status comes back undisposed, and the caller must dispose it, as
            // PutResumeAsync does with using.
            if (allowStatus != null && resp.StatusCode == allowStatus) return resp;
            // On success the caller owns the response; GetJson, PostJson, LogoutAsync and
            // DeleteAccountAsync all dispose it with using.
            try { await EnsureOk(resp, ct).ConfigureAwait(false); }
            catch { resp.Dispose(); throw; }
            return resp;
        }
    }

    private async Task<TokenSet> RefreshAsync(TokenSet stale, CancellationToken ct)
    {
        // Waiting for the lock honours cancellation, which throws before anything is read or sent.
        await _refreshLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Covers a sign-out that happened while this caller was waiting for the lock.
            var current = _tokens.Load() ?? throw new ApiException(401, "TOKEN_MISSING", "signed out", null);
            // Suppose A and B both hold expired refresh token R1. A refreshes and stores R2. B
            // then takes the lock, sees R2 ≠ R1, and returns it without sending R1 again.
            if (current.RefreshToken != stale.RefreshToken) return current; // another caller already rotated

            // The refresh call goes straight to HttpClient without a bearer header, so it never
            // recurses into SendAsync.
            using var resp = await _http.PostAsJsonAsync(new Uri(_base, "auth/refresh"), new { refreshToken = current.RefreshToken }, Json, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                var err = await ReadError(resp, ct).ConfigureAwait(false);
                // Every 401 from refresh ends the session with the server's code as the reason.
                // Other failures, such as a 500, are thrown and the tokens are kept.
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized) ForceSignOut(err.Code);
                throw err;
            }
            var pair = await resp.Content.ReadFromJsonAsync<TokenPair>(Json, ct).ConfigureAwait(false)!;
            // The loaded object is edited in place, keeping SessionId, UserId and Email. With
            // InMemoryTokenStore the change is already visible before Save, because that store
            // holds this same instance.
            current.AccessToken = pair.AccessToken;
            current.RefreshToken = pair.RefreshToken;
            current.AccessExpiresAt = _now().AddSeconds(pair.ExpiresIn);
            _tokens.Save(current);
            return current;
        }
        finally { _refreshLock.Release(); }
    }

    /// <summary>
    /// Clearing first means SignedOut handlers already see IsSignedIn false. Handlers run
    /// synchronously on whichever thread the request continued on.
    /// </summary>
    private void ForceSignOut(string reason) { _tokens.Clear(); SignedOut?.Invoke(this, reason); }

    private static async Task EnsureOk(HttpResponseMessage resp, CancellationToken ct)
    {
        if (resp.IsSuccessStatusCode) return;
        throw await ReadError(resp, ct).ConfigureAwait(false);
    }

    private static async Task<ApiException> ReadError(HttpResponseMessage resp, CancellationToken ct)
    {
        // These defaults survive any parse failure: code INTERNAL, the HTTP reason phrase as
        // message, and an empty request id.
        var code = "INTERNAL"; var msg = resp.ReasonPhrase ?? ""; var rid = "";
        try
        {
            // A missing "error" or "code" makes GetProperty throw, and the catch keeps the
            // defaults. For {"error":{"message":"x"}}, code stays INTERNAL and message stays the
            // reason phrase, because message is read after code.
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            var e = doc.RootElement.GetProperty("error");
            code = e.GetProperty("code").GetString() ?? code;
            if (e.TryGetProperty("message", out var m)) msg = m.GetString() ?? msg;
            if (e.TryGetProperty("request_id", out var r)) rid = r.GetString() ?? "";
        }
        catch { /* non-JSON error body (e.g. a proxy's own 502) */ }
        return new ApiException((int)resp.StatusCode, code, msg, rid);
    }
}

// 替身服务器（stand-in）的账号与同步部分，不是真正的登录服务：代替账号、会话与同步服务器，
// 用户、令牌、收藏/最近播放的改动与续播位置都只在内存里；同一行新的改动胜出。错误按 {"error":{code,message,request_id}} 应答。
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

static class AccountStub
{
    const int AccessSeconds = 900;

    sealed class User
    {
        public string Id = "", Email = "", PasswordHash = "";
        public DateTimeOffset CreatedAt;
        public readonly List<(string Table, string Key, JsonNode Change, DateTimeOffset At)> Log = new();  // 位置即拉取游标
        public JsonNode? Resume;
    }

    sealed class Session
    {
        public string Id = "", Access = "", Refresh = "";
        public User User = null!;
        public JsonNode? Client;
        public DateTimeOffset AccessExpires, CreatedAt, LastSeenAt;
        public bool Revoked;
        public readonly HashSet<string> Used = new();      // 已轮换掉的刷新令牌
    }

    public static void MapAccount(this WebApplication app)
    {
        var users = new Dictionary<string, User>();
        var sessions = new List<Session>();
        var gate = new object();
        var g = app.MapGroup("/api/v1");

        static IResult Error(int status, string code) =>
            Results.Json(new { error = new { code, message = code, request_id = Guid.NewGuid().ToString("N") } }, statusCode: status);
        static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
        static string Hash(string? p) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(p ?? "")));
        static async Task<JsonNode> Body(HttpRequest r) => r.HasJsonContentType() ? await r.ReadFromJsonAsync<JsonNode>() ?? new JsonObject() : new JsonObject();
        static DateTimeOffset At(JsonNode? n) => n?["updatedAt"]?.GetValue<DateTimeOffset>() ?? DateTimeOffset.MinValue;

        JsonObject Tokens(Session s)
        {
            s.Access = NewToken();
            s.Refresh = NewToken();
            s.AccessExpires = DateTimeOffset.UtcNow.AddSeconds(AccessSeconds);
            return new JsonObject
            {
                ["tokenType"] = "Bearer", ["accessToken"] = s.Access, ["refreshToken"] = s.Refresh,
                ["expiresIn"] = AccessSeconds, ["refreshExpiresIn"] = 30 * 86400,
            };
        }

        static JsonObject UserJson(User u) => new()
        {
            ["id"] = u.Id, ["email"] = u.Email, ["loginMethods"] = new JsonArray("email"),
            ["membershipTier"] = "free", ["createdAt"] = u.CreatedAt,
        };

        IResult SignIn(User u, JsonNode body, bool isNew)
        {
            var s = new Session { Id = Guid.NewGuid().ToString("N"), User = u, Client = body["client"]?.DeepClone(), CreatedAt = DateTimeOffset.UtcNow, LastSeenAt = DateTimeOffset.UtcNow };
            sessions.Add(s);
            var r = Tokens(s);
            r["sessionId"] = s.Id;
            r["user"] = UserJson(u);
            r["isNewUser"] = isNew;
            return Results.Json(r);
        }

        // 带访问令牌的请求：找不到 / 已吊销 / 已过期各有各的 401
        Session? Auth(HttpRequest r, out IResult error)
        {
            var token = r.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..] : "";
            var s = sessions.FirstOrDefault(x => x.Access == token);
            error = s == null ? Error(401, "TOKEN_INVALID")
                : s.Revoked ? Error(401, "SESSION_REVOKED")
                : s.AccessExpires <= DateTimeOffset.UtcNow ? Error(401, "TOKEN_EXPIRED")
                : Results.Empty;
            if (error != Results.Empty) return null;
            s!.LastSeenAt = DateTimeOffset.UtcNow;
            return s;
        }

        g.MapPost("auth/register", async (HttpRequest r) =>
        {
            var b = await Body(r);
            var email = ((string?)b["email"] ?? "").Trim().ToLowerInvariant();
            var password = (string?)b["password"] ?? "";
            lock (gate)
            {
                if (!email.Contains('@')) return Error(400, "VALIDATION_FAILED");
                if (password.Length < 8) return Error(400, "PASSWORD_WEAK");
                if (users.ContainsKey(email)) return Error(409, "ACCOUNT_EXISTS");
                var u = users[email] = new User { Id = Guid.NewGuid().ToString("N"), Email = email, PasswordHash = Hash(password), CreatedAt = DateTimeOffset.UtcNow };
                return SignIn(u, b, true);
            }
        });
        g.MapPost("auth/login", async (HttpRequest r) =>
        {
            var b = await Body(r);
            lock (gate)
                return users.TryGetValue(((string?)b["email"] ?? "").Trim().ToLowerInvariant(), out var u) && u.PasswordHash == Hash((string?)b["password"])
                    ? SignIn(u, b, false) : Error(401, "INVALID_CREDENTIALS");
        });
        g.MapPost("auth/refresh", async (HttpRequest r) =>
        {
            var token = (string?)(await Body(r))["refreshToken"] ?? "";
            lock (gate)
            {
                var s = sessions.FirstOrDefault(x => x.Refresh == token);
                if (s == null)
                {
                    if (sessions.FirstOrDefault(x => x.Used.Contains(token)) is not { } reused) return Error(401, "TOKEN_INVALID");
                    reused.Revoked = true;                          // 旧刷新令牌再次出现：当作被盗，吊销会话
                    return Error(401, "REFRESH_TOKEN_REUSED");
                }
                if (s.Revoked) return Error(401, "SESSION_REVOKED");
                s.Used.Add(s.Refresh);
                return Results.Json(Tokens(s));
            }
        });
        g.MapPost("auth/logout", async (HttpRequest r) =>
        {
            var all = (bool?)(await Body(r))["allSessions"] == true;
            lock (gate)
            {
                if (Auth(r, out var error) is not { } s) return error;
                foreach (var x in sessions.Where(x => x == s || (all && x.User == s.User))) x.Revoked = true;
                return Results.Json(new { ok = true });
            }
        });
        g.MapGet("me", (HttpRequest r) => { lock (gate) return Auth(r, out var error) is { } s ? Results.Json(UserJson(s.User)) : error; });
        g.MapDelete("me", async (HttpRequest r) =>
        {
            var b = await Body(r);
            lock (gate)
            {
                if (Auth(r, out var error) is not { } s) return error;
                if (Hash((string?)b["password"]) != s.User.PasswordHash || (string?)b["confirm"] != "DELETE") return Error(403, "FORBIDDEN");
                users.Remove(s.User.Email);
                foreach (var x in sessions.Where(x => x.User == s.User)) x.Revoked = true;
                return Results.Json(new { ok = true });
            }
        });
        g.MapGet("me/devices", (HttpRequest r) =>
        {
            lock (gate)
            {
                if (Auth(r, out var error) is not { } s) return error;
                return Results.Json(new
                {
                    items = sessions.Where(x => x.User == s.User && !x.Revoked).Select(x => new
                    {
                        sessionId = x.Id, deviceId = (string?)x.Client?["deviceId"] ?? "", platform = (string?)x.Client?["platform"] ?? "",
                        deviceName = (string?)x.Client?["deviceName"], appVersion = (string?)x.Client?["appVersion"],
                        createdAt = x.CreatedAt, lastSeenAt = x.LastSeenAt, current = x == s,
                    }).ToList(),
                });
            }
        });

        // 收藏按 trackId、最近播放按 id 成行；推送时同一行较新的改动胜出，拉取按游标分页
        foreach (var (table, key) in new[] { ("favorites", "trackId"), ("history", "id") })
        {
            g.MapGet($"sync/{table}", (HttpRequest r, int? limit, string? cursor) =>
            {
                lock (gate)
                {
                    if (Auth(r, out var error) is not { } s) return error;
                    var from = int.TryParse(cursor, out var c) ? c : 0;
                    var rows = s.User.Log.Select((e, i) => (e, Pos: i + 1)).Where(x => x.Pos > from && x.e.Table == table).ToList();
                    var page = rows.Take(Math.Clamp(limit ?? 200, 1, 500)).ToList();
                    return Results.Json(new
                    {
                        items = page.Select(x => x.e.Change).ToList(),
                        nextCursor = (page.Count > 0 ? page[^1].Pos : from).ToString(),
                        hasMore = rows.Count > page.Count,
                    });
                }
            });
            g.MapPost($"sync/{table}", async (HttpRequest r) =>
            {
                var changes = (await Body(r))["changes"]?.AsArray() ?? new JsonArray();
                lock (gate)
                {
                    if (Auth(r, out var error) is not { } s) return error;
                    var accepted = 0;
                    foreach (var change in changes)
                    {
                        if ((string?)change?[key] is not { } id) continue;
                        var i = s.User.Log.FindLastIndex(e => e.Table == table && e.Key == id);
                        if (i >= 0 && s.User.Log[i].At >= At(change)) continue;
                        s.User.Log.Add((table, id, change!.DeepClone(), At(change)));
                        accepted++;
                    }
                    return Results.Json(new { accepted });
                }
            });
        }

        g.MapGet("sync/resume", (HttpRequest r) =>
        {
            lock (gate)
            {
                if (Auth(r, out var error) is not { } s) return error;
                return s.User.Resume is { } v ? Results.Json(v) : Error(404, "NOT_FOUND");
            }
        });
        g.MapPut("sync/resume", async (HttpRequest r) =>
        {
            var b = await Body(r);
            lock (gate)
            {
                if (Auth(r, out var error) is not { } s) return error;
                if (s.User.Resume is { } kept && At(kept) > At(b)) return Results.Json(kept, statusCode: 409);
                return Results.Json(s.User.Resume = b);
            }
        });
    }
}

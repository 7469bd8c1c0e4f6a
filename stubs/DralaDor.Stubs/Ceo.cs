// 替身服务器（stand-in）的 CEO 部分，不是真正的服务：代替留言与点歌服务，cn 与 gl 两条线路各在
// /cn/api/v1/ceo 与 /gl/api/v1/ceo 下应答，各有各的留言与点歌，只在内存里。管理员令牌由 --admin-token= 给出。
using System.Security.Cryptography;
using System.Text.Json.Nodes;

static class CeoStub
{
    sealed record SongRequest(string Id, string Prompt, string? Contact, long CreatedAt);

    public static void MapCeo(this WebApplication app, string adminToken)
    {
        foreach (var line in new[] { "cn", "gl" })
        {
            var messages = new List<JsonObject>();
            var requests = new Dictionary<string, SongRequest>();
            var g = app.MapGroup($"/{line}/api/v1/ceo");
            bool Admin(HttpRequest r) => r.Headers.Authorization.ToString() == "Bearer " + adminToken;
            static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            g.MapGet("whoami", (HttpRequest r) => Admin(r) ? Results.Json(new { role = "admin" }) : Results.Unauthorized());
            g.MapPost("message", async (HttpRequest r) =>
            {
                if (!Admin(r)) return Results.Unauthorized();
                var b = await r.ReadFromJsonAsync<JsonObject>();
                var text = ((string?)b?["text"] ?? "").Trim();
                if (text.Length == 0) return Results.BadRequest();
                var id = Guid.NewGuid().ToString("N");
                lock (messages)
                    messages.Add(new JsonObject
                    {
                        ["id"] = id, ["type"] = "message", ["senderNick"] = "Casey", ["text"] = new JsonObject { ["content"] = text },
                        ["createAt"] = Now(), ["client"] = (string?)b!["client"],
                    });
                return Results.Json(new { id });
            });
            g.MapGet("messages", (HttpRequest r, long? since) =>
            {
                if (!Admin(r)) return Results.Unauthorized();
                lock (messages)
                    return Results.Json(new { ok = true, now = Now(), messages = messages.Where(m => (long)m["createAt"]! > (since ?? 0)).Take(500).ToList() });
            });
            g.MapPost("song-request", async (HttpRequest r) =>
            {
                var b = await r.ReadFromJsonAsync<JsonObject>();
                var prompt = ((string?)b?["prompt"] ?? "").Trim();
                if (prompt.Length == 0) return Results.BadRequest();
                var req = new SongRequest($"{line}-{Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16))}", prompt, (string?)b!["contact"], Now());
                lock (requests) requests[req.Id] = req;
                return Results.Json(new { id = req.Id, status = "received", createdAt = req.CreatedAt });
            });
            g.MapGet("song-request/{id}", (string id) =>
            {
                lock (requests)
                    return requests.TryGetValue(id, out var q)
                        ? Results.Json(new { id = q.Id, status = "received", createdAt = q.CreatedAt })
                        : Results.NotFound();
            });
        }
    }
}

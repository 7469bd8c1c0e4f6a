// 替身服务器（stand-in），不是程序真正的服务器：代替曲库、歌词、音频与版本清单服务器，供本机调试。
// 曲目来自 songs.json；音频（几秒正弦音的 WAV）和安装包由本程序当场生成；所有地址指回应答的这台服务器；不落盘。
// 它还代替 CEO 服务（Ceo.cs）与账号同步服务（Account.cs）。
// 启动：dotnet run --project stubs/DralaDor.Stubs -- --urls http://127.0.0.1:5080 --admin-token=<令牌>
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
var songs = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "songs.json")))!.AsArray();
JsonNode? Song(string id) => songs.FirstOrDefault(s => (string?)s!["id"] == id);
string Api(HttpRequest r) => $"{r.Scheme}://{r.Host}/api/v1";

// ---- 曲库：CatalogClient 读的 snake_case Catalog ----
app.MapGet("/api/v1/catalog.json", (HttpRequest r) =>
{
    var list = new JsonArray();
    foreach (var s in songs)
    {
        var o = s!.DeepClone().AsObject();
        var id = (string)o["id"]!;
        o["mp3_url"] = $"{Api(r)}/audio/{id}.mp3";
        if (o.Remove("lyrics")) o["lyrics_url"] = $"{Api(r)}/lyrics/{id}.json";
        if (o.Remove("lrc")) o["lyrics_lrc_url"] = $"{Api(r)}/lyrics/{id}.lrc";
        list.Add(o);
    }
    return new JsonObject
    {
        ["version"] = "stub-1", ["updated_at"] = DateTimeOffset.UtcNow, ["site"] = r.Host.ToString(),
        ["lang"] = "zh-CN", ["count"] = list.Count, ["songs"] = list,
    };
});
app.MapGet("/api/v1/lyrics/{id}.json", (string id) => Song(id)?["lyrics"] is { } l ? Results.Json(l) : Results.NotFound());
app.MapGet("/api/v1/lyrics/{id}.lrc", (string id) =>
    Song(id)?["lrc"] is { } t ? Results.Text((string)t!, "text/plain; charset=utf-8") : Results.NotFound());
app.MapGet("/api/v1/audio/{id}.mp3", (string id) => Song(id) is { } s
    ? Results.Bytes(Tone((int)s["duration_sec"]!, 220 * (songs.IndexOf(s) + 2)), "audio/wav")
    : Results.NotFound());

// ---- 版本清单：比 0.1.0 新的 0.2.0，大小与 SHA-256 按本服务器给出的安装包字节算 ----
var installer = Encoding.UTF8.GetBytes("MZ DralaDor stand-in installer 0.2.0 (placeholder, not runnable)\n" + new string('.', 4096));
var installerSha = Convert.ToHexStringLower(SHA256.HashData(installer));
app.MapGet("/api/v1/app-version.json", (HttpRequest r) => new JsonObject
{
    ["windows"] = new JsonObject
    {
        ["version"] = "0.2.0",
        ["download_url"] = $"{Api(r)}/download/OpenDoremi-Setup-0.2.0-x64.exe",
        ["size"] = installer.Length,
        ["sha256"] = installerSha,
        ["notes"] = "替身服务器发布的测试版本",
    },
});
app.MapGet("/api/v1/download/OpenDoremi-Setup-0.2.0-x64.exe", () => Results.File(installer, "application/octet-stream"));

// ---- CEO 留言与点歌、账号与同步 ----
var adminToken = app.Configuration["admin-token"] ?? Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
Console.WriteLine("CEO 管理员令牌：" + adminToken);
app.MapCeo(adminToken);
app.MapAccount();

app.Run();

// 单声道 16 位 8 kHz 的正弦音 WAV
static byte[] Tone(int seconds, double hz)
{
    const int rate = 8000;
    var n = rate * seconds;
    using var ms = new MemoryStream();
    using var w = new BinaryWriter(ms);
    w.Write("RIFF"u8); w.Write(36 + n * 2); w.Write("WAVEfmt "u8); w.Write(16);
    w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
    w.Write("data"u8); w.Write(n * 2);
    for (int i = 0; i < n; i++) w.Write((short)(8000 * Math.Sin(2 * Math.PI * hz * i / rate)));
    w.Flush();
    return ms.ToArray();
}

/*
 * Combines a CeoClient with an admin token store protected by DPAPI, a saved server choice, the
 * current conversation thread and a local song-request history, all rooted in the storage data
 * directory. The starting server is picked from the saved choice, the install hint file and the
 * system region. Changing the server or the token replaces Thread with a new empty CeoThread.
 * AdminChanged and ServerChanged tell listeners about these changes. Messages and polls send the
 * stored token, or an empty string when none is stored.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DralaDor.Api.Ceo;

namespace DralaDor.App.Services;

/// <summary>
/// CEO 对话后端的应用层门面：客户端 + 令牌（DPAPI）+ 对话 + 服务器选择 +
/// 点歌请求集。令牌与服务器的变化通过事件通知。
/// </summary>
public sealed class CeoService
{
    /// <summary>
    /// Looked up in the app base directory, beside the executable.
    /// </summary>
    public const string InstallHintFile = "ceo-server-hint.txt";

    public CeoClient Client { get; }
    public AdminTokenStore Token { get; }
    public SongRequestStore Requests { get; }
    public CeoServerSetting ServerSetting { get; }
    /// <summary>
    /// Always replaced rather than reset, so code holding the old instance keeps the old
    /// conversation.
    /// </summary>
    public CeoThread Thread { get; private set; } = new();

    public event EventHandler? AdminChanged;   // 令牌状态变化
    public event EventHandler? ServerChanged;  // 服务器变化

    public CeoService(HttpClient http, StorageOptions storage)
    {
        // Created before Client because DefaultServer reads ServerSetting.Saved.
        ServerSetting = new CeoServerSetting(storage.DataDir);
        var lines = CeoOptions.Load();
        Client = new CeoClient(http, DefaultServer(), lines.CnBase, lines.GlBase);
        Token = new AdminTokenStore(storage.DataDir, new DpapiProtector());
        Requests = new SongRequestStore(storage.DataDir);
    }

    // ---- 服务器选择（逻辑见 CeoServers）----

    /// <summary>安装随附的默认提示（<see cref="InstallHintFile"/>）；没有这个文件则返回 null。</summary>
    public static string? InstallHint()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, InstallHintFile);
            // The content is trimmed; a read error is treated like a missing file and gives null.
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch { return null; }
    }

    /// <summary>系统国家/地区（ISO 双字母）；取不到返回 null。</summary>
    public static string?    Region()
    {
        // Any exception from the region lookup gives null.
        try { return RegionInfo.CurrentRegion.TwoLetterISORegionName; }
        catch { return null; }
    }

    public CeoServer DefaultServer()
        => CeoServers.ChooseDefault(ServerSetting.Saved, InstallHint(), Region());

    public CeoServer Server => Client.Server;
    /// <summary>
    /// True whenever a saved choice exists, including one saved by SetServer.
    /// </summary>
    public bool ServerIsManual => ServerSetting.Saved != null;

    /// <summary>手动更换服务器：新地址落盘作默认，服务器变了则换对话。</summary>
    public void SetServer(CeoServer s)
    {
        ServerSetting.Save(s);          // 落盘即作默认
        // The thread is only replaced when the server actually differs, but ServerChanged is
        // raised either way.
        if (Client.Server != s) { Client.Server = s; Thread = new CeoThread(); }  // 对话换了：新开线程
        ServerChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>清掉手动选择，回到自动判断（判断优先级见 <see cref="CeoServers.ChooseDefault"/>）。</summary>
    public void ResetServer()
    {
        ServerSetting.Reset();
        // The saved choice is cleared first, so DefaultServer no longer picks it.
        SetServerNoSave(DefaultServer());
    }

    /// <summary>切服务器、按需开新对话、广播服务器变了；不动默认设置。</summary>
    private void SetServerNoSave(CeoServer s)
    {
        if (Client.Server != s) { Client.Server = s; Thread = new CeoThread(); }
        ServerChanged?.Invoke(this, EventArgs.Empty);
    }

    // ---- 账户 ----

    public bool IsAdmin => Token.HasToken;

    /// <summary>校验并保存令牌；返回 null 成功，否则是要报给人的话。
    /// 令牌清掉或换了都开新对话。</summary>
    public async Task<string?> SaveTokenAsync(string token)
    {
        // Null becomes empty, and a whitespace-only token counts as empty and clears the stored
        // token.
        token = (token ?? "").Trim();
        if (token.Length == 0) return ClearToken();
        try
        {
            // The token is checked against the server before anything is stored; a CeoApiException
            // during the check returns a message and saves nothing.
            if (!await Client.ValidateTokenAsync(token))
                return "令牌无效";
        }
        catch (CeoApiException e) { return "暂时无法验证：" + e.Message; }
        // An ArgumentException from Set is returned as the message, and the thread and event are
        // left untouched.
        try { Token.Set(token); }                 // DPAPI：只能本人本机解开
        catch (ArgumentException e) { return e.Message; }

        // A new thread and the event only follow a successful save.
        Thread = new CeoThread();
        AdminChanged?.Invoke(this, EventArgs.Empty);
        return null;
    }

    /// <summary>登出：清本地令牌，开新对话。返回 null 成功，否则是要报给人的话。</summary>
    public string? ClearToken()
    {
        // Only IO and access errors are caught; on those, the thread and event are left as they
        // were.
        try { Token.Clear(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return "清除失败：" + e.Message; }
        Thread = new CeoThread();                 // 旧线属于那把钥匙，带不上
        AdminChanged?.Invoke(this, EventArgs.Empty);
        return null;
    }

    // ---- 对话 ----

    /// <summary>发一段话；返回 null 成功，否则是中文原因。</summary>
    public Task<string?> SendMessageAsync(string text)
        => Client.SendMessageAsync(Token.Get() ?? "", text);

    /// <summary>拉取新消息（含 CEO 回的）并合并进当前对话；供轮询用。</summary>
    public async Task PollThreadAsync()
    {
        var t = Thread;
        var result = await Client.GetMessagesAsync(Token.Get() ?? "", Thread.Since);
        t.Merge(result);
    }

    // ---- 点歌 ----

    /// <summary>提交点歌请求并记到本机历史。</summary>
    public async Task<SongRequestStatus> SubmitSongRequestAsync(string prompt, string contact)
    {
        // The request is recorded locally only after the server accepts it; if the call throws,
        // nothing is recorded.
        var status = await Client.SubmitSongRequestAsync(prompt, contact);
        Requests.Add(status, prompt);
        return status;
    }

    /// <summary>把未终态的请求拉一遍最新状态并更新本机缓存；已被删除的静默保留最后快照。</summary>
    public async Task RefreshSongRequestsAsync()
    {
        // Skips entries already in a final state and entries with invalid ids; the requests run
        // one after another.
        foreach (var e in Requests.Load().Where(e => !CeoClient.IsFinal(e.Status) && CeoClient.IsValidId(e.Id)))
        {
            // Only NotFound is swallowed, keeping the last snapshot; any other exception ends the
            // loop and reaches the caller.
            try
            {
                var data = await Client.GetSongRequestAsync(e.Id);
                // The returned record takes the cached entry's id before Update.
                data.Id = e.Id;
                Requests.Update(data);
            }
            catch (CeoApiException ex) when (ex.Kind == CeoErrorKind.NotFound) { }
        }
    }
}

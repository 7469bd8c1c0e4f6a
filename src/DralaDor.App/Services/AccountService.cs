/*
 * Wraps the account HTTP client and a sync engine over the local library store, and exposes
 * observable sign-in state for the UI. The constructor captures the current thread's
 * DispatcherQueue. Work that finishes on other threads, such as the SignedOut event, sync and
 * account refresh, posts its UI updates through that queue. A cached session restores the
 * signed-in state at construction without any network call, and Start must be called to arm the
 * periodic sync. ApplySignedOut is the one place that resets the shared state (IsSignedIn,
 * IsSignedOut, Email, TierText, Devices, StatusText).
 */
using System;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using DralaDor.Api.Account;
using DralaDor.Core.Library;

namespace DralaDor.App.Services;

/// <summary>
/// 账号/会话/同步门面。本地始终可用，登录只用于同步。
/// </summary>
public sealed partial class AccountService : ObservableObject, DralaDor.Core.ISyncService
{
    /// <summary>
    /// Holds the real session; its own IsSignedIn, not the observable flag, gates SyncAsync and
    /// RefreshMeAsync.
    /// </summary>
    private readonly AccountClient _api;
    private readonly SyncEngine _engine;
    /// <summary>
    /// Every update from background work is marshalled through this queue, so the service must be
    /// constructed on a UI thread.
    /// </summary>
    private readonly DispatcherQueue _dq;
    private readonly AccountOptions _opts;
    /// <summary>
    /// Stays null until Start is called.
    /// </summary>
    private DispatcherQueueTimer? _timer;

    [ObservableProperty] private bool isSignedIn;
    public bool IsAvailable => true;   // 本地账户永远可用
    [ObservableProperty] private bool isBusy;
    public event System.EventHandler? Synced;

    public ObservableCollection<Device> Devices { get; } = new();

    /// <summary>
    /// Every setter in this class keeps this the opposite of IsSignedIn, so it starts true to match
    /// isSignedIn starting false.
    /// </summary>
    [ObservableProperty] private bool isSignedOut = true;
    [ObservableProperty] private string email = "";
    [ObservableProperty] private string tierText = "";
    [ObservableProperty] private string statusText = "未登录 · 所有功能都可本地使用，登录仅用于同步收藏、最近播放和续播位置";

    public AccountService(HttpClient http, AccountOptions opts, LibraryStore store)
    {
        _opts = opts;
        _dq = DispatcherQueue.GetForCurrentThread();

        // deviceId 落 library.db 的本机 meta
        var id = store.GetMeta("device_id") ?? Guid.NewGuid().ToString();
        // This also runs when the id was read back, rewriting the same value; a new GUID is only
        // stored when no id was found.
        store.SetMeta("device_id", id);
        DeviceId = id;

        _api = new AccountClient(http, opts.BaseUrl, new PasswordVaultTokenStore(),
            new ClientInfo("windows", id, Environment.MachineName, "0.1.0"));
        _engine = new SyncEngine(_api, store);

        // The event may arrive off the UI thread, hence the enqueue; StatusText is set after
        // ApplySignedOut so the reason-specific message replaces its default text.
        _api.SignedOut += (_, reason) => _dq.TryEnqueue(() =>
        {
            ApplySignedOut();
            StatusText = reason == "REFRESH_TOKEN_REUSED"
                ? "账号可能在别处登录，已退出登录（本地数据已保留）"
                : "登录已失效，已退出登录（本地数据已保留）";
        });

        // 冷启动靠缓存，不等网络
        if (_api.Session is { } s)
        {
            // Restores the signed-in display from the cached session; a null email becomes an
            // empty string.
            IsSignedIn = true; IsSignedOut = false;
            Email = s.Email ?? "";
            StatusText = "已登录 " + Email;
        }
    }

    public string DeviceId { get; }
    public string BaseUrl => _opts.BaseUrl;

    /// <summary>启动：后台定时同步（间隔取配置，至少 1 分钟）；已登录则延迟 5 秒先同步一次并刷新账号信息。</summary>
    public void Start()
    {
        _timer = _dq.CreateTimer();
        // A configured value of 0 or less becomes a 1-minute interval; the default value of 5
        // stays 5.
        _timer.Interval = TimeSpan.FromMinutes(Math.Max(1, _opts.SyncIntervalMinutes));
        // The task is discarded; SyncAsync catches engine failures itself and reports them in
        // StatusText.
        _timer.Tick += (_, _) => _ = SyncAsync();
        _timer.Start();

        // The delayed sync and refresh are only queued if the user is already signed in when Start
        // runs.
        if (IsSignedIn) _dq.TryEnqueue(async () =>
        {
            await Task.Delay(5000);      // 启动后延迟一次静默同步
            await SyncAsync();
            await RefreshMeAsync();
        });
    }

    /// <summary>
    /// Touches the Devices collection, so it must run on the UI thread.
    /// </summary>
    private void ApplySignedOut()
    {
        IsSignedIn = false;
        IsSignedOut = true;
        Email = "";
        TierText = "";
        Devices.Clear();
        StatusText = "未登录 · 所有功能都可本地使用";
    }

    // ---------- 中文化错误 ----------

    private static string Friendly(Exception e)
    {
        // Known server codes get fixed messages; any other code is shown inside a generic
        // server-error message.
        if (e is ApiException api) return api.Code switch
        {
            "INVALID_CREDENTIALS" => "邮箱或密码不正确",
            "ACCOUNT_EXISTS" => "该邮箱已注册，请直接登录",
            "PASSWORD_WEAK" => "密码太弱（至少 8 位）",
            "ACCOUNT_LOCKED" => "尝试次数过多，请稍后再试",
            "RATE_LIMITED" => "请求太频繁，请稍后再试",
            "VALIDATION_FAILED" => "邮箱或密码格式不正确",
            _ => $"服务器错误（{api.Code}）",
        };
        // Connection failures and timeouts, which surface as TaskCanceledException, share one
        // message.
        if (e is HttpRequestException or TaskCanceledException) return "无法连接账号服务器（服务可能尚未上线）";
        return e.Message;
    }

    /// <summary>
    /// Only "free" is translated; any other tier passes through unchanged, and null stays null.
    /// </summary>
    private static string? TierName(string? t) => t == "free" ? "免费版（全部功能免费）" : t;

    // ---------- 操作 ----------

    /// <summary>登录/注册；成功返回 null，失败返回中文错误。</summary>
    public async Task<string?> SignInAsync(string email, string password, bool register)
    {
        IsBusy = true;
        try
        {
            var r = register
                ? await _api.RegisterAsync(email, password)
                : await _api.LoginAsync(email, password);
            // Reached only when register or login succeeded; if the server returns no email, the
            // address the user typed is used.
            IsSignedIn = true; IsSignedOut = false;
            Email = r.User.Email ?? email;
            TierText = TierName(r.User.MembershipTier);
            StatusText = "已登录 " + Email + "，正在合并本机数据…";
            // Sync and refresh run on the thread pool and are not awaited, so the method returns
            // before merging finishes.
            _ = Task.Run(async () =>
            {
                await SyncAsync();      // 登录后立即同步
                await RefreshMeAsync();
            });
            return null;
        }
        catch (Exception e)
        {
            // On failure the signed-in state is left unchanged and only the message is returned.
            return Friendly(e);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>ISyncService 接口成员：此处恒返回 false。</summary>
    public Task<bool> SignInAsync(CancellationToken ct = default) => Task.FromResult(false);

    public async Task SignOutAsync()
    {
        // If LogoutAsync throws, the exception reaches the caller before ApplySignedOut runs.
        await _api.LogoutAsync(allSessions: false);
        ApplySignedOut();
    }

    /// <summary>注销账号：服务端删除；本机数据留着，变回未登录显示。成功返回 null，失败返回中文错误。</summary>
    public async Task<string?> DeleteAccountAsync(string password)
    {
        try
        {
            await _api.DeleteAccountAsync(password);
            ApplySignedOut();
            StatusText = "账号已注销，本机数据已保留";
            return null;
        }
        catch (Exception e)
        {
            // A 403 from the delete call is reported as a wrong password, and every other failure
            // goes through Friendly.
            return e is ApiException ae && ae.Status == 403
                ? "密码不正确"
                : Friendly(e);
        }
    }

    public async Task SyncAsync(CancellationToken ct = default)
    {
        if (!_api.IsSignedIn) return;     // 静默跳过（登录本就可选）
        try
        {
            await _engine.SyncAsync(ct);
            // Synced is raised only after a sync that succeeded.
            _dq.TryEnqueue(() =>
            {
                StatusText = $"已登录 {Email} · 上次同步 {DateTime.Now:HH:mm}";
                Synced?.Invoke(this, EventArgs.Empty);
            });
        }
        catch (Exception e)
        {
            _dq.TryEnqueue(() =>
            {
                // Checked again on the UI thread, so a failure that arrives after sign-out does
                // not overwrite the signed-out text.
                if (IsSignedIn) StatusText = $"已登录 {Email} · 同步失败：{Friendly(e)}（稍后自动重试）";
            });
        }
    }

    public async Task RefreshMeAsync()
    {
        if (!_api.IsSignedIn) return;
        try
        {
            // Both requests must succeed before anything is shown; if either throws, the catch
            // below leaves the current values in place.
            var me = await _api.GetMeAsync();
            var devices = await _api.GetDevicesAsync();
            _dq.TryEnqueue(() =>
            {
                // Keeps the current email when the server returns none.
                Email = me.Email ?? Email;
                TierText = TierName(me.MembershipTier);
                Devices.Clear();
                foreach (var d in devices.Items) Devices.Add(d);
            });
        }
        catch
        {
            // “我的”页静默失败即可
        }
    }
}

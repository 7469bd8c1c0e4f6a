/*
 * Checks a remote manifest for a newer version and offers it in a single dialog. The check runs
 * either automatically after startup, delayed and throttled by a timestamp kept in the library
 * store's meta, or on demand. From the dialog the user downloads the installer into the data
 * directory's updates folder with live progress. The installer is then started with silent-install
 * switches plus a server tag derived from the download host, and the app exits after saving the
 * main view model's state. For forced updates the dialog cannot be dismissed except by updating or
 * choosing to exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DralaDor.Api;
using DralaDor.Api.Ceo;
using DralaDor.Api.Update;
using DralaDor.App.ViewModels;

namespace DralaDor.App.Services;

/// <summary>
/// 应用内更新：启动后静默查新 + 手动“检查更新”。发现新版本 → 弹窗（版本号 / 大小 / 更新说明）→
/// 用户点「立即更新」才下载（进度）→ 启动安装程序静默安装 → 退出应用让安装程序覆盖。
/// </summary>
public sealed class UpdateService
{
    private readonly UpdateClient _client;
    private readonly LibraryStore _store;
    private readonly StorageOptions _storage;
    private readonly UpdateOptions _opts;
    /// <summary>
    /// Reset in a finally block, so a dialog that throws does not block later dialogs.
    /// </summary>
    private bool _dialogOpen;                         // 避免重复弹窗

    public UpdateService(System.Net.Http.HttpClient http, LibraryStore store, StorageOptions storage, UpdateOptions opts)
    {
        _store = store;
        _storage = storage;
        _opts = opts;
        // Splits only on the first '=', so a value containing '=' survives intact, e.g.
        // "--update-manifest=x=y" yields "x=y"; without the flag the configured URL is used.
        var manifestUrl = Environment.GetCommandLineArgs()
            .FirstOrDefault(a => a.StartsWith("--update-manifest=", StringComparison.Ordinal))?.Split('=', 2)[1] ?? opts.ManifestUrl;
        // A relative or unparsable URL is passed on as null.
        Uri? mu = Uri.TryCreate(manifestUrl, UriKind.Absolute, out var u) ? u : null;
        // 下载用的 HttpClient：超时 30 分钟，UA 带上应用版本
        var fileHttp = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        fileHttp.DefaultRequestHeaders.UserAgent.ParseAdd("OpenDoremi-Windows/" + Ui.AppVersion);
        // The client uses this dedicated HttpClient with the 30-minute timeout, not the one passed
        // to the constructor.
        _client = new UpdateClient(fileHttp, RegionResolver.Detect(), mu);
    }

    public string CurrentVersion => Ui.AppVersion;
    public string UpdatesDir => Path.Combine(_storage.DataDir, "updates");

    /// <summary>启动时静默检查（UpdateOptions.CheckOnStartup 开启时）；有新版才弹窗。失败静默忽略、不打扰。</summary>
    public async Task CheckOnStartupAsync(Func<XamlRoot?> root)
    {
        try
        {
            var forceNow = Environment.GetCommandLineArgs().Contains("--update-check-now"); // 测试专用：忽略“启动自动检查”开关并跳过节流
            if (!_opts.CheckOnStartup && !forceNow) return;
            // Waits 8 seconds normally, or 3 seconds when forced, before contacting the server.
            await Task.Delay(TimeSpan.FromSeconds(forceNow ? 3 : 8));
            // 节流：启动自动检查受限，手动不受限
            var last = _store.GetMeta(UpdateThrottle.MetaKey);
            if (!forceNow && !UpdateThrottle.ShouldCheck(last, DateTimeOffset.UtcNow)) return;
            // The timestamp is written before the fetch, so a failed fetch still counts toward the
            // throttle.
            _store.SetMeta(UpdateThrottle.MetaKey, UpdateThrottle.Format(DateTimeOffset.UtcNow));

            var info = await Task.Run(() => _client.GetManifestAsync());
            if (!info.IsUpdateFor(CurrentVersion)) return;
            var xr = root();
            // With no XamlRoot available, a found update is dropped silently.
            if (xr != null) await ShowUpdateDialogAsync(xr, info);
        }
        catch { /* 启动自动检查不打扰用户 */ }
    }

    /// <summary>「检查更新」手动入口：有新版弹窗；没有则告知已是最新。返回给 Toast 的文案。</summary>
    public async Task<string> CheckManuallyAsync(XamlRoot root)
    {
        try
        {
            var info = await Task.Run(() => _client.GetManifestAsync());
            // Recorded only after a successful fetch, which also postpones the next automatic
            // startup check.
            _store.SetMeta(UpdateThrottle.MetaKey, UpdateThrottle.Format(DateTimeOffset.UtcNow));
            if (!info.IsUpdateFor(CurrentVersion)) return $"已是最新版本（{CurrentVersion}）";
            await ShowUpdateDialogAsync(root, info);
            // Also returned when another dialog was already open and ShowUpdateDialogAsync
            // returned at once.
            return $"发现新版本 {info.LatestVersion}";
        }
        catch (UpdateException ex) { return "检查更新失败：" + ex.Message; }
        catch (Exception ex) { return "检查更新失败：" + ex.Message; }
    }

    /// <summary>弹出更新对话框（含进度与「立即更新」）。</summary>
    public async Task ShowUpdateDialogAsync(XamlRoot root, UpdateInfo info)
    {
        if (_dialogOpen) return;
        _dialogOpen = true;
        try
        {
            var forced = info.IsForcedFor(CurrentVersion);
            var progress = new ProgressBar { Minimum = 0, Maximum = 100, Visibility = Visibility.Collapsed };
            var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.85, Visibility = Visibility.Collapsed };
            var notes = string.IsNullOrWhiteSpace(info.ReleaseNotes) ? "（暂无更新说明）" : info.ReleaseNotes.Trim();
            // Bytes shown in MiB with at most one decimal, e.g. 23_592_960 → "22.5 MB"; a missing
            // size shows nothing.
            var sizeText = info.Size is { } sz ? $"（{sz / 1_048_576.0:0.#} MB）" : "";
            var stack = new StackPanel { Spacing = 10, MinWidth = 420 };
            stack.Children.Add(new TextBlock { Text = $"当前版本 {CurrentVersion} → 新版本 {info.LatestVersion}{sizeText}", Opacity = 0.8 });
            if (forced)
                stack.Children.Add(new TextBlock { Text = "当前版本已不再受支持，需要更新后才能继续使用。", Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.IndianRed), TextWrapping = TextWrapping.Wrap });
            stack.Children.Add(new TextBlock { Text = "更新内容", Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"] });
            stack.Children.Add(new ScrollViewer { MaxHeight = 260, Content = new TextBlock { Text = notes, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true } });
            stack.Children.Add(progress);
            stack.Children.Add(status);

            var dlg = new ContentDialog
            {
                XamlRoot = root,
                Title = forced ? "需要更新 OpenDoremi" : "发现新版本",
                Content = stack,
                PrimaryButtonText = "立即更新",
                DefaultButton = ContentDialogButton.Primary,
            };
            // Forced dialogs get an exit button and no close button, while normal dialogs get only
            // "later".
            if (forced) { dlg.SecondaryButtonText = "退出程序"; }   // 强制更新：只能更新或退出
            else        { dlg.CloseButtonText = "稍后"; }

            var busy = false;          // 正在下载/安装中
            var done = false;          // 已启动安装程序或选择退出
            var exitApp = false;       // 对话框关闭后退出应用
            dlg.PrimaryButtonClick += async (d, a) =>
            {
                // Keeps the dialog open while downloading; it is closed later through d.Hide().
                a.Cancel = true;       // 下载安装时不自动关闭
                // Guards against re-entry from a second click while a download is already running.
                if (busy) return;
                busy = true;
                d.IsPrimaryButtonEnabled = false;
                progress.Visibility = Visibility.Visible; progress.Value = 0; progress.IsIndeterminate = false;
                status.Visibility = Visibility.Visible; status.Text = "正在下载…";
                try
                {
                    // Created on the UI thread, so reports are marshalled back to it; v is a
                    // fraction, e.g. 0.42 → bar value 42 and "42%".
                    var progHandler = new Progress<double>(v => { progress.Value = v * 100; status.Text = $"正在下载… {v * 100:0}%"; });
                    var installer = await _client.DownloadAsync(info, UpdatesDir, progHandler);
                    // Reached only when DownloadAsync returned without throwing.
                    status.Text = "SHA256 校验通过，正在启动安装程序…";
                    // 静默安装；按下载地址所在主机附加 /CEOSERVER 参数
                    Process.Start(new ProcessStartInfo(installer,
                        "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS" + CeoServerArg(info.DownloadUrl))
                    { UseShellExecute = true, WorkingDirectory = UpdatesDir });
                    done = true;       // 安装包已启动
                    exitApp = true;    // 退出应用由安装程序覆盖文件
                    // Hide raises Closing, which lets the dialog go because done is already true.
                    d.Hide();          // 关闭对话框
                }
                catch (Exception ex)
                {
                    progress.Visibility = Visibility.Collapsed;
                    status.Text = ex is UpdateException ? ex.Message : "更新失败：" + ex.Message;
                    // A later click repeats the whole download from the start.
                    d.PrimaryButtonText = "重试";
                    d.IsPrimaryButtonEnabled = true;
                }
                finally { busy = false; }
            };
            // Setting done lets Closing accept this close, and exitApp makes the app quit once
            // ShowAsync returns.
            dlg.SecondaryButtonClick += (d, a) => { done = true; exitApp = true; }; // 强制更新时「退出程序」：不下载直接退出
            // 下载中，或强制更新尚未完成时，不允许关闭对话框
            dlg.Closing += (d, c) =>
            {
                // Blocks Escape and other closes while a download is in progress.
                if (busy && !done) { c.Cancel = true; return; }
                // A forced dialog stays up until the installer has started or the user has chosen
                // to exit.
                if (forced && !done) { c.Cancel = true; return; }
            };
            await dlg.ShowAsync();
            // 安装程序已启动或选择退出时退出应用
            if (exitApp) ExitApp();
        }
        finally { _dialogOpen = false; }
    }

    private static void ExitApp()
    {
        // Failures while saving are swallowed so that the exit still happens.
        try { (App.Services.GetService(typeof(MainViewModel)) as MainViewModel)?.SaveState(); } catch { }
        Microsoft.UI.Xaml.Application.Current.Exit();
    }

    /// <summary>
    /// 安装命令行里的 `/CEOSERVER=...` 参数：按下载地址的主机由 <see cref="CeoServers"/> 判断服务器；
    /// 无法判断时不传。
    /// </summary>
    internal static string CeoServerArg(Uri? downloadUrl) =>
        CeoServers.FromHost(downloadUrl?.ToString()) is { } s ? $" /CEOSERVER={CeoServers.Tag(s)}" : "";
}

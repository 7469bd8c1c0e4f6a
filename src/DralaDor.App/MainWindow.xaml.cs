/*
 * Hosts the main player shell. The constructor takes the shared view model from the service
 * container and subscribes to its PropertyChanged events, so theme, MV mode, fullscreen, lyric
 * scrolling, desktop lyrics and the tray follow its state. The desktop lyrics window, tray icon
 * and mini bar are created lazily and held in nullable fields, and the Closed handler releases
 * each of them. Menu selection and frame navigation both set a flag that hides the lyrics column,
 * and ApplyLayout turns that flag and the root width into column sizes. Command-line switches
 * drive the splash, a benchmark run and UI demo steps.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using DralaDor.App.Services;
using DralaDor.App.ViewModels;
using DralaDor.App.Views;
using DralaDor.Playback;
using Windows.Graphics;
using WinRT.Interop;
using Screen = System.Windows.Forms.Screen;

namespace DralaDor.App;

public sealed partial class MainWindow : Window
{
    public MainViewModel ViewModel { get; }

    // 桌面歌词/托盘/迷你条
    private Services.DeskLyricsWindow? _desk;
    private Services.TrayIcon? _tray;
    private MiniWindow? _mini;
    /// <summary>
    /// True while the shown page has no lyrics column. Both Nav_SelectionChanged and the frame's
    /// Navigated handler set it, and ApplyLayout reads it.
    /// </summary>
    private bool _lyricsHiddenForPage;

    public MainWindow()
    {
        // Resolved before InitializeComponent, so the property is already set when the markup's
        // elements are built.
        ViewModel = App.Services.GetRequiredService<MainViewModel>();
        InitializeComponent();
        Title = ViewModel.Brand.DisplayName;
        AppWindow.SetIcon(Ui.BrandIcon);
        ShowSplash();
        var hk = new HotkeyService(WindowNative.GetWindowHandle(this));
        // The desktop-lyrics action only flips the view model flag, and the PropertyChanged
        // handler further down turns that into ApplyDesk. The mini action needs this window. Every
        // other action goes to the view model.
        hk.Pressed += (_, a) =>
        {
            if (a == HotkeyService.Action.DeskLyrics) ViewModel.DeskLyricsOn = !ViewModel.DeskLyricsOn;
            else if (a == HotkeyService.Action.Mini) ToggleMini();
            else ViewModel.OnHotkey(a);
        };
        // Failed holds the hotkeys that could not be registered; they are joined with the Chinese
        // enumeration comma.
        ViewModel.HotkeyInfo = hk.Failed.Count == 0
            ? "全局热键已启用"
            : "以下热键被占用：" + string.Join("、", hk.Failed);
        // State is saved first, then the hotkeys, tray, desktop lyrics and mini window are
        // released.
        Closed += (_, _) =>
        {
            ViewModel.SaveState();
            hk.Dispose(); _tray?.Dispose(); _desk?.Close(); _mini?.Close();
        };
        ApplyTheme();
        ViewModel.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ViewModel.Theme)) ApplyTheme(); };

        // Besides saving on close, state is saved every 10 seconds for as long as the window
        // lives.
        var t = DispatcherQueue.CreateTimer();
        t.Interval = TimeSpan.FromSeconds(10);
        t.Tick += (_, _) => ViewModel.SaveState();
        t.Start();

        // 启动预热
        if (App.Bench) RunBench();
        else ViewModel.Account.Start();
        // Not awaited. It returns at once unless one of the demo switches is present.
        RunUiDemoArgsAsync();       // 开发用：页面/主题/弹窗命令行演示

        // 窗口默认尺寸
        AppWindow.Resize(new SizeInt32(1280, 800));
        // 进度条松开即 seek
        SeekSlider.AddHandler(Microsoft.UI.Xaml.UIElement.PointerReleasedEvent,
            new PointerEventHandler((_, _) => ViewModel.Seek(SeekSlider.Value)), true);
        ViewModel.PropertyChanged += (_, e) =>
        {
            // An index outside the list, such as -1 when no line is current, skips the scroll.
            if (e.PropertyName == nameof(ViewModel.CurrentLyricIndex)
                && ViewModel.CurrentLyricIndex >= 0 && ViewModel.CurrentLyricIndex < ViewModel.Lyrics.Count)
                LyricsList.ScrollIntoView(ViewModel.Lyrics[ViewModel.CurrentLyricIndex], ScrollIntoViewAlignment.Leading);
        };

        // Setting SelectedItem raises Nav_SelectionChanged, which performs the first navigation.
        // An untagged item falls back to the library page.
        Nav.SelectedItem = LibraryItem;     // 触发首次导航
        // MV：在主区 Frame 内嵌入播放页
        ViewModel.MvRequested += (_, song) => ContentFrame.Navigate(typeof(MvPage), song);
        ContentFrame.Navigated += (_, e) =>
        {
            // The flag is recomputed from the actual page type. This covers MvPage, which is
            // reached through MvRequested rather than the menu.
            _lyricsHiddenForPage = e.SourcePageType == typeof(MinePage) || e.SourcePageType == typeof(SettingsPage)
                || e.SourcePageType == typeof(CeoPage)
                || e.SourcePageType == typeof(MvPage);
            // Before the first layout ActualWidth is 0, so 1280 is used instead, matching the
            // default window width.
            ApplyLayout(Root.ActualWidth > 0 ? Root.ActualWidth : 1280);
        };
        ViewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ViewModel.IsMvActive)) ApplyMvMode();
            else if (e.PropertyName == nameof(ViewModel.MvFullscreen)) ApplyMvFullscreen();
        };
        Root.SizeChanged += (_, e) => ApplyLayout(e.NewSize.Width); // 窄窗口降级

        // Fire-and-forget; the window keeps starting while loading runs.
        ViewModel.LoadAsync();      // 异步 IO，不阻塞启动

        // 启动自动更新检查
        if (!App.Bench) App.Services.GetRequiredService<UpdateService>()
            .CheckOnStartupAsync(() => Root.XamlRoot);

        // ---- 桌面歌词 / 托盘 ----
        ViewModel.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                // Any desktop-lyrics setting change rebuilds the window style. A change of lyric
                // line or title only refreshes the text and the tooltip.
                case nameof(ViewModel.DeskLyricsOn) or nameof(ViewModel.DeskLyricsLocked)
                     or nameof(ViewModel.DeskLyricsFontSize) or nameof(ViewModel.DeskLyricsColorIndex): ApplyDesk(); break;
                case nameof(ViewModel.CurrentLyricIndex) or nameof(ViewModel.NowTitle): UpdateDeskLines(); break;
                case nameof(ViewModel.ShowTray): ApplyTray(); break;
            }
        };
        // Replacing or editing the lyric list refreshes the desktop lines, even when the current
        // index does not change.
        ViewModel.Lyrics.CollectionChanged += (_, _) => UpdateDeskLines();

        // The handlers above react only to changes, so the starting tray and desktop-lyrics state
        // is applied once here.
        ApplyTray();
        ApplyDesk();
    }

    // ---------- 桌面歌词 ----------

    private void ApplyDesk()
    {
        // The tray menu state is synced even when the desktop lyrics end up hidden.
        _tray?.SetState(ViewModel.DeskLyricsOn, ViewModel.DeskLyricsLocked);
        // Hidden during MV playback. ApplyMvMode calls this method again, so the lyrics come back
        // when MV ends.
        if (!ViewModel.DeskLyricsOn || ViewModel.IsMvActive)
        {
            _desk?.Hide();
            return;
        }
        // Created once and then reused. The remembered position wins; otherwise the window is
        // centered near the bottom of the primary screen.
        if (_desk == null)
        {
            _desk = new DeskLyricsWindow();
            var s = ViewModel.State;
            var area = Screen.PrimaryScreen.WorkingArea;
            // Example: a working area at 0,0 of 1920×1040 and a window of 800×120 give x = 560 and
            // y = 1040 − 120 − 40 = 880.
            int x = s.DeskLyricsX ?? area.Left + (area.Width - _desk.Width) / 2;
            int y = s.DeskLyricsY ?? area.Bottom - _desk.Height - 40;
            // The probe point sits 20 px inside the top-left corner, so a window barely touching a
            // screen edge does not count.
            if (!Screen.AllScreens.Any(sc => sc.WorkingArea.Contains(x + 20, y + 20)))
            {   // 记忆位置不在任何屏幕内时退回主屏底部居中
                x = area.Left + (area.Width - _desk.Width) / 2;
                y = area.Bottom - _desk.Height - 40;
            }
            _desk.Location = new Point(x, y);
            // Every drag end writes the new position into state and saves it immediately.
            _desk.Moved += p =>
            {
                ViewModel.State.DeskLyricsX = p.X;
                ViewModel.State.DeskLyricsY = p.Y;
                ViewModel.SaveState();
            };
        }
        // Drops the first three characters of the color string and prefixes '#'. For a value like
        // "#FF3A7BD5" that leaves "#3A7BD5".
        _desk.SetStyle((float)ViewModel.DeskLyricsFontSize,
            ColorTranslator.FromHtml("#" + ViewModel.DeskLyricsColor[3..]));
        _desk.Locked = ViewModel.DeskLyricsLocked;
        if (!_desk.Visible) _desk.Show();
        UpdateDeskLines();
    }

    private void UpdateDeskLines()
    {
        var (l1, l2) = ViewModel.DeskLines();
        if (_desk?.Visible == true) _desk.SetLines(l1, l2);
        // With nothing playing the tooltip shows the brand name; otherwise it shows "title -
        // singer".
        _tray?.SetTooltip(string.IsNullOrEmpty(ViewModel.NowTitle)
            ? ViewModel.Brand.DisplayName
            : ViewModel.NowTitle + " - " + ViewModel.NowSinger);
    }

    private void ApplyTray()
    {
        // The tray is built only once and disposed when the setting turns off, so toggling the
        // setting never leaves two icons.
        if (ViewModel.ShowTray && _tray == null)
        {
            _tray = new TrayIcon(
                ViewModel.Brand.DisplayName,
                () => ViewModel.TogglePlayCommand.Execute(null),
                () => ViewModel.PreviousCommand.Execute(null),
                () => ViewModel.NextCommand.Execute(null),
                () => ViewModel.DeskLyricsOn = !ViewModel.DeskLyricsOn,
                () => { ViewModel.DeskLyricsLocked = !ViewModel.DeskLyricsLocked;
                        if (!ViewModel.DeskLyricsOn) ViewModel.DeskLyricsOn = true; },
                ToggleMini,    // 单击：开关迷你播放条
                ShowMain,      // 左键双击：显示主窗口
                () =>   // 退出
                {
                    // Nulling the field after disposal makes later _tray?. calls, including the
                    // one in the Closed handler, do nothing.
                    ViewModel.SaveState();
                    _tray?.Dispose();
                    _tray = null;
                    Microsoft.UI.Xaml.Application.Current.Exit();
                });
            _tray.SetState(ViewModel.DeskLyricsOn, ViewModel.DeskLyricsLocked);
        }
        else if (!ViewModel.ShowTray && _tray != null)
        {
            _tray.Dispose();
            _tray = null;
        }
    }

    private void ShowMain()
    {
        // With the mini bar open, CloseMini already shows and activates the main window.
        if (_mini != null) { CloseMini(); return; }
        AppWindow.Show();
        Activate();
    }

    private void Mini_Click(object sender, RoutedEventArgs e) => ToggleMini();

    /// <summary>迷你播放条。</summary>
    private void ToggleMini()
    {
        if (_mini != null) { CloseMini(); return; }
        // No mini bar during MV playback; ApplyMvMode also closes an open one.
        if (ViewModel.IsMvActive) return;
        _mini = new MiniWindow(ViewModel, Root.ActualTheme);
        _mini.ReturnRequested += (_, _) => CloseMini();
        // Covers the mini window being closed directly. CloseMini clears _mini before closing, so
        // this handler does not show the main window twice.
        _mini.Closed += (_, _) => { if (_mini != null) { _mini = null; AppWindow.Show(); Activate(); } };
        AppWindow.Hide();
        _mini.Activate();
    }

    private void CloseMini() { var m = _mini; _mini = null; m?.Close(); AppWindow.Show(); Activate(); }

    private void ApplyLayout(double w)
    {
        // Example: w = 1100 keeps the wide layout with a 280 px lyrics column. At w = 950 the
        // layout is narrow: a 170 px now-playing column, a 240 px lyrics column and no volume
        // slider, while the format info stays because 950 ≥ 900.
        bool narrow = w < 1000;
        NowColumn.Width = new GridLength(narrow ? 170 : 230);
        VolumeSlider.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
        FormatInfo.Visibility = w < 900 ? Visibility.Collapsed : Visibility.Visible;
        LyricsColumn.Width = new GridLength(_lyricsHiddenForPage ? 0 : (narrow ? 240 : (w < 1150 ? 280 : 340)));
    }

    /// <summary>启动动画；Bench 模式或 --no-splash 时跳过。</summary>
    private void ShowSplash()
    {
        var args = Environment.GetCommandLineArgs();
        if (App.Bench || args.Contains("--no-splash")) return;
        var jsonPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Splash", "glyph_paths.json");
        // "--splash-freeze=1.5" yields 1.5, parsed with invariant culture. An unparsable value
        // yields null.
        double? freeze = args.FirstOrDefault(a => a.StartsWith("--splash-freeze=", StringComparison.Ordinal))
            is { } f && double.TryParse(f.Split('=', 2)[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var dt)
                ? dt : null;
        var s = new SplashOverlay(Ui.BrandLogo, jsonPath, freeze,
            args.Contains("--splash-hold"));
        // Spans both rows and columns so the overlay covers the whole root grid.
        Grid.SetRowSpan(s, 2); Grid.SetColumnSpan(s, 2);
        Root.Children.Add(s);
        s.Start();
    }

    private void ApplyMvMode()
    {
        bool mv = ViewModel.IsMvActive;
        PlayerBar.Visibility = mv ? Visibility.Collapsed : Visibility.Visible;   // MV 播放时隐藏底部播放条
        // The minimum height drops to 0 so the collapsed player bar leaves no empty row.
        PlayerRow.MinHeight = mv ? 0 : 88;
        if (mv && _mini != null) CloseMini();    // 进入 MV 播放时退出迷你条
        ApplyDesk();
        // Leaving MV re-runs the fullscreen check; because fullscreen also requires IsMvActive,
        // the window returns to the overlapped presenter.
        if (!mv) ApplyMvFullscreen();
    }

    private void ApplyMvFullscreen()
    {
        // Fullscreen needs both flags, so MvFullscreen left on after MV ends has no effect.
        bool full = ViewModel.MvFullscreen && ViewModel.IsMvActive;
        AppWindow.SetPresenter(full ? AppWindowPresenterKind.FullScreen : AppWindowPresenterKind.Overlapped);
        Nav.IsPaneVisible = !full;
    }

    private void Nav_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        var tag = (args.SelectedItem as NavigationViewItem)?.Tag as string;
        var page = tag switch
        {
            "discover" => typeof(DiscoverPage),
            "search" => typeof(SearchPage),
            "mine" => typeof(MinePage),
            "ceo" => typeof(CeoPage),
            "settings" => typeof(SettingsPage),
            _ => typeof(LibraryPage)
        };
        ContentFrame.Navigate(page);
        // MvPage is not in the menu; the Navigated handler corrects the flag for it.
        _lyricsHiddenForPage = tag == "mine" || tag == "settings" || tag == "ceo";
        ApplyLayout(Root.ActualWidth > 0 ? Root.ActualWidth : 1280);
    }

    /// <summary>开发用：按命令行参数切换页面、主题、窗口宽度并打开演示弹窗。</summary>
    private async Task RunUiDemoArgsAsync()
    {
        var args = Environment.GetCommandLineArgs();
        // Without any demo switch the method returns before the delay.
        if (!args.Any(a => a.StartsWith("--page=") || a.StartsWith("--theme=") || a.StartsWith("--dialog=")
                || a.StartsWith("--width=") || a == "--demo-playlist" || a == "--desk-lyrics" || a == "--mini"))
            return;
        await Task.Delay(800);

        // Returns the text after the first '=', or null if the switch is absent.
        string? Arg(string name) => args
            .FirstOrDefault(a => a.StartsWith("--" + name + "=", StringComparison.Ordinal))?.Split('=', 2)[1];

        var theme = Arg("theme");
        if (theme != null)
            Root.RequestedTheme = theme == "Light" ? ElementTheme.Light : ElementTheme.Dark;

        var width = Arg("width");
        // Only the width is taken from the argument; the height is fixed at 760.
        if (width != null && int.TryParse(width, out var w))
            AppWindow.Resize(new SizeInt32(w, 760));

        if (args.Contains("--demo-playlist") || Arg("dialog") == "playlist")
        {
            // Polls up to 40 × 250 ms, that is 10 seconds, for songs to appear before creating the
            // demo playlist.
            for (int i = 0; i < 40 && ViewModel.Songs.Count == 0; i++)
                await Task.Delay(250);
            ViewModel.EnsureDemoPlaylist();
        }

        var page = Arg("page");
        if (page != null)
        {
            var item = Nav.MenuItems.Concat(Nav.FooterMenuItems).OfType<NavigationViewItem>()
                .FirstOrDefault(i => i.Tag as string == page);
            if (item != null) Nav.SelectedItem = item;
        }

        if (args.Contains("--desk-lyrics"))
        {
            ViewModel.DeskLyricsOn = true;
            // Centers the lyrics window horizontally over the main window, with its bottom edge
            // 140 px above the main window's bottom.
            if (_desk != null)
                _desk.Location = new Point(
                    AppWindow.Position.X + (AppWindow.Size.Width - _desk.Width) / 2,
                    AppWindow.Position.Y + AppWindow.Size.Height - 140 - _desk.Height);
            _desk?.Render();
        }

        if (args.Contains("--mini"))
        {
            await Task.Delay(1500);
            ToggleMini();
        }

        switch (Arg("dialog"))
        {
            case "login":
                await Task.Delay(1500);
                await LoginUi.ShowAsync(Root.XamlRoot, ViewModel);
                break;
            case "playlist":
                await Task.Delay(1500);
                // Works only when the frame currently shows MinePage, for example together with
                // --page=mine.
                if (ContentFrame.Content is MinePage mine)
                    await mine.ShowRenameForFirstAsync();
                break;
        }
    }

    private void ApplyTheme()
    {
        Root.RequestedTheme = ViewModel.Theme switch
        {
            "Light" => ElementTheme.Light,
            "Dark" => ElementTheme.Dark,
            _ => ElementTheme.Default
        };
    }

    private void AddToPlaylist_Click(object sender, RoutedEventArgs e)
    {
        var menu = new MenuFlyout();
        foreach (var pl in ViewModel.Playlists)
        {
            var item = new MenuFlyoutItem { Text = $"{pl.Name}（{pl.Count}）" };
            // Each item's handler captures its own playlist from the loop variable.
            item.Click += (_, _) => ViewModel.AddCurrentToPlaylist(pl);
            menu.Items.Add(item);
        }
        // With no playlists, a single disabled hint item is shown instead of an empty flyout.
        if (menu.Items.Count == 0)
            menu.Items.Add(new MenuFlyoutItem { Text = "还没有歌单，请先在「我的」中新建", IsEnabled = false });
        menu.ShowAt(AddToPlaylistButton);
    }

    /// <summary>
    /// 基准运行：等待预热后，等下一首进入缓存（最多 90s），切到下一首，
    /// 播放 8 秒后保存状态并退出。
    /// </summary>
    private async void RunBench()
    {
        await Task.Delay(TimeSpan.FromSeconds(10));    // 预热等待恢复播放完成
        var mps = App.Services.GetRequiredService<MediaPlayerService>();
        // In legacy mode the cache wait is skipped entirely. Otherwise the loop polls once per
        // second, up to 90 times, and stops early when there is no next song or it is already
        // cached.
        for (int i = 0; i < 90 && !App.Legacy; i++)
        {
            var next = ViewModel.NextInQueue;
            if (next == null || mps.IsCached(next)) break;
            await Task.Delay(1000);
        }
        ViewModel.NextCommand.Execute(null);
        await Task.Delay(TimeSpan.FromSeconds(8));
        ViewModel.SaveState();
        Microsoft.UI.Xaml.Application.Current.Exit();
    }
}

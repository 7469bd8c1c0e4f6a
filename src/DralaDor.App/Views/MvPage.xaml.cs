/*
 * Hosts a full-screen MV player page for the song passed as the navigation parameter, with a top
 * bar for quality and full-screen controls. Navigating in subscribes to view-model events, calls
 * BeginMv, creates an MvPlayer that logs to mv.log in the data directory, and opens it with the
 * current quality. Player events arrive on other threads and are marshalled to the UI through the
 * DispatcherQueue. Navigating away reverses this: it unsubscribes, calls EndMv, then pauses,
 * detaches and disposes the player.
 */
using System;
using System.ComponentModel;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using DralaDor.App.Services;
using DralaDor.App.ViewModels;
using DralaDor.Core.Models;
using DralaDor.Playback;

namespace DralaDor.App.Views;

/// <summary>
/// MV 播放页。全屏播放 + 顶栏切换 / 画质。
/// </summary>
public sealed partial class MvPage : Page
{
    public MainViewModel VM { get; } = App.Services.GetRequiredService<MainViewModel>();

    /// <summary>
    /// Null before a player is created and after leaving the page, so every use goes through ?. and
    /// late queued callbacks do nothing.
    /// </summary>
    private MvPlayer? _mv;

    /// <summary>设置初始画质之前不要把 ComboBox 变化写回 VM。</summary>
    private bool _ready;

    public MvPage() => InitializeComponent();

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Both a Song parameter and a non-null EffectiveMv are required; otherwise only the error
        // is shown and no player or subscriptions are created.
        if (e.Parameter is not Song song || song.EffectiveMv is not { } mv)
        {
            ErrorText.Text = "这首歌没有 MV";
            ErrorText.Visibility = Visibility.Visible;
            Ring.IsActive = false;
            return;
        }

        TitleText.Text = song.Title + "（MV）";
        SubText.Text = song.Singer + (mv.Duration is { } d ? " · " + Ui.Time(d) : "");
        // The enum value doubles as the item index, so ComboBox item order must match MvQuality;
        // _ready is set only afterwards.
        QualityBox.SelectedIndex = (int)VM.MvQuality;
        _ready = true;

        VM.BeginMv();
        VM.MvToggleRequested += OnToggleRequested;
        VM.PropertyChanged += OnVmChanged;

        var log = Path.Combine(App.Services.GetRequiredService<StorageOptions>().DataDir, "mv.log");
        var mvPlayer = new MvPlayer(log);
        _mv = mvPlayer;

        mvPlayer.StatusChanged += (_, s) => DispatcherQueue.TryEnqueue(() =>
        {
            StatusText.Text = s;
            // Quality is selectable only when the player is not using MP4; a null player counts as
            // MP4, so the box is disabled.
            QualityBox.IsEnabled = !(_mv?.UsingMp4 ?? true);
        });
        mvPlayer.BufferingChanged += (_, b) => DispatcherQueue.TryEnqueue(() => Ring.IsActive = b);
        mvPlayer.Failed += (_, m) => DispatcherQueue.TryEnqueue(() =>
        {
            Ring.IsActive = false;
            ErrorText.Text = m;
            ErrorText.Visibility = Visibility.Visible;
        });

        // VM.Volume is on a 0–100 scale, e.g. 75 becomes 0.75; out-of-range values are clamped to
        // 0–1.
        mvPlayer.Player.Volume = Math.Clamp(VM.Volume / 100.0, 0, 1);
        Video.SetMediaPlayer(mvPlayer.Player);
        await mvPlayer.OpenAsync(song, mv, VM.MvQuality, autoPlay: true);
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        VM.MvToggleRequested -= OnToggleRequested;
        VM.PropertyChanged -= OnVmChanged;
        VM.EndMv();

        // The field is cleared before pausing and disposing, so callbacks still queued on the
        // dispatcher see null.
        var mv = _mv;
        _mv = null;
        try { mv?.Player.Pause(); } catch { }
        Video.SetMediaPlayer(null);
        mv?.Dispose();
    }

    private void OnVmChanged(object? s, PropertyChangedEventArgs e)
    {
        // 顶栏跟随全屏状态隐藏 / 显示
        if (e.PropertyName == nameof(MainViewModel.MvFullscreen))
            Header.Visibility = VM.MvFullscreen ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnToggleRequested()
        => DispatcherQueue.TryEnqueue(() => _mv?.TogglePlayPause());

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        if (Frame.CanGoBack) Frame.GoBack();
        else VM.EndMv(); // 兜底：没有历史可回就走 EndMv，不会卡在 mv 模式
    }

    private void Quality_Changed(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 when nothing is selected, which must not be cast to a quality.
        if (!_ready || QualityBox.SelectedIndex < 0) return;
        var q = (MvQuality)QualityBox.SelectedIndex;
        VM.MvQuality = q;
        _mv?.SetQuality(q);
    }

    private void Fullscreen_Click(object sender, RoutedEventArgs e)
        => VM.MvFullscreen = !VM.MvFullscreen;

    // 文本框有焦点时不处理，避免输入时误切全屏
    private void Fullscreen_Invoked(KeyboardAccelerator s, KeyboardAcceleratorInvokedEventArgs e)
    {
        if (FocusManager.GetFocusedElement(XamlRoot) is TextBox) return;
        VM.MvFullscreen = !VM.MvFullscreen;
        e.Handled = true;
    }

    private void Escape_Invoked(KeyboardAccelerator s, KeyboardAcceleratorInvokedEventArgs e)
    {
        if (VM.MvFullscreen) { VM.MvFullscreen = false; e.Handled = true; }
        // 非全屏时不处理，交给其他处理者
    }

    private void Video_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        VM.MvFullscreen = !VM.MvFullscreen;
        e.Handled = true;
    }
}

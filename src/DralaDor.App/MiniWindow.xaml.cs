/*
 * Shows a small picture-in-picture player window bound to a shared MainViewModel, plus static
 * helpers that format values for bindings. The constructor calls InitializeComponent before it
 * touches Root or Seek. Double-tapping raises ReturnRequested, and the subscriber decides what
 * happens next.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using DralaDor.App.ViewModels;
using System;

namespace DralaDor.App;

public sealed partial class MiniWindow : Window
{
    public const string WindowTitle = "OpenDoremi 迷你模式";
    public MainViewModel ViewModel { get; }
    public event EventHandler? ReturnRequested;

    public MiniWindow(MainViewModel vm, ElementTheme theme)
    {
        ViewModel = vm;
        this.InitializeComponent();
        Title = WindowTitle;
        AppWindow.SetIcon(Ui.BrandIcon);
        Root.RequestedTheme = theme;
        AppWindow.SetPresenter(AppWindowPresenterKind.CompactOverlay);
        AppWindow.Resize(new Windows.Graphics.SizeInt32(440, 200));
        // Passing true for handledEventsToo makes this handler run even after the slider has
        // handled the pointer itself, so the seek is committed once, on release, rather than on
        // every drag step.
        Seek.AddHandler(Microsoft.UI.Xaml.UIElement.PointerReleasedEvent, new PointerEventHandler((_, _) => ViewModel.Seek(Seek.Value)), true);
    }

    private void Root_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e) => ReturnRequested?.Invoke(this, EventArgs.Empty);
}

public static class Ui
{
    public static string BrandIcon => System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Brand", "app.ico");
    public static string BrandLogo => System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Brand", "logo.png");
    /// <summary>
    /// Returns an empty string when the assembly has no version.
    /// </summary>
    public static string AppVersion => typeof(Ui).Assembly.GetName().Version is {} v ? $"{v.Major}.{v.Minor}.{v.Build}" : "";

    public static ImageSource? Img(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) ? new BitmapImage(uri) { DecodePixelWidth = 160 } : null;

    public static string Dur(int seconds) => Time(seconds);
    public static string Time(double seconds)
    {
        // NaN or negative input shows as 0:00; fractions are truncated, so 125.9 gives "2:05".
        if (double.IsNaN(seconds) || seconds < 0) seconds = 0;
        var total = (int)seconds;
        return $"{total / 60}:{total % 60:00}";
    }
    public static string Sub(string singer, string? genre) => string.IsNullOrEmpty(genre) ? singer : singer + " · " + genre;
    public static string Local(DateTimeOffset t) => t.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
    public static Visibility Vis(bool b) => b ? Visibility.Visible : Visibility.Collapsed;
    public static string CurrentMark(bool current) => current ? "（本机）" : "";
}

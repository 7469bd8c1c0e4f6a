/*
 * Builds a full-size splash layer: a gradient background, a logo image and glyph paths loaded from
 * a JSON sidecar, all drawn on a fixed-size canvas that a Viewbox scales to fit. After Start, each
 * rendering frame reads the Stopwatch and passes the elapsed seconds to Render. Render asks
 * SplashTimeline for the logo's opacity and scale and for each glyph's opacity and horizontal
 * offset. Depending on the constructor flags, the overlay then freezes at a fraction of Total,
 * holds its last frame, or fades out, removes itself from its parent and raises Finished.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using DralaDor.Core;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace DralaDor.App.Services;

/// <summary>
/// ホーム画面再生のスプラッシュ。メインUIの上に重ねる常駐Gridで、時刻は
/// Stopwatchが主役(CompositionTarget.Renderingでフレーム毎に進める)。
/// 幾何はSplashTimeline、字形はフォント焼き込みサイドカー(splash-glyphs.json)の
/// Pathデータで、フォントに依存せず全端末で同じ「う」になる(ブランドマーク。
/// Outline.md)。頭でだけ再生し、終わったら消してメインを見せる。終端割合を渡すと
/// 描き込んで止める(要約画像の書き出し用)。少し小さめで始まって理想サイズまで
/// 開く。尻の軽量容器がフォーカスを握らず、開いた操作も奪わない(ADR 0034)。
/// </summary>
public sealed class SplashOverlay : Grid
{
    // websiteのheros.tsと同じ間隔
    private static readonly double[] Onsets = { 0, 0.12, 0.24, 0.36 };
    public const double Total = SplashTimeline.Total;
    /// <summary>
    /// Measured in Stopwatch seconds, like Total. The default path keeps full opacity up to this
    /// point, then fades linearly to zero at Total.
    /// </summary>
    private const double FadeOutFrom = 0.98; // これを過ぎたら透明へフェード

    private readonly Image _logo;
    private readonly ScaleTransform _logoScale;
    // フォントに依存しない字形のPath(TSのWORD_PATHSと同じ幾何)
    private readonly List<(Path Path, TranslateTransform Offset)> _words = new();
    private readonly Stopwatch _clock = new();
    /// <summary>
    /// When set, OnFrame never fades or stops the overlay; it only draws up to freezeAt × Total and
    /// keeps redrawing that frame.
    /// </summary>
    private readonly double? _freezeAt;
    private readonly bool _hold;
    private readonly bool _reducedMotion;

    public event EventHandler? Finished;

    /// <param name="freezeAt">null=頭再生。値=終端割合(0–1)で停止(要約画像用)。</param>
    /// <param name="hold">頭で止める起動画面用。アニメの終わりで消さず、最後に書いた字で保持する(ADR 0043)。</param>
    public SplashOverlay(string logoPath, string glyphJsonPath, double? freezeAt = null, bool hold = false)
    {
        _freezeAt = freezeAt;
        _hold = hold;
        try
        {
            // If UISettings throws, the catch leaves _reducedMotion at false.
            _reducedMotion = !new Windows.UI.ViewManagement.UISettings().AnimationsEnabled;
        }
        catch { /* 推定不能なら通常アニメで進む */ }
        IsHitTestVisible = true; // 頭の上を塞ぎ、最前面ボタンで操作できるようにする(ADR 0034)
        // 130 is half the 260 px logo size, so scaling grows and shrinks the logo around its own
        // centre.
        _logoScale = new ScaleTransform { CenterX = 130, CenterY = 130 };

        // スプラッシュ専用グラスの面。メインUIは触らず、同じUIを重ねるだけの分離した見た目(ADR 0034)
        Background = new LinearGradientBrush
        {
            StartPoint = new Windows.Foundation.Point(0.07, 0.25),
            EndPoint = new Windows.Foundation.Point(0.93, 0.75),
            GradientStops =
            {
                Stop(0xFF_25B3EC, 0), Stop(0xFF_5571FC, 0.5), Stop(0xFF_96AFFA, 1),
            },
        };

        var canvas = new Canvas { Width = SplashTimeline.Width, Height = SplashTimeline.Height };
        // 細マーク。画面に対し大きく見せるため260pxで描く
        _logo = new Image
        {
            Width = 260, Height = 260,
            Source = new BitmapImage(new Uri(logoPath)),
            RenderTransform = _logoScale,
            Opacity = 1,
        };
        // Subtracting half the logo size puts the logo's centre at (194, 194) in canvas units.
        Canvas.SetLeft(_logo, 194 - 130); Canvas.SetTop(_logo, 194 - 130);
        canvas.Children.Add(_logo);

        // 「う」の文字を直接描くのではなく、焼き込んだPath幾何を短い間隔で
        // ずらして置く。Pathにした字形はフォントに依存しない
        // (全端末で同じ「う」・ブランドマーク。TSのWORD_PATHSと同じ幾何 ADR 0040/0042)
        try
        {
            // The sidecar holds two string arrays, words and d, matched by index. Any read, parse
            // or conversion failure is caught below; paths added before the failure stay on the
            // canvas.
            using var doc = JsonDocument.Parse(File.ReadAllText(glyphJsonPath));
            var words = doc.RootElement.GetProperty("words").EnumerateArray()
                .Select(w => w.GetString()!).ToList();
            var paths = doc.RootElement.GetProperty("d").EnumerateArray()
                .Select(d => d.GetString()!).ToList();
            for (int i = 0; i < paths.Count; i++)
            {
                // The F0 prefix selects the even-odd fill rule in path markup before the stored
                // data is converted to a Geometry.
                var geometry = (Geometry)XamlBindingHelper.ConvertValue(typeof(Geometry), "F0 " + paths[i]);
                var offset = new TranslateTransform();
                // "ai"だけ横グラデーション(アクセント)、他はホワイト(ADR 0040/0041。TS同等)
                Brush fill = words[i] == "ai"
                    ? new LinearGradientBrush
                    {
                        StartPoint = new Windows.Foundation.Point(0, 0.5), EndPoint = new Windows.Foundation.Point(1, 0.5),
                        GradientStops =
                        {
                            Stop(0xFF_FFCC90, 0),
                            Stop(0xFF_FFD7CE, 1),
                        },
                    }
                    : new SolidColorBrush(Colors.White);
                // Glyphs start invisible; the first Render call sets their opacity and offset.
                var path = new Path
                {
                    Data = geometry,
                    Fill = fill,
                    RenderTransform = offset, Opacity = 0,
                };
                canvas.Children.Add(path);
                _words.Add((path, offset));
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"SplashOverlay: failed to load splash glyph paths: {ex.Message}");
        }

        // Uniform stretch scales the fixed-size canvas to the overlay's size while keeping its
        // aspect ratio.
        Children.Add(new Viewbox { Stretch = Stretch.Uniform, Child = canvas });
    }

    /// <summary>
    /// Splits a 0xAARRGGBB value with shifts and truncating byte casts: the top byte is alpha,
    /// followed by red, green and blue.
    /// </summary>
    private static GradientStop Stop(uint argb, double offset) => new()
    {
        Color = Windows.UI.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb),
        Offset = offset,
    };

    /// <summary>
    /// Draws the t = 0 state, or the final state under reduced motion, right away instead of
    /// waiting for the first Rendering event.
    /// </summary>
    public void Start()
    {
        _clock.Start();
        // アニメ軽減設定ではアニメを待たず最終値で描く
        Render(_reducedMotion ? Total : 0);
        CompositionTarget.Rendering += OnFrame;
    }

    private void OnFrame(object? sender, object e)
    {
        double t = _clock.Elapsed.TotalSeconds;
        if (_freezeAt is { } frozenAt)
        {
            // For example, with freezeAt = 0.5 the drawing advances normally until half of Total
            // and then keeps showing that instant. Reduced motion is not applied on this branch.
            Render(Math.Min(t, frozenAt * Total));  // 描き込んで止める描画
            return;
        }
        // Under reduced motion the drawing stays at its final state, but the fade and the stop
        // below still follow real elapsed time.
        Render(_reducedMotion ? Total : Math.Min(t, Total)); // Totalで止まり残る(ADR 0043)
        if (_hold)
            return;        // 起動画面は消さず最後の字で保持
        // 既定はフェードアウトして消えを滑らかに(ADR 0039)
        Opacity = t <= FadeOutFrom ? 1 : Math.Max(0, 1 - (t - FadeOutFrom) / (Total - FadeOutFrom));
        // With the fade above, opacity is 0.5 halfway between FadeOutFrom and Total and reaches 0
        // at Total, the same moment Stop runs.
        if (t >= Total)
            Stop();
    }

    public void Stop()
    {
        // Unsubscribing first prevents further OnFrame calls. Finished is raised last, after the
        // overlay is hidden and detached from its Panel parent.
        CompositionTarget.Rendering -= OnFrame;
        Visibility = Visibility.Collapsed;
        // 消したら外しておく(開いたまま残さない)
        (Parent as Panel)?.Children.Remove(this);
        Finished?.Invoke(this, EventArgs.Empty);
    }

    public void Render(double t) // 描き込んで止める描画(要約画像)からも呼ぶ(ADR 0039)
    {
        var (logoOpacity, logoScale) = SplashTimeline.Logo(t);
        _logo.Opacity = logoOpacity;
        _logoScale.ScaleX = _logoScale.ScaleY = logoScale;
        for (int i = 0; i < _words.Count; i++)
        {
            // Glyphs after the fourth reuse the last onset; for example, index 5 maps to
            // Onsets[3], which is 0.36 s.
            var (cOp, cX) = SplashTimeline.Word(t, Onsets[Math.Min(i, Onsets.Length - 1)]);
            _words[i].Path.Opacity = cOp;
            _words[i].Offset.X = cX;
        }
    }
}

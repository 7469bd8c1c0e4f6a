namespace DralaDor.Core;

/// <summary>开机动画时间线（纯计算、可测）。图标固定不动；文字逐字按 cubic-bezier 滑入。</summary>
public static class SplashTimeline
{
    public const double Total = 1.1;   // 整体播放时长（秒）
    /// <summary>画布尺寸：Logo 在左，中心 (194,194)；字形在右，竖直居中。</summary>
    public const double Width = 960;
    public const double Height = 388;

    /// <summary>1D cubic-bezier(x1,y1,x2,y2) 在时间 p∈[0,1] 上的值（CSS 缓动同款，可越界出 1）。</summary>
    public static double Bezier(double x1, double y1, double x2, double y2, double p)
    {
        static double B(double k, double l, double s) => 3 * k * s * (1 - s) * (1 - s) + 3 * l * s * s * (1 - s) + s * s * s;
        if (p <= 0) return 0; if (p >= 1) return 1;
        double lo = 0, hi = 1, sp = p;
        // Bisection finds s where x(s) = p. Forty halvings shrink [0,1] to about 1e-12. This
        // relies on x(s) rising with s, which holds while x1 and x2 stay in [0,1].
        for (int i = 0; i < 40; i++) { sp = (lo + hi) / 2; if (B(x1, x2, sp) < p) lo = sp; else hi = sp; }
        return B(y1, y2, sp);
    }

    /// <summary>Logo 静态：返回值恒定，不随 t 变化。</summary>
    public static (double Opacity, double Scale) Logo(double t) => (1.0, 1.0);

    /// <summary>单词进度：t 过 onset 后 0.18 秒内由 cubic-bezier(.34,1.8,.64,1) 推进，进度裁剪到 [0,1]；OffsetY 从 -40 过冲后归 0（从上方滑入）。</summary>
    public static (double Progress, double OffsetY) Word(double t, double onset)
    {
        double p = Math.Clamp((t - onset) / 0.18, 0, 1);
        double b = Bezier(0.34, 1.8, 0.64, 1, p);
        // With y1 = 1.8, b passes 1 mid-way, so Progress is clamped while OffsetY turns briefly
        // positive. At p = 0 the offset is -40.
        return (Math.Clamp(b, 0, 1), -40.0 * (1 - b));
    }
}

/*
 * Puts the app in the Windows notification area with a context menu whose items call the actions
 * passed to the constructor, and shows the main window on a left click. SetState and SetTooltip
 * let the caller keep the two desktop-lyrics check marks and the hover text in sync. Dispose hides
 * and releases the icon. The image comes from the bundled brand icon when it loads, otherwise from
 * a small bitmap drawn in code.
 */
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using WinForms = System.Windows.Forms;

namespace DralaDor.App.Services;

/// <summary>
/// 通知領域アイコン(アプリ終了後も再生を続ける入り口 ADR 0012)。
/// アイコンは同梱ブランドアイコン、無ければコードで描いたグラデーションの丸。
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly WinForms.NotifyIcon _icon;
    private readonly WinForms.ToolStripMenuItem _lock;
    private readonly WinForms.ToolStripMenuItem _desk;

    public TrayIcon(string appName, Action playPause, Action prev, Action next,
        Action deskLyrics, Action toggleLock, Action mini, Action showMain, Action exit)
    {
        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add("播放 / 暂停", null, (_, _) => playPause());
        menu.Items.Add("上一首", null, (_, _) => prev());
        menu.Items.Add("下一首", null, (_, _) => next());
        menu.Items.Add(new WinForms.ToolStripSeparator());
        _desk = new WinForms.ToolStripMenuItem("桌面歌词", null, (_, _) => deskLyrics());
        _lock = new WinForms.ToolStripMenuItem("锁定桌面歌词", null, (_, _) => toggleLock());
        menu.Items.Add(_desk);
        menu.Items.Add(_lock);
        menu.Items.Add("迷你模式", null, (_, _) => mini());
        menu.Items.Add("显示主窗口", null, (_, _) => showMain());
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add("退出", null, (_, _) => exit());

        _icon = new WinForms.NotifyIcon
        {
            Text = appName,
            Icon = LoadIcon(),
            ContextMenuStrip = menu,
            Visible = true,
        };
        // Only the left button shows the main window; the right button is left to the
        // ContextMenuStrip.
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == WinForms.MouseButtons.Left)
                showMain();
        };
    }

    /// <summary>
    /// These menu items don't check themselves on click, so the caller must report the real state
    /// here after each toggle.
    /// </summary>
    public void SetState(bool deskOn, bool locked)
    {
        _desk.Checked = deskOn;
        _lock.Checked = locked;
    }

    /// <summary>
    /// Keeps only the first 60 characters so the text stays within NotifyIcon's tooltip length
    /// limit.
    /// </summary>
    public void SetTooltip(string text) =>
        _icon.Text = text.Length > 60 ? text[..60] : text;

    // ブランドマークを小さいトレイサイズで読む(ADR 0040)
    private static Icon LoadIcon()
    {
        try
        {
            if (File.Exists(Ui.BrandIcon))
                return new Icon(Ui.BrandIcon, WinForms.SystemInformation.SmallIconSize);
        }
        catch { /* 読めなければコードで描くアイコンにフォールバック */ }
        return MakeIcon();
    }

    /// <summary>同梱リソースを使わずコードで描くアイコン(グラデーションの丸に音符)。</summary>
    public static Icon MakeIcon()
    {
        using var bmp = new Bitmap(32, 32);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var brush = new LinearGradientBrush(
            new Rectangle(0, 0, 32, 32), Color.FromArgb(0x6c, 0x4b, 0xff), Color.FromArgb(0xff, 0x6f, 0xae), 45f);
        g.FillEllipse(brush, 1, 1, 30, 30);
        using var note = new Font("Segoe UI Symbol", 15, FontStyle.Bold, GraphicsUnit.Pixel);
        using var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString("♪", note, Brushes.White, new RectangleF(0, 0, 32, 32), center);
        // GetHicon creates a native icon handle that disposing the Bitmap does not free.
        var hIcon = bmp.GetHicon();
        var icon = (Icon)Icon.FromHandle(hIcon).Clone(); // Cloneは自前のハンドルを持つので元は破棄する
        DestroyIcon(hIcon);
        return icon;
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr hIcon);

    public void Dispose()
    {
        _icon.Visible = false;
        // Hiding first takes the icon out of the notification area before it is released.
        _icon.Dispose();
    }
}

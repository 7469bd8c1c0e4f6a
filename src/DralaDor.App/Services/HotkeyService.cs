using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DralaDor.App.Services;

/// <summary>
/// 全局热键：在主窗口上注册系统级热键（Ctrl+Alt+空格 / → / ← / L / M），
/// 子类化该窗口接收 WM_HOTKEY 并触发 <see cref="Pressed"/>。被别的程序占用的组合记在 <see cref="Failed"/>。
/// </summary>
public sealed class HotkeyService : IDisposable
{
    public enum Action { PlayPause, Next, Previous, DeskLyrics, Mini }

    private const uint WM_HOTKEY = 0x0312;
    private const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_NOREPEAT = 0x4000;
    private static readonly UIntPtr SubclassId = 0x484B;

    private static readonly (Action Action, uint Key, string Name)[] Keys =
    {
        (Action.PlayPause, 0x20, "Ctrl+Alt+空格"),
        (Action.Next, 0x27, "Ctrl+Alt+→"),
        (Action.Previous, 0x25, "Ctrl+Alt+←"),
        (Action.DeskLyrics, 0x4C, "Ctrl+Alt+L"),
        (Action.Mini, 0x4D, "Ctrl+Alt+M"),
    };

    private readonly IntPtr _hwnd;
    private readonly SubclassProc _proc;          // 委托须存活到解除子类化
    private readonly List<int> _registered = new();

    public event EventHandler<Action>? Pressed;

    /// <summary>注册失败（已被其他程序占用）的组合键名称。</summary>
    public IReadOnlyList<string> Failed { get; }

    public HotkeyService(IntPtr hwnd)
    {
        _hwnd = hwnd;
        _proc = WndProc;
        SetWindowSubclass(hwnd, _proc, SubclassId, IntPtr.Zero);
        var failed = new List<string>();
        foreach (var (action, key, name) in Keys)
        {
            var id = (int)action + 1;
            if (RegisterHotKey(hwnd, id, MOD_CONTROL | MOD_ALT | MOD_NOREPEAT, key)) _registered.Add(id);
            else failed.Add(name);
        }
        Failed = failed;
    }

    private IntPtr WndProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam, UIntPtr id, IntPtr data)
    {
        if (msg == WM_HOTKEY && _registered.Contains((int)wParam))
            Pressed?.Invoke(this, (Action)((int)wParam - 1));
        return DefSubclassProc(hwnd, msg, wParam, lParam);
    }

    public void Dispose()
    {
        foreach (var id in _registered) UnregisterHotKey(_hwnd, id);
        _registered.Clear();
        RemoveWindowSubclass(_hwnd, _proc, SubclassId);
    }

    private delegate IntPtr SubclassProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam, UIntPtr id, IntPtr data);

    [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr hwnd, int id);
    [DllImport("comctl32.dll")] private static extern bool SetWindowSubclass(IntPtr hwnd, SubclassProc proc, UIntPtr id, IntPtr data);
    [DllImport("comctl32.dll")] private static extern bool RemoveWindowSubclass(IntPtr hwnd, SubclassProc proc, UIntPtr id);
    [DllImport("comctl32.dll")] private static extern IntPtr DefSubclassProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);
}

using System.Runtime.InteropServices;
using System.Windows;

namespace ControlLibrary;

/// <summary>
/// Win32 の呼び出し
/// </summary>
public static class Win32API
{
    public static readonly IntPtr DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = new(-4);
    public const uint GA_ROOT = 2;
    public const int WM_CLOSE = 0x0010;
    public const int WM_SYSCOMMAND = 0x0112;
    public const int SC_SIZE = 0xF000;
    public const int SC_MAXIMIZE = 0xF030;

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
        public int Width() => Right - Left;
        public int Height() => Bottom - Top;
    }

    [DllImport("user32.dll")]
    public static extern IntPtr GetDesktopWindow();

    [DllImport("user32.dll")]
    public static extern bool SetProcessDpiAwarenessContext(IntPtr value);

    [DllImport("user32.dll")]
    public static extern bool IsWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    public static extern IntPtr GetAncestor(IntPtr hWnd, uint flags);

    [DllImport("user32.dll")]
    public static extern bool GetClientRect(IntPtr hWnd, ref RECT rect);

    [DllImport("user32.dll")]
    public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    internal static extern uint GetDpiForWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    internal static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    internal static extern bool ShowWindow(IntPtr hWnd, int cmd);

    [DllImport("user32.dll")]
    internal static extern bool IsWindowVisible(IntPtr hWnd);

    internal delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [DllImport("user32.dll")]
    internal static extern bool EnumWindows(EnumWindowsProc proc, IntPtr lParam);

    [DllImport("user32.dll")]
    internal static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);

    /// <summary>
    /// システムメニュー編集：ダイアログの最大化とサイズ変更を止める
    /// </summary>
    public static void SystemMenu(Window? window, int msg, IntPtr wParam, ref bool handled)
    {
        if (WM_SYSCOMMAND != msg) return;
        int cmd = (int)wParam & 0xFFF0;
        if (SC_MAXIMIZE == cmd || SC_SIZE == cmd) handled = true;
    }
}

[Flags]
public enum WindowStyles : uint
{
    WS_OVERLAPPED = 0,
    WS_CHILD = 0x40000000,
    WS_VISIBLE = 0x10000000,
    WS_CLIPCHILDREN = 0x02000000,
}

public static class DpiHelper
{
    /// <summary>
    /// ウィンドウの DPI / 96
    /// </summary>
    public static float GetDisplayScaleFactor(nint hwnd)
    {
        uint dpi = Win32API.GetDpiForWindow(hwnd);
        return 0 == dpi ? 1f : dpi / 96f;
    }
}

/*
 * Declares the user32 functions the installer calls and one helper, Text, that reads any window's
 * text. Text first asks for the text length, then passes a buffer one character larger so the
 * closing null fits. Every import uses Unicode marshalling, so string arguments cross as UTF-16
 * and functions with ANSI and wide variants bind to the wide ones.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// The user32 calls through which the installer window mirrors and drives the NSIS engine window.
/// </summary>
internal static class Native
{
    [DllImport("user32.dll", CharSet=CharSet.Unicode)]
    public static extern bool IsWindow(IntPtr window);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)]
    public static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)]
    public static extern IntPtr GetProp(IntPtr window, string name);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)]
    public static extern bool SetProp(IntPtr window, string name, IntPtr data);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)]
    public static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)]
    public static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, string lParam);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, StringBuilder lParam);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)]
    public static extern bool PostMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)]
    public static extern IntPtr GetDlgItem(IntPtr dialog, int id);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)]
    public static extern bool IsWindowEnabled(IntPtr window);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)]
    public static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)]
    public static extern int GetWindowLong(IntPtr window, int index);
    /// <summary>
    /// Returns the previous value at that index, so a caller can restore it later.
    /// </summary>
    [DllImport("user32.dll", CharSet=CharSet.Unicode)]
    public static extern int SetWindowLong(IntPtr window, int index, int value);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)]
    public static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
    /// <summary>
    /// This only takes effect on windows that carry the layered extended style.
    /// </summary>
    [DllImport("user32.dll", CharSet=CharSet.Unicode)]
    public static extern bool SetLayeredWindowAttributes(IntPtr window, uint key, byte alpha, uint flags);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)]
    public static extern bool ShowWindow(IntPtr window, int command);
    /// <summary>
    /// DPI awareness must be set before windows are created, or their sizes and positions are
    /// scaled by the system.
    /// </summary>
    [DllImport("user32.dll", CharSet=CharSet.Unicode)]
    public static extern bool SetProcessDPIAware();

    /// <summary>
    /// Reads a window's text with WM_GETTEXTLENGTH and WM_GETTEXT, which also reach controls of
    /// the engine's process. A zero handle or a window without text gives "".
    /// </summary>
    public static string Text(IntPtr window)
    {
        if (window == IntPtr.Zero) return "";
        // 0x000E is WM_GETTEXTLENGTH; the count excludes the terminating null.
        int length = SendMessage(window, 0x000E, IntPtr.Zero, IntPtr.Zero).ToInt32();
        // Both zero and negative counts end here with "", before any buffer is allocated.
        if (length <= 0) return "";
        // One extra slot for the null: a caption of 4 characters needs capacity 5.
        StringBuilder text = new StringBuilder(length + 1);
        // 0x000D is WM_GETTEXT; wParam is the buffer size including the null, so length + 1 lets
        // all length characters be copied, and the return value is not needed because the builder
        // holds the text.
        SendMessage(window, 0x000D, new IntPtr(length + 1), text);
        return text.ToString();
    }
}

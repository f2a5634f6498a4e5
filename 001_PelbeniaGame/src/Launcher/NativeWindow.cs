using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Godot;

namespace Pelbenia.Game.Launcher;

/// <summary>
/// The Windows side of the game's and the launcher's window: its icon and taskbar identity, the DWM
/// cloak and transitions, topmost, the foreground hand-over between the two programs and the Alt+F4
/// hook. Off Windows, and before the window exists, every call does nothing and the queries give
/// neutral answers.
/// </summary>
internal static class NativeWindow
{
    private const int SwHide = 0;
    private const int SwShowNoActivate = 4;
    private const int SwShow = 5;
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoMove = 0x0002;
    private const uint SwpNoActivate = 0x0010;
    private const int DwmwaTransitionsForceDisabled = 3;
    private const int DwmwaCloak = 13;
    private const int DwmwaCloaked = 14;
    private const uint WmSetIcon = 0x0080;
    private const int WhKeyboardLl = 13;
    private const int WmKeyDown = 0x0100;
    private const int WmKeyUp = 0x0101;
    private const int WmSysKeyDown = 0x0104;
    private const int WmSysKeyUp = 0x0105;
    private const int VkF4 = 0x73;

    private static string? _icon;
    private static nint _previous;
    private static int _allowedProcess;
    private static bool? _fullScreen;
    private static HookProc? _hookProc;
    private static nint _hook;
    private static Func<bool, bool>? _f4Down;
    private static Action? _f4Up;
    private static bool _f4Held;

    /// <summary>
    /// The window runs in the background: it takes no input and gives the foreground back to the
    /// program that had it.
    /// </summary>
    public static bool Background { get; set; }

    /// <summary>The main window's handle, or 0 off Windows.</summary>
    private static nint Handle => OperatingSystem.IsWindows()
        ? (nint)DisplayServer.WindowGetNativeHandle(DisplayServer.HandleType.WindowHandle)
        : 0;

    /// <summary>Sets the window's big and small icons from an .ico file of the project.</summary>
    public static void SetIcon(string path)
    {
        _icon = path;
        ReapplyIcon();
    }

    /// <summary>Sets the icon of <see cref="SetIcon"/> again, after Godot has drawn its own over it.</summary>
    public static void ReapplyIcon()
    {
        var window = Handle;
        if (_icon is null || window == 0)
            return;
        var bytes = Godot.FileAccess.GetFileAsBytes(_icon);
        SendMessage(window, WmSetIcon, 1, IconOf(bytes, GetSystemMetrics(11)));  // ICON_BIG, SM_CXICON
        SendMessage(window, WmSetIcon, 0, IconOf(bytes, GetSystemMetrics(49)));  // ICON_SMALL, SM_CXSMICON
    }

    /// <summary>
    /// The icon of the .ico file's image nearest in width to <paramref name="size"/> (the first one
    /// of the widest below it wins over a narrower one), or 0 when the file has none.
    /// </summary>
    private static nint IconOf(byte[] ico, int size)
    {
        // The header is 6 bytes; each directory entry 16: width (0 for 256), height, ..., the image's
        // length at 8 and its offset at 12.
        if (ico.Length < 6 || BitConverter.ToUInt16(ico, 2) != 1)
            return 0;
        int count = BitConverter.ToUInt16(ico, 4), best = -1, bestWidth = 0;
        for (var i = 0; i < count && 6 + 16 * (i + 1) <= ico.Length; i++)
        {
            var width = ico[6 + 16 * i] == 0 ? 256 : ico[6 + 16 * i];
            if (best < 0 || Math.Abs(width - size) < Math.Abs(bestWidth - size))
                (best, bestWidth) = (i, width);
        }
        if (best < 0)
            return 0;
        var length = BitConverter.ToInt32(ico, 6 + 16 * best + 8);
        var offset = BitConverter.ToInt32(ico, 6 + 16 * best + 12);
        if (offset < 0 || length <= 0 || offset + length > ico.Length)
            return 0;
        var image = new byte[length];
        Array.Copy(ico, offset, image, 0, length);
        return CreateIconFromResourceEx(image, (uint)length, true, 0x00030000, size, size, 0);
    }

    /// <summary>The taskbar identity of the process, so that two builds don't share one button.</summary>
    public static void SetAppId(string id)
    {
        if (OperatingSystem.IsWindows())
            SetCurrentProcessExplicitAppUserModelID(id);
    }

    /// <summary>Brings the window to the front.</summary>
    public static void Activate()
    {
        var window = Handle;
        if (window != 0)
            SetForegroundWindow(window);
    }

    /// <summary>Lets another process, the launcher or the game it starts, take the foreground.</summary>
    public static void AllowForeground(int processId)
    {
        _allowedProcess = processId;
        if (OperatingSystem.IsWindows())
            AllowSetForegroundWindow((uint)processId);
    }

    /// <summary>Whether the foreground window now belongs to the process last allowed to take it.</summary>
    public static bool LauncherBroughtToFront()
    {
        if (!OperatingSystem.IsWindows() || _allowedProcess == 0)
            return false;
        GetWindowThreadProcessId(GetForegroundWindow(), out var process);
        return process == (uint)_allowedProcess;
    }

    public static void Hide()
    {
        var window = Handle;
        if (window != 0)
            ShowWindow(window, SwHide);
    }

    public static void Show()
    {
        var window = Handle;
        if (window != 0)
            ShowWindow(window, SwShow);
    }

    /// <summary>Shows a window that is still hidden, without taking the foreground in the background.</summary>
    public static void EnsureShown()
    {
        var window = Handle;
        if (window != 0 && !IsWindowVisible(window))
            ShowWindow(window, Background ? SwShowNoActivate : SwShow);
    }

    public static void SetTopmost(bool topmost)
    {
        var window = Handle;
        if (window != 0)
            SetWindowPos(window, topmost ? -1 : -2, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate);
    }

    /// <summary>Cloaks or uncloaks the window; returns whether DWM took it.</summary>
    public static bool Cloak(bool cloak)
    {
        var window = Handle;
        if (window == 0)
            return false;
        var value = cloak ? 1 : 0;
        return DwmSetWindowAttribute(window, DwmwaCloak, ref value, sizeof(int)) == 0;
    }

    public static bool IsCloaked()
    {
        var window = Handle;
        if (window == 0)
            return false;
        return DwmGetWindowAttribute(window, DwmwaCloaked, out var value, sizeof(int)) == 0 && value != 0;
    }

    /// <summary>Turns the window's show, hide and minimise animations on or off.</summary>
    public static void SetTransitions(bool on)
    {
        var window = Handle;
        if (window == 0)
            return;
        var disabled = on ? 0 : 1;
        DwmSetWindowAttribute(window, DwmwaTransitionsForceDisabled, ref disabled, sizeof(int));
    }

    /// <summary>The foreground window's title and process, for the log.</summary>
    public static string ForegroundText()
    {
        if (!OperatingSystem.IsWindows())
            return "foreground unknown";
        var foreground = GetForegroundWindow();
        if (foreground == 0)
            return "no foreground window";
        var title = new StringBuilder(256);
        GetWindowText(foreground, title, title.Capacity);
        GetWindowThreadProcessId(foreground, out var process);
        var whose = foreground == Handle ? "ours" : process == (uint)System.Environment.ProcessId ? "this process" : $"process {process}";
        return $"foreground '{title}' ({whose})";
    }

    public static bool F4Down() => OperatingSystem.IsWindows() && (GetAsyncKeyState(VkF4) & 0x8000) != 0;

    /// <summary>Remembers the foreground window of another program, to give it back later.</summary>
    public static void RememberForeground()
    {
        if (!OperatingSystem.IsWindows())
            return;
        var foreground = GetForegroundWindow();
        if (foreground != Handle)
            _previous = foreground;
    }

    /// <summary>Gives the foreground back to the remembered window when this one has taken it.</summary>
    public static void GiveBackForeground()
    {
        var window = Handle;
        if (_previous == 0 || window == 0)
            return;
        if (GetForegroundWindow() == window && IsWindow(_previous))
            SetForegroundWindow(_previous);
    }

    /// <summary>Lets go of a mouse capture the window holds, so the pointer stays with the other program.</summary>
    public static void ReleasePointerGrab()
    {
        var window = Handle;
        if (window != 0 && GetCapture() == window)
            ReleaseCapture();
    }

    /// <summary>Turns the mouse and keyboard input to the window off.</summary>
    public static void IgnoreUserInput()
    {
        var window = Handle;
        if (window != 0)
            EnableWindow(window, false);
    }

    /// <summary>The rectangle the window takes when it is restored to windowed.</summary>
    public static void SetRestoredRect(Rect2I rect)
    {
        var window = Handle;
        if (window == 0)
            return;
        var placement = new WindowPlacement { Length = Marshal.SizeOf<WindowPlacement>() };
        if (!GetWindowPlacement(window, ref placement))
            return;
        placement.Normal = new Rect { Left = rect.Position.X, Top = rect.Position.Y, Right = rect.End.X, Bottom = rect.End.Y };
        SetWindowPlacement(window, ref placement);
    }

    /// <summary>The thread's DPI awareness, or null when Windows can't tell it.</summary>
    public static string? DpiAwareness()
    {
        if (!OperatingSystem.IsWindows())
            return null;
        try
        {
            return GetAwarenessFromDpiAwarenessContext(GetThreadDpiAwarenessContext()) switch
            {
                0 => "unaware",
                1 => "system",
                2 => "per monitor",
                _ => null,
            };
        }
        catch (EntryPointNotFoundException)
        {
            // Windows before 10 1607 has no per-thread awareness.
            return null;
        }
    }

    /// <summary>
    /// Tells the taskbar whether the window is full screen, so that it stays below it; unchanged
    /// marks are skipped unless <paramref name="force"/>.
    /// </summary>
    public static void MarkFullScreen(bool fullScreen, bool force)
    {
        var window = Handle;
        if (window == 0 || !force && _fullScreen == fullScreen)
            return;
        _fullScreen = fullScreen;
        try
        {
            var list = (ITaskbarList2)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("56FDF344-FD6D-11d0-958A-006097C9A090"))!)!;
            list.HrInit();
            list.MarkFullscreenWindow(window, fullScreen);
            Marshal.ReleaseComObject(list);
        }
        catch (COMException e)
        {
            ConsoleLog.Print("window: the taskbar couldn't be told of full screen: " + e.Message);
        }
    }

    /// <summary>
    /// Reports the F4 key's presses (with whether it was already held) and releases while the window
    /// is in front; a press that <paramref name="down"/> answers true to is kept from the window.
    /// </summary>
    public static void HookF4(Func<bool, bool> down, Action up)
    {
        _f4Down = down;
        _f4Up = up;
        if (!OperatingSystem.IsWindows() || _hook != 0)
            return;
        // The delegate is kept in a field so that it outlives the hook.
        _hookProc = KeyboardHook;
        _hook = SetWindowsHookEx(WhKeyboardLl, _hookProc, GetModuleHandle(null), 0);
    }

    private static nint KeyboardHook(int code, nint message, nint data)
    {
        if (code >= 0 && Marshal.ReadInt32(data) == VkF4 && GetForegroundWindow() == Handle)
        {
            if (message is WmKeyDown or WmSysKeyDown)
            {
                var repeat = _f4Held;
                _f4Held = true;
                if (_f4Down?.Invoke(repeat) == true)
                    return 1;
            }
            else if (message is WmKeyUp or WmSysKeyUp)
            {
                _f4Held = false;
                _f4Up?.Invoke();
            }
        }
        return CallNextHookEx(_hook, code, message, data);
    }

    private delegate nint HookProc(int code, nint message, nint data);

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WindowPlacement
    {
        public int Length, Flags, ShowCommand;
        public int MinX, MinY, MaxX, MaxY;
        public Rect Normal;
    }

    [ComImport, Guid("602D4995-B13A-429b-A66E-1935E44F4317"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList2
    {
        void HrInit();
        void AddTab(nint window);
        void DeleteTab(nint window);
        void ActivateTab(nint window);
        void SetActiveAlt(nint window);
        void MarkFullscreenWindow(nint window, [MarshalAs(UnmanagedType.Bool)] bool fullScreen);
    }

    [DllImport("user32.dll")] private static extern nint SendMessage(nint window, uint message, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] private static extern nint CreateIconFromResourceEx(byte[] bits, uint size, bool icon, uint version, int width, int height, uint flags);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern int SetCurrentProcessExplicitAppUserModelID(string id);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint window);
    [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(uint processId);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint window, int command);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")] private static extern bool IsWindow(nint window);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint window, int attribute, out int value, int size);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint window, StringBuilder text, int length);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] private static extern nint GetCapture();
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern bool EnableWindow(nint window, bool enable);
    [DllImport("user32.dll")] private static extern bool GetWindowPlacement(nint window, ref WindowPlacement placement);
    [DllImport("user32.dll")] private static extern bool SetWindowPlacement(nint window, ref WindowPlacement placement);
    [DllImport("user32.dll")] private static extern nint GetThreadDpiAwarenessContext();
    [DllImport("user32.dll")] private static extern int GetAwarenessFromDpiAwarenessContext(nint context);
    [DllImport("user32.dll")] private static extern nint SetWindowsHookEx(int hook, HookProc proc, nint module, uint threadId);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandle(string? name);
}

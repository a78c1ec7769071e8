using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace VmctlAgent;

/// <summary>P/Invoke bildirimleri, tek yerde.</summary>
internal static class Native
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint sa, uint creation, uint flags, nint template);
    [DllImport("kernel32.dll", SetLastError = true)]
    public static unsafe extern bool ReadFile(SafeFileHandle h, byte* buf, uint count, nint readOut, NativeOverlapped* ov);
    [DllImport("kernel32.dll", SetLastError = true)]
    public static unsafe extern bool WriteFile(SafeFileHandle h, byte* buf, uint count, nint writeOut, NativeOverlapped* ov);
    [DllImport("kernel32.dll", SetLastError = true)]
    public static unsafe extern bool GetOverlappedResult(SafeFileHandle h, NativeOverlapped* ov, out uint transferred, bool wait);
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CancelIoEx(SafeFileHandle h, nint ov);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern nint CreateEventW(nint sa, bool manualReset, bool initial, string? name);
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(nint h);
    [StructLayout(LayoutKind.Sequential)]
    public struct SYSTEMTIME { public ushort wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds; }
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SetSystemTime(ref SYSTEMTIME t);
    [DllImport("kernel32.dll")] private static extern nint GetCurrentProcess();
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint proc, uint access, out nint token);
    [StructLayout(LayoutKind.Sequential)] private struct LUID { public uint Low; public int High; }
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValueW(string? system, string name, out LUID luid);
    [StructLayout(LayoutKind.Sequential)] private struct TOKEN_PRIVILEGES1 { public uint Count; public LUID Luid; public uint Attributes; }
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(nint token, bool disableAll, ref TOKEN_PRIVILEGES1 np, uint len, nint prev, nint retLen);
    /// <summary>Ayrıcalığı etkinleştir; son Win32 hatasını döner (0 = tamam).</summary>
    public static int EnablePrivilege(string name)
    {
        // 0x0028 is TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, the least access needed to enable a
        // privilege.
        if (!OpenProcessToken(GetCurrentProcess(), 0x0028 /*ADJUST|QUERY*/, out nint tok)) return Marshal.GetLastWin32Error();
        try
        {
            if (!LookupPrivilegeValueW(null, name, out LUID luid)) return Marshal.GetLastWin32Error();
            var tp = new TOKEN_PRIVILEGES1 { Count = 1, Luid = luid, Attributes = 2 /*SE_PRIVILEGE_ENABLED*/ };
            // The BOOL result is not enough: the call can succeed without assigning the privilege,
            // so the last error is what counts.
            AdjustTokenPrivileges(tok, false, ref tp, 0, 0, 0);
            // A nonzero result such as 1300 means the token lacks the privilege and it was not
            // enabled.
            return Marshal.GetLastWin32Error();              // 1300 = ERROR_NOT_ALL_ASSIGNED, ERROR_SUCCESS = tamam
        }
        finally { CloseHandle(tok); }
    }

    // ---------------- Windows hedefi ----------------
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern unsafe bool StartServiceCtrlDispatcherW(SERVICE_TABLE_ENTRYW* table);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern nint RegisterServiceCtrlHandlerExW(string name, nint handler, nint ctx);
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool SetServiceStatus(nint statusHandle, ref SERVICE_STATUS status);
    [StructLayout(LayoutKind.Sequential)]
    public struct SERVICE_TABLE_ENTRYW { public nint name, proc; }
    [StructLayout(LayoutKind.Sequential)]
    public struct SERVICE_STATUS { public uint type, state, accepted, exitCode, specificExit, checkPoint, waitHint; }
    [DllImport("user32.dll", SetLastError = true)]
    public static extern ushort RegisterClassExW(ref WNDCLASSEXW wc);
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern nint CreateWindowExW(uint ex, string cls, string title, uint style, int x, int y, int w, int h, nint parent, nint menu, nint inst, nint param);
    [DllImport("user32.dll")] public static extern nint DefWindowProcW(nint hwnd, uint msg, nint wp, nint lp);
    [DllImport("user32.dll")] public static extern int GetMessageW(out MSG m, nint hwnd, uint min, uint max);
    [DllImport("user32.dll")] public static extern bool TranslateMessage(ref MSG m);
    [DllImport("user32.dll")] public static extern nint DispatchMessageW(ref MSG m);
    [DllImport("user32.dll", SetLastError = true)] public static extern bool PostMessageW(nint hwnd, uint msg, nint wp, nint lp);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern nint GetModuleHandleW(string? name);
    [StructLayout(LayoutKind.Sequential)]
    public struct WNDCLASSEXW
    {
        public uint cbSize, style;
        public nint lpfnWndProc;
        public int cbClsExtra, cbWndExtra;
        public nint hInstance, hIcon, hCursor, hbrBackground, lpszMenuName, lpszClassName, hIconSm;
    }
    [StructLayout(LayoutKind.Sequential)]
    public struct MSG { public nint hwnd; public uint message; public nint wParam, lParam; public uint time; public int x, y; }
    /// <summary>
    /// -3 is HWND_MESSAGE; used as a parent it creates a message-only window with no UI.
    /// </summary>
    public static readonly nint HWND_MESSAGE = new(-3);
    public const uint WM_CLIPBOARDUPDATE = 0x031D, WM_COPYDATA = 0x004A;
    public const uint GENERIC_READ = 0x80000000, OPEN_EXISTING = 3, FILE_FLAG_OVERLAPPED = 0x40000000;

    // ---------------- Pano ----------------
    [DllImport("user32.dll", SetLastError = true)] public static extern bool AddClipboardFormatListener(nint hwnd);
    [DllImport("user32.dll", SetLastError = true)] public static extern bool OpenClipboard(nint hwnd);
    [DllImport("user32.dll", SetLastError = true)] public static extern bool CloseClipboard();
    [DllImport("user32.dll", SetLastError = true)] public static extern bool EmptyClipboard();
    [DllImport("user32.dll", SetLastError = true)] public static extern nint GetClipboardData(uint fmt);
    [DllImport("user32.dll", SetLastError = true)] public static extern nint SetClipboardData(uint fmt, nint h);
    [DllImport("user32.dll")] public static extern bool IsClipboardFormatAvailable(uint fmt);
    [DllImport("kernel32.dll", SetLastError = true)] public static extern nint GlobalAlloc(uint flags, nuint bytes);
    [DllImport("kernel32.dll", SetLastError = true)] public static extern nint GlobalLock(nint h);
    [DllImport("kernel32.dll", SetLastError = true)] public static extern bool GlobalUnlock(nint h);
    [DllImport("kernel32.dll", SetLastError = true)] public static extern nint GlobalFree(nint h);
    [DllImport("kernel32.dll")] public static extern nuint GlobalSize(nint h);
    public const uint CF_UNICODETEXT = 13, CF_HDROP = 15, CF_DIB = 8, CF_DIBV5 = 17;
    public const uint GMemMoveable = 0x0002;

    // ---------------- Çözünürlük/renk ----------------
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool EnumDisplaySettingsW(string? device, int mode, ref DEVMODEW dm);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int ChangeDisplaySettingsExW(string? device, ref DEVMODEW dm, nint hwnd, uint flags, nint param);
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public unsafe struct DEVMODEW
    {
        /// <summary>
        /// The field order and fixed 32-character arrays must match the native DEVMODEW layout
        /// exactly; dmSize has to be set to its size before each call.
        /// </summary>
        public fixed char dmDeviceName[32];
        public ushort dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public uint dmFields;
        public int dmPositionX, dmPositionY;
        public uint dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        public fixed char dmFormName[32];
        public ushort dmLogPixels;
        public uint dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public uint dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }
    public const uint DM_BITSPERPEL = 0x00040000, DM_PELSWIDTH = 0x00080000, DM_PELSHEIGHT = 0x00100000;
    public const uint CDS_UPDATEREGISTRY = 0x00000001;
    public const int DISP_CHANGE_SUCCESSFUL = 0;
}

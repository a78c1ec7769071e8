/*
 * Mirrors the guest's mouse cursor to a client. RequestMode only records the wanted mode and posts
 * a message, so Enable and Disable run in OnModeMessage on the thread of the window that owns the
 * timer and hooks. Enable caches the shape of every system cursor, then replaces each one with a
 * blank cursor. After that, a WinEvent hook and a 250 ms timer both call Poll, which sends a
 * message only when the visible cursor changes. Frames for animated cursors are drawn on black and
 * on white and turned back into RGBA, with AniFile supplying the frame count when the system API
 * reports none.
 */
using System.Buffers.Binary;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace VmctlAgent;

/// <summary>Konuk imlecini istemciye esitleme: gorunen imlecin sekli PNG ve hotspot olarak,
/// animasyonlu imleclerde kareleri ve kare suresiyle birlikte gonderilir. Kareler
/// DrawIconEx ile siyah ve beyaz zemin uzerine cizilip alfa kurtarilarak elde edilir.</summary>
internal static partial class CursorSync
{
    /// <summary>
    /// Window that receives WM_CURSOR_MODE and owns the poll timer; while it is zero, RequestMode
    /// stores the mode but posts nothing.
    /// </summary>
    private static IntPtr hwnd;
    private static Action<byte[]>? send;
    /// <summary>
    /// Volatile because RequestMode writes it and OnModeMessage reads it after the posted message
    /// arrives.
    /// </summary>
    private static volatile bool wanted;
    /// <summary>
    /// True while blank cursors, hooks and timer are installed; Poll does nothing when it is false.
    /// </summary>
    private static bool active;
    private static IntPtr hookShow, hookName;
    /// <summary>
    /// Last state sent, as the shown flag plus the handle (zero when hidden); null makes the next
    /// Poll send regardless of what it finds.
    /// </summary>
    private static (bool Shown, IntPtr Handle)? last;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr LoadCursorW(IntPtr h, IntPtr name);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetSystemCursor(IntPtr hcur, uint id);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr CreateCursor(IntPtr inst, int hotX, int hotY, int w, int h, byte[] and, byte[] xor);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfoW(uint action, uint param, IntPtr p, uint win);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetCursorInfo(ref CURSORINFO ci);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetIconInfo(IntPtr icon, out ICONINFO info);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern nuint SetTimer(IntPtr h, nuint id, uint ms, IntPtr proc);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool KillTimer(IntPtr h, nuint id);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWinEventHook(uint min, uint max, IntPtr module, IntPtr proc, uint pid, uint tid, uint flags);
    [DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(IntPtr hook);
    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr h);
    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr h, IntPtr dc);
    [DllImport("gdi32.dll")]
    private static extern int GetObjectW(IntPtr h, int cb, out BITMAP bmp);
    [DllImport("gdi32.dll")]
    private static extern unsafe int GetDIBits(IntPtr dc, IntPtr bmp, uint start, uint lines, byte* bits, byte* info, uint usage);
    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr obj);
    [DllImport("user32.dll")]
    private static extern IntPtr GetCursorFrameInfo(IntPtr hCursor, uint istep, uint descr, out uint jiffiesRate, out uint stepCount);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DrawIconEx(IntPtr hdc, int x, int y, IntPtr hCursor, int cx, int cy, uint istepIfAniCur, IntPtr brush, uint flags);
    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr dc);
    [DllImport("gdi32.dll")]
    private static extern unsafe IntPtr CreateDIBSection(IntPtr dc, byte* bmi, uint usage, out IntPtr bits, IntPtr section, uint off);
    [DllImport("gdi32.dll")]
    private static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
    [DllImport("gdi32.dll")]
    private static extern bool GdiFlush();

    /// <summary>
    /// Restore runs before any syncing, so the guest starts with its configured scheme cursors
    /// whatever was set before.
    /// </summary>
    public static void Init(IntPtr hwnd, Action<byte[]> send)
    {
        CursorSync.hwnd = hwnd;
        CursorSync.send = send;
        Restore();
    }

    // Istenen mod kaydedilir, uygulama pencere is parcacigina mesajla birakilir
    public static void RequestMode(bool on)
    {
        wanted = on;
        if (hwnd != IntPtr.Zero)
            Native.PostMessageW(hwnd, WM_CURSOR_MODE, IntPtr.Zero, IntPtr.Zero);
    }

    public static void OnModeMessage()
    {
        // Enable writes its own log line, which is why this branch returns without logging.
        if (wanted && !active)
        {
            Enable();
            return;
        }
        if (!wanted && active)
        {
            Disable();
            Log.Write("[imlec] konuk imleci geri yuklendi");
        }
        else if (wanted && active)
        {
            // Son sekli unutup guncel imleci yeniden gonder
            last = null;
            // Poll sends right away because last was just cleared, even though the handle may not
            // have changed.
            Poll();
        }
    }

    public static void Restore()
    {
        // SPI_SETCURSORS reloads the system cursors from the user's scheme, which replaces the
        // blank cursors installed by Enable.
        SystemParametersInfoW(0x57u /*SPI_SETCURSORS*/, 0, IntPtr.Zero, 0);
    }

    /// <summary>Sistem imleclerinin sekilleri turleriyle onbellege alinir, sonra konuk imleci
    /// saydam imleclerle gizlenir; degisiklikler WinEvent kancasi ve zamanlayiciyla izlenir.</summary>
    private static unsafe void Enable()
    {
        active = true;
        // Gizlemeden once: SetSystemCursor tutamaci degistirmez, yalniz icerigini, bu yuzden
        // sonra ayni tutamactan saydam sekil okunurdu
        for (int i = 0; i < Ocr.Length; i++)
        {
            // The ID is passed as a resource identifier with no instance, so the shared system
            // cursor is loaded. Ocr, Kinds and SchemeNames are parallel arrays indexed by i.
            IntPtr h = LoadCursorW(IntPtr.Zero, (IntPtr)Ocr[i]);
            if (h == IntPtr.Zero) continue;
            var extracted = Extract(h);
            // A failed extraction still gets a cache entry with a null PNG, so the client receives
            // at least the kind name for that cursor.
            var shape = extracted is null ? new Shape(null, 0, 0) : Animate(h, extracted, SchemeNames[i]);
            cache[h] = shape with { Kind = Kinds[i] };
        }
        // Saydam imlec: AND maskesi tamamen 1, XOR 0; SetSystemCursor her birini yok eder
        int hidden = 0;
        IntPtr inst = Native.GetModuleHandleW(null);
        // Monochrome masks use one bit per pixel, so a 32x32 cursor needs 32*32/8 = 128 bytes per
        // mask.
        byte[] and = new byte[32 * 32 / 8], xor = new byte[32 * 32 / 8];
        Array.Fill(and, (byte)0xFF);
        foreach (int id in Ocr)
        {
            // A new blank cursor is created for each ID; hidden counts only the IDs whose
            // replacement succeeded.
            IntPtr blank = CreateCursor(inst, 0, 0, 32, 32, and, xor);
            if (blank != IntPtr.Zero && SetSystemCursor(blank, (uint)id)) hidden++;
        }
        // The callback is a static UnmanagedCallersOnly function pointer, so there is no delegate
        // that must be kept alive.
        var proc = (IntPtr)(delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr, int, int, uint, uint, void>)&OnWinEvent;
        // Zero process and thread IDs watch every process; out-of-context callbacks arrive through
        // this thread's message loop.
        hookShow = SetWinEventHook(EVENT_OBJECT_SHOW, EVENT_OBJECT_HIDE, IntPtr.Zero, proc, 0, 0, WINEVENT_OUTOFCONTEXT);
        // A change of cursor shape is reported as a name change of the cursor object, and
        // OnWinEvent filters for that object.
        hookName = SetWinEventHook(EVENT_OBJECT_NAMECHANGE, EVENT_OBJECT_NAMECHANGE, IntPtr.Zero, proc, 0, 0, WINEVENT_OUTOFCONTEXT);
        // Kancanin kacirdigi degisiklikler icin yoklama
        SetTimer(hwnd, TimerPoll, 250, (IntPtr)(delegate* unmanaged[Stdcall]<IntPtr, uint, nuint, uint, void>)&OnTimer);
        // Cleared so the Poll below sends the current cursor.
        last = null;
        Log.Write($"[imlec] istemci imleci etkin: {cache.Count} sistem imleci onbellekte, {hidden}/{Ocr.Length} gizlendi");
        Poll();
    }

    private static void Disable()
    {
        active = false;
        // The timer and hooks are removed before Restore, so no callback can poll while the scheme
        // cursors are being reloaded.
        KillTimer(hwnd, TimerPoll);
        if (hookShow != IntPtr.Zero)
        {
            UnhookWinEvent(hookShow);
            hookShow = IntPtr.Zero;
        }
        if (hookName != IntPtr.Zero)
        {
            UnhookWinEvent(hookName);
            hookName = IntPtr.Zero;
        }
        Restore();
        // Emptying the cache makes the next Enable read every shape again.
        cache.Clear();
        last = null;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static void OnWinEvent(IntPtr hook, uint ev, IntPtr h, int idObject, int idChild, uint thread, uint time)
    {
        // The hooks report events for all objects, but only events on the cursor object lead to a
        // poll.
        if (idObject != OBJID_CURSOR) return;
        // Exceptions are caught here because an exception escaping an UnmanagedCallersOnly method
        // terminates the process.
        try { Poll(); }
        catch (Exception e) { Log.Write($"[imlec] {e.Message}"); }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static void OnTimer(IntPtr h, uint msg, nuint id, uint time)
    {
        try { Poll(); }
        catch (Exception e) { Log.Write($"[imlec] {e.Message}"); }
    }

    private static unsafe void Poll()
    {
        // The active check drops any timer or hook callback that still arrives after Disable; send
        // is null before Init.
        if (!active || send is null) return;
        var ci = new CURSORINFO { cbSize = (uint)sizeof(CURSORINFO) };
        if (!GetCursorInfo(ref ci)) return;

        // The cursor counts as shown only when the showing flag is set and the handle is non-zero.
        bool shown = (ci.flags & CURSOR_SHOWING) != 0 && ci.hCursor != IntPtr.Zero;
        var cur = (shown, shown ? ci.hCursor : IntPtr.Zero);
        // The hook and the timer often see the same change; the second caller finds an equal tuple
        // here and sends nothing.
        if (cur == last) return;

        // A hidden cursor is sent without a shape.
        if (!shown) { last = cur; send(Proto.Cursor(false, null, 0, 0, null, null, 0)); return; }
        if (!cache.TryGetValue(ci.hCursor, out var shape))
        {
            var extracted = Extract(ci.hCursor);
            shape = extracted is null ? new Shape(null, 0, 0)
                : Animate(ci.hCursor, extracted, null);
            // The cache is capped at 128 entries; past that, new handles are extracted on every
            // change but not stored.
            if (cache.Count < 128) cache[ci.hCursor] = shape;
        }
        last = cur;
        // Kind is null unless the handle is one of the system cursors cached by Enable.
        send(Proto.Cursor(true, shape.Png, shape.HotX, shape.HotY, shape.Kind, shape.Frames, shape.FrameMs));
    }

    /// <summary>
    /// System cursor IDs used by both LoadCursorW and SetSystemCursor, in the same order as Kinds
    /// and SchemeNames.
    /// </summary>
    private static readonly int[] Ocr = [32512, 32513, 32514, 32515, 32516, 32642, 32643,
        32644, 32645, 32646, 32648, 32649, 32650, 32651, 32671, 32672];
    internal static readonly string[] Kinds = ["arrow", "ibeam", "wait", "cross", "uparrow", "sizenwse", "sizenesw",
        "sizewe", "sizens", "sizeall", "no", "hand", "appstarting", "help", "pin", "person"];
    /// <summary>
    /// Value names under the registry key read by SchemeFile.
    /// </summary>
    private static readonly string[] SchemeNames = ["Arrow", "IBeam", "Wait", "Crosshair", "UpArrow", "SizeNWSE", "SizeNESW",
        "SizeWE", "SizeNS", "SizeAll", "No", "Hand", "AppStarting", "Help", "Pin", "Person"];
    private static readonly Dictionary<IntPtr, Shape> cache = [];

    /// <summary>
    /// Returns null whenever extraction fails.
    /// </summary>
    internal static byte[]? IconPng(IntPtr icon) => Extract(icon)?.Png;

    /// <summary>hCursor → sekil: PNG, hotspot, boyut ve varsa animasyon kareleri.</summary>
    private sealed record Shape(byte[]? Png, int HotX, int HotY,
        string? Kind = null, int W = 0, int H = 0, byte[][]? Frames = null, int FrameMs = 0);

    private static unsafe Shape? Extract(IntPtr icon)
    {
        // GetIconInfo hands over bitmaps the caller must delete, so the finally block deletes them
        // on every path after this point.
        if (!GetIconInfo(icon, out var info)) return null;
        try
        {
            if (info.hbmMask == IntPtr.Zero) return null;  // maske bitmap'i yok → ayristirilamaz
            if (GetObjectW(info.hbmMask, sizeof(BITMAP), out var mask) == 0) return null;
            bool mono = info.hbmColor == IntPtr.Zero;
            // A monochrome mask stacks the AND mask over the XOR mask at double height; for
            // example, a 32x64 mask gives a 32x32 cursor.
            int w = mask.bmWidth, h = mono ? mask.bmHeight / 2 : mask.bmHeight;
            // Empty shapes and shapes larger than 256 pixels on either side are rejected.
            if (w <= 0 || h <= 0 || w > 256 || h > 256) return null;
            byte[]? maskBits = Bits(info.hbmMask, w, mono ? h * 2 : h);
            byte[]? colorBits = mono ? null : Bits(info.hbmColor, w, h);
            if (maskBits is null || (!mono && colorBits is null)) return null;
            byte[] rgba = CursorShape.ToRgba(colorBits, maskBits, w, h);
            // W and H are stored so that Animate can draw frames at the same size.
            return new Shape(Png.Encode(rgba, w, h), (int)info.xHotspot, (int)info.yHotspot, null, w, h);
        }
        finally
        {
            if (info.hbmMask != IntPtr.Zero) DeleteObject(info.hbmMask);
            if (info.hbmColor != IntPtr.Zero) DeleteObject(info.hbmColor);
        }
    }

    /// <summary>Bitmap → 32 bit BGRA satirlar, ust satir once (CursorShape.ToRgba'nin okudugu bicim)</summary>
    private static unsafe byte[]? Bits(IntPtr hbitmap, int w, int h)
    {
        byte[] bits = new byte[w * h * 4];
        IntPtr dc = GetDC(IntPtr.Zero);
        try
        {
            fixed (byte* bmi = new byte[sizeof(BITMAPINFOHEADER) + 16])
            fixed (byte* p = bits)
            {
                // Negatif yukseklik: yukaridan asagi DIB
                *(BITMAPINFOHEADER*)bmi = new BITMAPINFOHEADER { biSize = (uint)sizeof(BITMAPINFOHEADER), biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32 };
                // GetDIBits returns the number of scan lines copied, and anything short of h
                // counts as failure. Usage 0 asks for RGB colors, so even a 1-bit mask arrives as
                // 32-bit pixels, which ToRgba tests for non-zero.
                return GetDIBits(dc, hbitmap, 0, (uint)h, p, bmi, 0) == h ? bits : null;
            }
        }
        finally { ReleaseDC(IntPtr.Zero, dc); }
    }

    /// <summary>Animasyonlu imlec: kare sayisi GetCursorFrameInfo'dan, olmazsa duzenin ANI
    /// dosyasindan alinir; kareler DrawFrames ile cizilir. Cizim basarisizsa tek kare kalir.</summary>
    private static Shape Animate(IntPtr hCursor, Shape shape, string? scheme)
    {
        // Without a static image or a valid size there is nothing to animate.
        if (shape.Png == null || shape.W <= 0 || shape.H <= 0) return shape;
        var (frames, ms) = FrameInfo(hCursor);
        // The ANI file is consulted only for system cursors, and only when the API reported fewer
        // than two steps.
        if (frames < 2 && scheme != null && AniFile.Read(SchemeFile(scheme)) is { } ani)
            (frames, ms) = ani;
        if (frames < 2) return shape;  // durağan imlec
        byte[][]? drawn = DrawFrames(hCursor, shape.W, shape.H, Math.Min(frames, 64));
        // If drawing fails, the cursor falls back to the single static PNG.
        return drawn is not null ? shape with { Frames = drawn, FrameMs = ms } : shape;
    }

    private static (int Steps, int Ms) FrameInfo(IntPtr icon)
    {
        try
        {
            // Step 0 gives the default rate and the step count; a cursor with fewer than two steps
            // is treated as static.
            if (GetCursorFrameInfo(icon, 0, 0, out uint rate, out uint steps) == IntPtr.Zero || steps < 2)
                return (0, 0);
            int n = (int)Math.Min(steps, 64);
            double sum = rate;
            for (uint k = 1; k < n; k++)
                sum += GetCursorFrameInfo(icon, 0, k, out uint r, out _) != IntPtr.Zero ? r : rate;
            return (n, AniFile.JiffiesToMs(sum / n));
        }
        catch (EntryPointNotFoundException) { return (0, 0); }  // GetCursorFrameInfo bulunamadi
    }

    private static string? SchemeFile(string name)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Cursors");
            // Any registry failure, or a value that is not a string, leads to a null path.
            var path = key?.GetValue(name) as string;
            // Deger bossa bilinen varsayilan animasyonlu dosyalar kullanilir
            if (string.IsNullOrWhiteSpace(path))
                path = name switch
                {
                    "Wait" => @"%SystemRoot%\Cursors\aero_busy.ani",
                    "AppStarting" => @"%SystemRoot%\Cursors\aero_working.ani",
                    _ => null,
                };
            // Registry and default paths use environment variables such as %SystemRoot%, which are
            // expanded here.
            return path is null ? null : Environment.ExpandEnvironmentVariables(path);
        }
        catch { return null; }
    }

    private static unsafe byte[][]? DrawFrames(IntPtr icon, int w, int h, int n)
    {
        // The screen DC is needed only to create a compatible memory DC, so it is released right
        // away.
        IntPtr sdc = GetDC(IntPtr.Zero), dc = CreateCompatibleDC(sdc);
        ReleaseDC(IntPtr.Zero, sdc);
        if (dc == IntPtr.Zero) return null;
        IntPtr dib, pixels;
        fixed (byte* bmi = new byte[sizeof(BITMAPINFOHEADER) + 16])
        {
            *(BITMAPINFOHEADER*)bmi = new BITMAPINFOHEADER { biSize = (uint)sizeof(BITMAPINFOHEADER), biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32 };
            // A top-down 32-bit DIB section whose pixels can be read directly through the returned
            // pointer.
            dib = CreateDIBSection(dc, bmi, 0, out pixels, IntPtr.Zero, 0);
        }
        if (dib == IntPtr.Zero || pixels == IntPtr.Zero)
        {
            DeleteDC(dc);
            return null;
        }
        // The previous bitmap is kept so it can be selected back before the DIB is deleted.
        IntPtr old = SelectObject(dc, dib);
        try
        {
            var span = new Span<byte>((void*)pixels, w * h * 4);
            byte[] black = new byte[span.Length];
            byte[] white = new byte[span.Length];
            byte[][] frames = new byte[n][];
            int total = 0;
            for (int t = 0; t < n; t++)
            {
                // Clearing to zero gives the black background.
                span.Clear();
                // Step t selects the animation frame; any failed draw drops the whole animation.
                if (!DrawIconEx(dc, 0, 0, icon, w, h, (uint)t, IntPtr.Zero, DI_NORMAL)) return null;
                GdiFlush();  // DIB bolumu CPU tarafindan okunmadan once GDI'in yurumunu bitirmeli
                span.CopyTo(black);
                // Filling with 255 gives the white background for the second drawing of the same
                // frame.
                span.Fill(255);
                if (!DrawIconEx(dc, 0, 0, icon, w, h, (uint)t, IntPtr.Zero, DI_NORMAL)) return null;
                GdiFlush();
                span.CopyTo(white);
                // A pixel of colour c and alpha a shows as c*a/255 over black and as that plus
                // 255-a over white. So a difference of 255 in every channel means fully
                // transparent, and a difference of 0 means opaque.
                frames[t] = Png.Encode(CursorShape.FromBlackWhite(black, white, w, h), w, h);
                // The total PNG size is capped at 1 MiB; going past it drops all frames, and
                // Animate keeps the static shape.
                if ((total += frames[t].Length) > 1024 * 1024) return null;
            }
            return frames;
        }
        finally
        {
            // The old bitmap is selected back first so the DIB is no longer selected into the DC
            // when it is deleted.
            SelectObject(dc, old);
            DeleteObject(dib);
            DeleteDC(dc);
        }
    }

    private const int OBJID_CURSOR = -9;
    private const uint CURSOR_SHOWING = 0x00000001;
    private const uint TimerPoll = 0x7C01;
    private const uint DI_NORMAL = 0x3;
    /// <summary>
    /// The message number lies in the WM_APP range reserved for application messages.
    /// </summary>
    private const uint WM_CURSOR_MODE = 0x8020;
    private const uint EVENT_OBJECT_SHOW = 0x8002, EVENT_OBJECT_HIDE = 0x8003, EVENT_OBJECT_NAMECHANGE = 0x800C;
    private const uint WINEVENT_OUTOFCONTEXT = 0x0000;

    /// <summary>
    /// These field layouts must match the Win32 structures, since sizeof of them is passed as
    /// cbSize or as a buffer size.
    /// </summary>
    private struct CURSORINFO { public uint cbSize, flags; public IntPtr hCursor; public POINT pt; }
    private struct POINT { public int x, y; }
    private struct ICONINFO { public int fIcon; public uint xHotspot, yHotspot; public IntPtr hbmMask, hbmColor; }
    private struct BITMAP
    {
        public int bmType, bmWidth, bmHeight, bmWidthBytes;
        public ushort bmPlanes, bmBitsPixel;
        public IntPtr bmBits;
    }
    private struct BITMAPINFOHEADER
    {
        public uint biSize; public int biWidth, biHeight;
        public ushort biPlanes, biBitCount;
        public uint biCompression, biSizeImage;
        public int biXPelsPerMeter, biYPelsPerMeter;
        public uint biClrUsed, biClrImportant;
    }
}

/// <summary>ANI dosyasindan kare sayisi ve ortalama kare suresi; GetCursorFrameInfo kare
/// vermediginde yedek olarak kullanilir</summary>
internal static class AniFile
{
    /// <summary>jiffies → ms: 1 jiffy = 1/60 s; sonuc 16..2000 ms araligina sinirlanir,
    /// gecersiz degerde 100 ms</summary>
    public static int JiffiesToMs(double j) => j > 0 ? (int)Math.Clamp(Math.Round(j * 1000.0 / 60.0), 16, 2000) : 100;

    public static (int Steps, int Ms)? Parse(ReadOnlySpan<byte> bytes)
    {
        // Only a RIFF file of form ACON is accepted; chunks start after the 12-byte RIFF header.
        if (bytes.Length < 12 || !FourCc(bytes, 0, "RIFF") || !FourCc(bytes, 8, "ACON")) return null;
        int steps = 0;
        uint anihRate = 0;
        double? rateAvg = null;
        int pos = 12;
        while (pos + 8 <= bytes.Length)
        {
            // Each chunk has a 4-byte tag and a little-endian 4-byte size; LIST chunks and other
            // unknown chunks are skipped whole.
            uint size = U32(bytes, pos + 4);
            int body = pos + 8;
            // A chunk whose size runs past the end of the data stops parsing, and whatever was
            // read before it is kept.
            if (size > bytes.Length - body) break;
            if (FourCc(bytes, pos, "anih") && size >= 36)
            {
                // The step count is read at offset 8 of the anih body and the default rate at
                // offset 28, which is why the body must be at least 36 bytes.
                steps = (int)Math.Min(U32(bytes, body + 8), int.MaxValue);
                anihRate = U32(bytes, body + 28);
            }
            else if (FourCc(bytes, pos, "rate") && size >= 4)
            {
                double sum = 0;
                int n = (int)(size / 4);
                for (int k = 0; k < n; k++) sum += U32(bytes, body + k * 4);
                // A rate chunk gives one rate per step; their average takes precedence over the
                // anih rate, whichever chunk comes first.
                rateAvg = sum / n;
            }
            // RIFF chunk bodies are padded to an even length, so an odd size skips one extra byte.
            pos = body + (int)size + (int)(size & 1);
        }
        // Files with fewer than two steps count as static; the step count is capped at 64, as in
        // FrameInfo.
        return steps >= 2 ? (Math.Min(steps, 64), JiffiesToMs(rateAvg ?? anihRate)) : null;
    }

    public static (int Steps, int Ms)? Read(string? path)
    {
        try
        {
            if (path == null || !path.EndsWith(".ani", StringComparison.OrdinalIgnoreCase)) return null;
            var info = new FileInfo(path);
            // Files that are missing or larger than 4 MiB are not read; any I/O error also gives
            // null.
            if (!info.Exists || info.Length > 4 * 1024 * 1024) return null;
            return Parse(File.ReadAllBytes(path));
        }
        catch { return null; }
    }

    private static uint U32(ReadOnlySpan<byte> b, int p) => BinaryPrimitives.ReadUInt32LittleEndian(b.Slice(p, 4));

    /// <summary>
    /// Callers have already checked that four bytes are available at p.
    /// </summary>
    internal static bool FourCc(ReadOnlySpan<byte> b, int p, string s) =>
        b[p] == s[0] && b[p + 1] == s[1] && b[p + 2] == s[2] && b[p + 3] == s[3];
}

/*
 * Reads where the taskbars sit on screen, the work area of each monitor and the display DPI, and
 * returns each as flat arrays of longs or a percentage. Read first lists monitors through
 * Monitors, whose MonProc callback fills a thread-static buffer. It then collects the visible
 * Shell_TrayWnd and Shell_SecondaryTrayWnd rectangles and passes them to Build, which matches each
 * one to a monitor, clips, filters and deduplicates them. If any step throws, Read returns three
 * nulls instead of a partial result. SelfTest checks Build, Flat, DpiPercent and the Proto frame
 * fields against fixed expected strings.
 */
using System.Runtime.InteropServices;

namespace VmctlAgent;

// Görev çubuğunun ekran alanı: Shell_TrayWnd / Shell_SecondaryTrayWnd pencereleri,
// monitörlerin çalışma alanı (rcWork) ve DPI yüzdesi. Burası yalnızca OKUMA yapar.
internal static class CoherenceTaskbar
{
    /// <summary>
    /// Fields follow the Win32 RECT layout (left, top, right, bottom), so the struct can be passed
    /// directly to the user32 calls.
    /// </summary>
    private struct RECT { public int l, t, r, b; }
    /// <summary>
    /// cbSize must hold the struct's size before GetMonitorInfoW is called.
    /// </summary>
    private struct MONITORINFO { public uint cbSize; public RECT rcMonitor; public RECT rcWork; public uint dwFlags; }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindowExW(IntPtr p, IntPtr a, string c, string w);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(IntPtr dc, IntPtr cl, IntPtr cb, IntPtr d);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool GetMonitorInfoW(IntPtr m, ref MONITORINFO mi);
    [DllImport("user32.dll")] private static unsafe extern bool SystemParametersInfoW(uint a, uint i, RECT* p, uint w);
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr h);
    [DllImport("user32.dll")] private static extern uint GetDpiForSystem();

    /// <summary>
    /// Right and bottom are exclusive edges, so W = R - L. Clip returns the intersection; disjoint
    /// boxes give an Empty box whose Area is 0. For example, (0,2248,3600,2346) clipped to
    /// (0,0,3600,2250) gives (0,2248,3600,2250), which is 3600 wide and 2 high.
    /// </summary>
    public readonly record struct Box(int L, int T, int R, int B)
    {
        public int W => R - L;
        public int H => B - T;
        public bool Empty => R <= L || B <= T;
        public Box Clip(Box o) => new(Math.Max(L, o.L), Math.Max(T, o.T), Math.Min(R, o.R), Math.Min(B, o.B));
        /// <summary>
        /// The cast to long keeps W*H from overflowing int for large virtual desktops.
        /// </summary>
        public long Area => Empty ? 0 : (long)W * H;
    }

    // EnumDisplayMonitors geri çağrısının doldurduğu tampon (iş parçacığına özgü).
    [System.ThreadStatic]
    private static List<(Box mon, Box work, bool primary)>? monBuf;

    // Saf seçim (selftest’de de). Üretim: “trays” Shell_TrayWnd + Shell_SecondaryTrayWnd
    // pencereleri; “monitors” EnumDisplayMonitors ile monitörlerin rcMonitor’u.
    public static List<Box> Build(IReadOnlyList<Box> trays, IReadOnlyList<Box> monitors)
    {
        var output = new List<Box>();
        foreach (var tray in trays)
        {
            if (tray.Empty) continue;
            // Without monitor data, trays are added as they are, with no clipping and no duplicate
            // check.
            if (monitors.Count == 0) { output.Add(tray); continue; }
            // Monitörle en çok örtüşen; hiçbir monitörle kesişmeyen atılır.
            Box best = default; long bestArea = 0;
            // Keeps the monitor with the largest overlap. The comparison is strict, so on a tie
            // the earlier monitor in the list wins.
            foreach (var mon in monitors)
            {
                var part = tray.Clip(mon);
                if (part.Area > bestArea) { bestArea = part.Area; best = mon; }
            }
            // bestArea stays 0 when the tray misses every monitor, e.g. (0,2260,3600,2356) against
            // a monitor ending at 2250.
            if (bestArea == 0) continue;
            var clipped = tray.Clip(best);
            // Çok büyük “kesişim”: iki eksende de ekranın yarısından kalın çubuk atılır
            if (clipped.W * 2 > best.W && clipped.H * 2 > best.H) continue;
            // Record struct value equality makes identical clipped boxes count once.
            if (!output.Contains(clipped)) output.Add(clipped);
        }
        return output;
    }

    /// <summary>
    /// Emits four values per box: left, top, width and height, not right and bottom.
    /// </summary>
    public static long[] Flat(IEnumerable<Box> a)
    {
        var output = new List<long>();
        foreach (var x in a) { output.Add(x.L); output.Add(x.T); output.Add(x.W); output.Add(x.H); }
        return output.ToArray();
    }

    // DPI yüzdesi (96 dpi = %100); 0 ya da 2000 ve üstü → null.
    public static long? DpiPercent(uint d)
    {
        if (d == 0 || d >= 2000) return null;
        // Adding 48 rounds to the nearest percent; 144 gives (14400+48)/96 = 150.
        return (d * 100 + 48) / 96;
    }

    public static unsafe (long[]? tb, long[]? work, long? dpi) Read()
    {
        try
        {
            // Monitors come first so the work list can still be filled from the fallback below.
            var mons = Monitors(out var monworks);
            var trays = new List<Box>();
            IntPtr main = IntPtr.Zero;
            foreach (var cls in new[] { "Shell_TrayWnd", "Shell_SecondaryTrayWnd" })
            {
                IntPtr c = IntPtr.Zero;
                // Looks at no more than 16 windows per class. Passing the previous handle
                // continues the search after it.
                for (int g = 0; g < 16; g++)
                {
                    c = FindWindowExW(IntPtr.Zero, c, cls, null);
                    if (c == IntPtr.Zero) break;
                    // The first Shell_TrayWnd found, visible or not, is the window used for the
                    // DPI query.
                    if (main == IntPtr.Zero && cls == "Shell_TrayWnd") main = c;
                    if (IsWindowVisible(c) && GetWindowRect(c, out var r))
                        trays.Add(new Box(r.l, r.t, r.r, r.b));
                }
            }
            // Monitör listelenemezse birincil çalışma alanı (SPI_GETWORKAREA)
            if (monworks.Count == 0)
            {
                RECT rc;
                // This fallback yields only one box, the primary work area.
                if (SystemParametersInfoW(48, 0, &rc, 0))
                    monworks.Add(new Box(rc.l, rc.t, rc.r, rc.b));
            }
            // Falls back to the system DPI when there is no tray window or the per-window query
            // returns 0.
            uint dpi = main != IntPtr.Zero ? GetDpiForWindow(main) : 0;
            if (dpi == 0) dpi = GetDpiForSystem();
            // tb is an empty array rather than null when no tray survives; work is null only when
            // both monitor listing and the fallback gave nothing.
            return (Flat(Build(trays, mons)), monworks.Count > 0 ? Flat(monworks) : null, DpiPercent(dpi));
        }
        catch (Exception e)
        {
            // On any exception the error is logged and all three results become null.
            Log.Write("[coherence] gorev cubugu okunamadi: " + e.Message);
            return (null, null, null);
        }
    }

    // Monitör başına (rcMonitor, rcWork) ve birincil bayrağı (dwFlags).
    [UnmanagedCallersOnly]
    private static unsafe int MonProc(IntPtr hmon, IntPtr hdc, RECT* rc, IntPtr l)
    {
        var info = new MONITORINFO { cbSize = (uint)sizeof(MONITORINFO) };
        // A monitor whose info call fails is skipped. If no buffer is installed, the result is
        // silently dropped.
        if (GetMonitorInfoW(hmon, ref info))
            monBuf?.Add((new Box(info.rcMonitor.l, info.rcMonitor.t, info.rcMonitor.r, info.rcMonitor.b),
                         new Box(info.rcWork.l, info.rcWork.t, info.rcWork.r, info.rcWork.b),
                         (info.dwFlags & 1) != 0));
        // A nonzero return tells EnumDisplayMonitors to keep enumerating.
        return 1;
    }

    private static List<Box> Monitors(out List<Box> works)
    {
        works = new List<Box>();
        // The previous buffer is saved and restored in the finally block, even when the
        // enumeration throws.
        var prev = monBuf;
        var buf = new List<(Box mon, Box work, bool primary)>();
        monBuf = buf;
        try
        {
            // EnumDisplayMonitors invokes the callback on the calling thread before it returns,
            // which is why a thread-static buffer can collect the results.
            unsafe { EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr)(delegate* unmanaged<IntPtr, IntPtr, RECT*, IntPtr, int>)&MonProc, IntPtr.Zero); }
        }
        finally { monBuf = prev; }
        // Birincil monitör önce
        buf.Sort((x, y) => y.primary.CompareTo(x.primary));
        // The work and monitor lists are built from the same sorted buffer, so index i refers to
        // the same monitor in both.
        works = [.. buf.ConvertAll(x => x.work)];
        return [.. buf.ConvertAll(x => x.mon)];
    }

    /// <summary>
    /// Returns 0 when every check passes and 1 otherwise, printing one line per check plus a
    /// summary.
    /// </summary>
    public static int SelfTest()
    {
        int n = 0, fail = 0;
        void Check(string name, string? got, string want) { n++; if (got != want) { fail++; Console.WriteLine($"FAIL {name}: {got} != {want}"); } else Console.WriteLine("ok   " + name); }

        var mon = new Box(0, 0, 3600, 2250); // birincil monitör (3600x2250)
        var mon2 = new Box(3600, 0, 5520, 1200); // ikinci monitör (1920x1200)

        Check("tek ekran, %200 görev çubuğu 96 px", FlatText(Build([new Box(0, 2154, 3600, 2250)], [mon])),
          "0,2154,3600,96");
        Check("dokunmatik görev çubuğu 144 px (tahmin bandı 120'den kalın)", FlatText(Build([new Box(0, 2106, 3600, 2250)], [mon])),
          "0,2106,3600,144");
        Check("%300 normal görev çubuğu 48×3 = 144 px (1920x1200 sanal)", FlatText(Build([new Box(0, 1056, 1920, 1200)], [new Box(0, 0, 1920, 1200)])),
          "0,1056,1920,144");
        Check("otomatik gizli: ekranda kalan 2 px şerit", FlatText(Build([new Box(0, 2248, 3600, 2346)], [mon])),
          "0,2248,3600,2");
        Check("tümüyle ekran dışı atılır", FlatText(Build([new Box(0, 2260, 3600, 2356)], [mon])), "");
        // The second tray overlaps the primary monitor by only 10x48, so it goes to mon2 and is
        // clipped to (3600,1152,5520,1200), which is 1920 wide and 48 high.
        Check("ikincil monitör kendi ekranına kırpılır", FlatText(Build([new Box(0, 2154, 3600, 2250), new Box(3590, 1152, 5530, 1200)], [mon, mon2])),
          "0,2154,3600,96,3600,1152,1920,48");
        Check("sol kenar (dikey) görev çubuğu", FlatText(Build([new Box(0, 0, 96, 2250)], [mon])),
          "0,0,96,2250");
        Check("bozuk: ekranın yarısından kalın (iki eksen) atılır", FlatText(Build([new Box(0, 0, 3600, 2250)], [mon])), "");
        Check("boş dikdörtgen atılır, yinelenen bir kez",
          FlatText(Build([new Box(5, 5, 5, 50), new Box(0, 2154, 3600, 2250), new Box(0, 2154, 3600, 2250)], [mon])),
          "0,2154,3600,96");
        Check("görev çubuğu yok: boş dizi", FlatText(Build([], [mon])), "");
        Check("monitör bilinmiyor: olduğu gibi", FlatText(Build([new Box(0, 2154, 3600, 2250)], [])), "0,2154,3600,96");
        Check("dpi 96/144/192/240/288/0", string.Join(",", new uint[] { 96u, 144, 192, 240, 288, 0 }.Select(d => DpiPercent(d)?.ToString() ?? "null")),
          "100,150,200,250,300,null");
        WinInfo[] empty = [];
        // Checks that the tb, work and dpi values passed to Proto.Windows appear in the frame's
        // JSON text.
        var full = FrameJson(Proto.Windows(1, 3600, 2250, null, empty, new long[] { 0, 2106, 3600, 144 }, new long[] { 0, 74, 3600, 2032 }, 200));
        Check("tb/work/dpi yazılır", (full.Contains("\"tb\":[0,2106,3600,144]") && full.Contains("\"work\":[0,74,3600,2032]")
            && full.Contains("\"dpi\":200")).ToString(), "True");
        var nulled = FrameJson(Proto.Windows(1, 3600, 2250, null, empty, null, null, null));
        Check("eski biçim: alan yok", (nulled.Contains("\"tb\"") || nulled.Contains("\"work\"") || nulled.Contains("\"dpi\"")).ToString(), "False");
        var back = Proto.Decode(System.Text.Encoding.UTF8.GetBytes(full));
        Check("geri çözülür", back is not null ? $"{string.Join(",", back.Tb ?? [])}|{string.Join(",", back.Work ?? [])}|{back.Dpi}" : "null",
          "0,2106,3600,144|0,74,3600,2032|200");
        // Frames that differ only in taskbar height must produce different keys.
        Check("WindowsKey görev çubuğuna duyarlı", Proto.WindowsKey(3600, 2250, null, empty, new long[] { 0, 2154, 3600, 96 }, null, null)
            .SequenceEqual(Proto.WindowsKey(3600, 2250, null, empty, new long[] { 0, 2106, 3600, 144 }, null, null)).ToString(), "False");
        Console.WriteLine($"selftest-taskbar: {n - fail}/{n} ok");
        return fail == 0 ? 0 : 1;
    }

    internal static string FlatText(IEnumerable<Box> a) => string.Join(",", Flat(a));
    /// <summary>
    /// Skips the first four bytes of the frame before decoding the rest as UTF-8.
    /// </summary>
    internal static string FrameJson(byte[] a) => System.Text.Encoding.UTF8.GetString(a, 4, a.Length - 4);
}

/*
 * Keeps the guest's display layout down to one VDisplay output at the desktop origin (0,0), and
 * reports the resulting monitor geometry through a callback. Start stores the callback and runs
 * Loop on a background thread that owns a hidden window. Display-change messages and a 5-second
 * timer both lead to Check. Check first runs Enforce, which queries the active paths and may
 * reapply a single-path layout with SetDisplayConfig, and then runs Report, which summarizes the
 * active source modes and sends them. The loop thread's checks read and write the static state:
 * the callback, the report and failure throttles, and the adapter-path cache. SelfTest exercises
 * the pure helpers and the interop struct sizes without touching the display.
 */
using System.Runtime.InteropServices;

namespace VmctlAgent;

static partial class DisplayTopology
{
    /// <summary>
    /// Caches each adapter's device path, keyed by the two halves of its LUID. An empty result from
    /// a failed lookup is cached too, so that adapter is not queried again.
    /// </summary>
    static readonly Dictionary<(uint, int), string> adapterNames = new();

    [DllImport("user32.dll")]
    static extern int GetDisplayConfigBufferSizes(uint flags, out uint paths, out uint modes);

    [DllImport("user32.dll")]
    static extern unsafe int QueryDisplayConfig(uint flags, ref uint paths, PathInfo* pathArray, ref uint modes, ModeInfo* modeArray, nint topologyId);

    [DllImport("user32.dll")]
    static extern unsafe int SetDisplayConfig(uint paths, PathInfo* pathArray, uint modes, ModeInfo* modeArray, uint flags);

    [DllImport("user32.dll")]
    static extern unsafe int DisplayConfigGetDeviceInfo(AdapterName* info);

    /// <summary>
    /// No callback is passed, so both timers post WM_TIMER to the window. Timer 1 delays the check
    /// after a display change, and timer 2 drives the periodic check.
    /// </summary>
    [DllImport("user32.dll")]
    static extern nuint SetTimer(nint hwnd, nuint id, uint ms, nint fn);

    [DllImport("user32.dll")]
    static extern bool KillTimer(nint hwnd, nuint id);

    /// <summary>
    /// Receives each encoded monitor report. Report builds the report either way but skips sending
    /// while this is null.
    /// </summary>
    static Action<byte[]>? send;
    /// <summary>
    /// Key of the last reported layout and the tick when it was sent; together they hold back
    /// identical reports for 30 s.
    /// </summary>
    static string? lastReport;
    static long lastReportTick;
    /// <summary>
    /// Failure throttle for Apply: the reason text of the last failed SetDisplayConfig call and the
    /// tick when it failed.
    /// </summary>
    static long lastFailTick;
    static string? lastFailKey;

    /// <summary>
    /// The sink is stored before the thread starts, so the report from the startup check can reach
    /// it.
    /// </summary>
    public static void Start(Action<byte[]> a)
    {
        send = a;
        new Thread(Loop) { IsBackground = true, Name = "display-topology" }.Start();
    }

    /// <summary>
    /// Gizli üst düzey pencere: WM_DISPLAYCHANGE üst düzey pencerelere yayınlanır, ileti
    /// penceresine (HWND_MESSAGE) ulaşmaz. Zamanlayıcı 2 düzenli denetim içindir.
    /// </summary>
    static unsafe void Loop()
    {
        nint inst = Native.GetModuleHandleW(null);
        // The class name is pinned only while the class is registered; CreateWindowExW then finds
        // the class by the same literal.
        fixed (char* cls = "vmctl-display")
        {
            var wc = new Native.WNDCLASSEXW
            {
                cbSize = (uint)sizeof(Native.WNDCLASSEXW),
                lpfnWndProc = (nint)(delegate* unmanaged<nint, uint, nint, nint, nint>)&WndProc,
                hInstance = inst,
                lpszClassName = (nint)cls,
            };
            Native.RegisterClassExW(ref wc);
        }
        // A zero-size WS_POPUP without WS_VISIBLE stays hidden, and WS_EX_TOOLWINDOW keeps it off
        // the taskbar. It is still a top-level window, so it receives the display-change
        // broadcast.
        nint h = Native.CreateWindowExW(0x00000080 /*WS_EX_TOOLWINDOW*/, "vmctl-display", "vmctl-display",
            0x80000000 /*WS_POPUP*/, 0, 0, 0, 0, 0, 0, inst, 0);
        // Without a window there are no messages or timers, so the thread ends and no checks ever
        // run.
        if (h == 0)
        {
            Log.Write($"[ekran] pencere oluşturulamadı {Marshal.GetLastWin32Error()}");
            return;
        }
        // One check runs right away with a note, so startup logs the layout decision even when
        // nothing needs changing.
        Check("başlangıç");
        // The periodic check passes no note, so its no-op paths stay silent in the log.
        SetTimer(h, 2, 5000, 0);
        // GetMessageW returns 0 on WM_QUIT and -1 on error; either ends the loop and the thread.
        while (Native.GetMessageW(out var msg, 0, 0, 0) > 0)
        {
            Native.TranslateMessage(ref msg);
            Native.DispatchMessageW(ref msg);
        }
    }

    /// <summary>
    /// Düzeni uygular, sonucu günlüğe yazar. Aynı düzen başarısız olduysa (anahtar: why) bir
    /// dakika boyunca yeniden denenmez; aksi halde düzenli denetim her seferinde yeniden dener.
    /// </summary>
    static unsafe void Apply(PathInfo[] paths, ModeInfo[] modes, string why, string? initNote)
    {
        // A change that just failed is not retried for 60 s. The why text embeds the path count
        // and descriptions, so a different layout gives a different key and is tried at once.
        // Example: a failure at tick 10000 with key K makes a check at 15000 with K return here,
        // and one at 70000 tries again.
        if (why == lastFailKey && Environment.TickCount64 - lastFailTick < 60000) return;
        int r;
        // With SDC_USE_SUPPLIED_DISPLAY_CONFIG only the supplied paths stay active, so passing one
        // path turns every other display off. SDC_SAVE_TO_DATABASE persists the layout, and
        // SDC_ALLOW_CHANGES lets the system fill in modes the caller left unset.
        fixed (PathInfo* pp = paths) fixed (ModeInfo* pm = modes)
            r = SetDisplayConfig((uint)paths.Length, pp, (uint)modes.Length, pm,
                SDC_APPLY | SDC_USE_SUPPLIED_DISPLAY_CONFIG | SDC_SAVE_TO_DATABASE | SDC_ALLOW_CHANGES);
        string note = initNote != null ? initNote + ": " : "";
        if (r == 0)
        {
            // Success clears the key, so a later failure of the same change is not held back by an
            // older one.
            lastFailKey = null;
            Log.Write($"[ekran] {note}{why}: SetDisplayConfig tamam");
            return;
        }
        lastFailKey = why; lastFailTick = Environment.TickCount64;
        Log.Write($"[ekran] {note}{why}: SetDisplayConfig HATA {r}");
    }

    /// <summary>
    /// Native code calls this method directly, so no exception may escape it. The catch logs the
    /// exception, and the message then falls through to DefWindowProcW.
    /// </summary>
    [UnmanagedCallersOnly]
    static nint WndProc(nint h, uint m, nint w, nint l)
    {
        try
        {
            // Each display change calls SetTimer with the same id, which restarts the 700 ms
            // delay. A burst of changes therefore produces a single check once it settles.
            if (m == 0x007E)
            {
                // WM_DISPLAYCHANGE: değişiklikler yatışsın diye kısa bir gecikmeyle denetlenir
                SetTimer(h, 1, 700, 0);
                return 0;
            }
            // Timer 1 is made one-shot by killing it before the check, while timer 2 keeps
            // repeating.
            if (m == 0x0113)
            {
                // WM_TIMER
                if (w == 1) { KillTimer(h, 1); Check("WM_DISPLAYCHANGE"); }
                else if (w == 2) Check(null);
                return 0;
            }
        }
        catch (Exception e) { Log.Write("[ekran] " + e.Message); }
        return Native.DefWindowProcW(h, m, w, l);
    }

    /// <summary>Önce düzeni düzelt, sonra bildir (bkz. WndProc).</summary>
    static void Check(string? initNote)
    {
        // Separate try blocks let Report run even when Enforce throws, so the current layout is
        // still sent.
        try { Enforce(initNote); }
        catch (Exception e) { Log.Write("[ekran] topoloji: " + e.Message); }
        try { Report(); }
        catch (Exception e) { Log.Write("[ekran] bildirim: " + e.Message); }
    }

    static unsafe (PathInfo[], ModeInfo[]) Query(uint flags)
    {
        // The path and mode counts can change between the size query and the fetch.
        // ERROR_INSUFFICIENT_BUFFER then triggers a fresh size query, for up to four attempts
        // before an exception is thrown.
        for (int tries = 0; tries < 4; tries++)
        {
            int r = GetDisplayConfigBufferSizes(flags, out uint np, out uint nm);
            if (r != 0) throw new Exception($"GetDisplayConfigBufferSizes {r}");
            var p = new PathInfo[np]; var m = new ModeInfo[nm];
            fixed (PathInfo* pp = p) fixed (ModeInfo* pm = m)
                r = QueryDisplayConfig(flags, ref np, pp, ref nm, pm, 0);
            if (r == ERROR_INSUFFICIENT_BUFFER) continue; // araya düzen değişikliği girdi; yeniden dene
            if (r != 0) throw new Exception($"QueryDisplayConfig {r}");
            // QueryDisplayConfig writes back the counts it actually filled, which can be lower
            // than the allocated sizes, so the arrays are cut to those counts.
            return (p[..(int)np], m[..(int)nm]);
        }
        throw new Exception("QueryDisplayConfig: tampon yarışı");
    }

    static unsafe string AdapterPath(LUID id)
    {
        if (adapterNames.TryGetValue((id.Low, id.High), out var cached)) return cached;
        // Asks DisplayConfigGetDeviceInfo for the adapter's device path. Any nonzero result leaves
        // the path empty, and Kind classifies an empty path as basic.
        var data = new AdapterName { type = 4, size = (uint)sizeof(AdapterName), adapterId = id };
        string s = DisplayConfigGetDeviceInfo(&data) == 0 ? new string(data.path) : "";
        // Trailing NULs left in the 128-char buffer are trimmed before the path is cached.
        adapterNames[(id.Low, id.High)] = s = s.TrimEnd('\0');
        return s;
    }

    /// <summary>Bağdaştırıcı yolundan ekran türü.</summary>
    public static string Kind(string path) =>
        path.Contains("VEN_1AF4&DEV_10F7", StringComparison.OrdinalIgnoreCase) ? "vdisplay"
        : path.Contains("BasicDisplay", StringComparison.OrdinalIgnoreCase) || path.Length == 0 ? "basic"
        : "other";

    /// <summary>
    /// Classifies a path by its target adapter; paths on the same adapter share one cached lookup.
    /// </summary>
    static bool IsVd(in PathInfo p) => Kind(AdapterPath(p.target.adapterId)) == "vdisplay";

    /// <summary>Bağdaştırıcı yolundan günlük için okunabilir ad.</summary>
    public static string Label(string path) => Kind(path) switch
    {
        "vdisplay" => "VDisplay",
        "basic" => "Basic Display",
        _ => path.Contains("VEN_1AF4&DEV_1050", StringComparison.OrdinalIgnoreCase)
            ? path.Contains("SUBSYS_11001AF4", StringComparison.OrdinalIgnoreCase) ? "virtio-gpu (viogpublob)"
            : path.Contains("SUBSYS_11101AF4", StringComparison.OrdinalIgnoreCase) ? "virtio-gpu 3D (viogpu3d)"
            : "virtio-gpu"
            : "diger",
    };

    /// <summary>
    /// Builds the log text used when no usable VDisplay exists; named holds Describe strings. If
    /// every entry starts with Basic Display, the text calls the layout the basic fallback; any
    /// other entry gives the layout-unchanged wording, and an empty list gives the none wording.
    /// </summary>
    public static string NoVDisplayNote(IReadOnlyList<string> named)
    {
        if (named.Count == 0) return "VDisplay yok, etkin ekran yok";
        string list = string.Join(", ", named);
        return named.All(n => n.StartsWith("Basic Display", StringComparison.Ordinal))
            ? $"VDisplay yok, {named.Count} etkin ekran: {list} (Basic Display yedeği)"
            : $"VDisplay aygıtı yok, {named.Count} etkin ekran: {list} (düzen değiştirilmedi)";
    }

    // Düzen düzeltmesi %ProgramData%\vmctl\keep-topology dosyasıyla kapatılabilir.
    static bool KeepTopology() => File.Exists(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "vmctl", "keep-topology"));

    /// <summary>
    /// Düzeni düzelt: VDisplay etkinse yalnız o, birincil (0,0) olarak bırakılır; etkin değilse
    /// ve kullanılabiliyorsa yalnız VDisplay etkinleştirilir.
    /// </summary>
    static void Enforce(string? initNote)
    {
        // Works on active paths only; vdi is the first active path whose target adapter is a
        // VDisplay.
        var (paths, modes) = Query(QDC_ONLY_ACTIVE_PATHS);
        int vdi = Array.FindIndex(paths, p => IsVd(p));

        // Nothing is done when VDisplay is the only active path and its source sits at 0,0, or
        // when its source mode index is invalid or out of range. A lone VDisplay at, say, 1920,0
        // falls through and is rebuilt at the origin below.
        if (vdi >= 0 && paths.Length == 1)
        {
            uint f = paths[vdi].source.modeInfoIdx;
            if (f == DISPLAYCONFIG_PATH_MODE_IDX_INVALID || (long)f >= modes.Length || modes[(int)f] is { posX: 0, posY: 0 })
                return;
        }

        // VDisplay is not active, so all paths, inactive ones included, are searched for an
        // available VDisplay target whose source and target LUIDs match.
        if (vdi < 0)
        {
            var all = Query(QDC_ALL_PATHS).Item1;
            int k = Array.FindIndex(all, p => p.target.targetAvailable != 0 && IsVd(p)
                && p.source.adapterId.Low == p.target.adapterId.Low && p.source.adapterId.High == p.target.adapterId.High);
            if (k < 0)
            {
                // With no candidate the layout is left alone. Only checks with a note (startup and
                // display change) log the active displays, so the 5 s timer stays quiet.
                if (initNote != null) Log.Write($"[ekran] {initNote}: {NoVDisplayNote([..paths.Select(Describe(modes))])}");
                return;
            }

            // The keep-topology file is checked on every run, so creating or deleting it takes
            // effect at the next check without a restart.
            if (KeepTopology())
            {
                if (initNote != null) Log.Write("[ekran] keep-topology: VDisplay etkinleştirilmedi");
                return;
            }
            var vd = all[k];
            // Both mode indices are cleared and no modes are supplied, which leaves the choice of
            // modes to SetDisplayConfig under SDC_ALLOW_CHANGES.
            vd.flags = DISPLAYCONFIG_PATH_ACTIVE;
            vd.source.modeInfoIdx = DISPLAYCONFIG_PATH_MODE_IDX_INVALID;
            vd.target.modeInfoIdx = DISPLAYCONFIG_PATH_MODE_IDX_INVALID;
            Apply([vd], [], $"VDisplay etkin değildi ({paths.Length} etkin ekran); yalnız VDisplay etkinleştiriliyor", initNote);
            return;
        }

        // VDisplay is active but shares the desktop with other displays or sits off the origin;
        // the opt-out file applies here too.
        if (KeepTopology())
        {
            if (initNote != null) Log.Write($"[ekran] keep-topology: {paths.Length} etkin ekran olduğu gibi bırakıldı");
            return;
        }
        // Keeps the VDisplay path and copies only its own modes into a new compact array,
        // rewriting the indices to point into it. Example: a source mode at index 3 and a target
        // mode at 5 become kept[0] and kept[1], with indices 0 and 1. An invalid or out-of-range
        // index stays invalid.
        var keep = paths[vdi];
        var kept = new List<ModeInfo>();
        if (keep.source.modeInfoIdx != DISPLAYCONFIG_PATH_MODE_IDX_INVALID && (long)keep.source.modeInfoIdx < modes.Length)
        {
            var sourceMode = modes[(int)keep.source.modeInfoIdx];
            // Moving the source to 0,0 makes VDisplay the primary display.
            sourceMode.posX = 0;
            sourceMode.posY = 0;
            keep.source.modeInfoIdx = (uint)kept.Count;
            kept.Add(sourceMode);
        }
        else keep.source.modeInfoIdx = DISPLAYCONFIG_PATH_MODE_IDX_INVALID;
        if (keep.target.modeInfoIdx != DISPLAYCONFIG_PATH_MODE_IDX_INVALID && (long)keep.target.modeInfoIdx < modes.Length)
        {
            var targetMode = modes[(int)keep.target.modeInfoIdx];
            keep.target.modeInfoIdx = (uint)kept.Count;
            kept.Add(targetMode);
        }
        else keep.target.modeInfoIdx = DISPLAYCONFIG_PATH_MODE_IDX_INVALID;
        keep.flags |= DISPLAYCONFIG_PATH_ACTIVE;
        Apply([keep], kept.ToArray(),
            $"{paths.Length} etkin ekran ({string.Join(", ", paths.Select(Describe(modes)))}); yalnız VDisplay birincil (0,0) bırakılıyor", initNote);
    }

    /// <summary>
    /// Returns a formatter bound to one mode array, for use with Select. A path without a usable
    /// source mode shows its label alone; otherwise the text looks like Basic Display 0,0 1024x768.
    /// </summary>
    static Func<PathInfo, string> Describe(ModeInfo[] modes) => p =>
    {
        string name = Label(AdapterPath(p.target.adapterId));
        uint f = p.source.modeInfoIdx;
        return f == DISPLAYCONFIG_PATH_MODE_IDX_INVALID || (long)f >= modes.Length
            ? name
            : $"{name} {modes[(int)f].posX},{modes[(int)f].posY} {modes[(int)f].width}x{modes[(int)f].height}";
    };

    static void Report()
    {
        // The layout is queried afresh because Enforce may have just changed it.
        var (paths, modes) = Query(QDC_ONLY_ACTIVE_PATHS);
        var mons = new List<Mon>();
        foreach (var p in paths)
        {
            // ModeInfo maps only the source-mode layout, so other mode types are skipped, along
            // with missing or out-of-range indices.
            uint f = p.source.modeInfoIdx;
            if (f == DISPLAYCONFIG_PATH_MODE_IDX_INVALID || (long)f >= modes.Length ||
                modes[(int)f].infoType != DISPLAYCONFIG_MODE_INFO_TYPE_SOURCE)
                continue;
            var m = modes[(int)f];
            // A rectangle that is already listed is not added again, so duplicates count once.
            if (!mons.Any(o => o.X == m.posX && o.Y == m.posY && o.W == (int)m.width && o.H == (int)m.height))
                mons.Add(new Mon(m.posX, m.posY, (int)m.width, (int)m.height, Kind(AdapterPath(p.target.adapterId))));
        }
        var (desk, shown, n) = Summarize(mons);
        // With no active source modes nothing is sent, and the last report key stays as it was.
        if (n == 0) return;
        Mon primary = Primary(mons);
        // The key covers the desktop, the shown monitor, the count, the shown kind and the primary
        // size; the primary position is sent but not part of the key.
        string key = $"{desk.X},{desk.Y},{desk.W},{desk.H}|{shown.X},{shown.Y},{shown.W},{shown.H}|{n}|{shown.Kind}|{primary.W}x{primary.H}";
        // An unchanged layout is resent on the first timer check 30 s or more after the last send;
        // only a changed key is logged.
        if (key == lastReport && Environment.TickCount64 - lastReportTick < 30000) return;
        // A warning is added when the shown monitor is not the one at the origin, including when
        // no monitor sits at the origin.
        if (key != lastReport)
            Log.Write($"[ekran] duzen: {n} etkin ekran, masaustu {desk.X},{desk.Y} {desk.W}x{desk.H}, gosterilen {shown.Kind} {shown.X},{shown.Y} {shown.W}x{shown.H}, " +
                $"birincil {primary.Kind} {primary.W}x{primary.H}" + (primary == shown ? "" : " (UYARI: gosterilen birincil degil; mutlak isaretci ulasamaz)"));
        lastReport = key; lastReportTick = Environment.TickCount64;
        send?.Invoke(Proto.Monitors(desk.X, desk.Y, desk.W, desk.H, shown.X, shown.Y, shown.W, shown.H, n, shown.Kind,
            primary.X, primary.Y, primary.W, primary.H));
    }

    /// <summary>
    /// A monitor rectangle in desktop coordinates with its Kind. A default value, with W 0, means
    /// not found in Summarize and Primary.
    /// </summary>
    public readonly record struct Mon(int X, int Y, int W, int H, string Kind);

    /// <summary>
    /// Desk is the bounding box of all rectangles, with an empty Kind. Shown is the first VDisplay,
    /// else the monitor at the origin, else the first entry. Example: 0,0 1280x800 and -1920,0
    /// 1920x1200 give x -1920 and right edge 1280, so desk is -1920,0 3200x1200. An empty list
    /// returns default with N 0.
    /// </summary>
    public static (Mon Desk, Mon Shown, int N) Summarize(IReadOnlyList<Mon> mons)
    {
        if (mons.Count == 0) return default;
        int x = mons.Min(m => m.X), y = mons.Min(m => m.Y);
        int r = mons.Max(m => m.X + m.W), b = mons.Max(m => m.Y + m.H);
        Mon shown = mons.FirstOrDefault(m => m.Kind == "vdisplay");
        // W 0 is taken to mean FirstOrDefault found nothing.
        if (shown.W == 0) shown = mons.FirstOrDefault(m => m.X == 0 && m.Y == 0);
        if (shown.W == 0) shown = mons[0];
        return (new Mon(x, y, r - x, b - y, ""), shown, mons.Count);
    }

    /// <summary>
    /// The monitor at 0,0, or a default Mon with W 0 when no monitor sits at the origin.
    /// </summary>
    public static Mon Primary(IReadOnlyList<Mon> mons) => mons.FirstOrDefault(m => m.X == 0 && m.Y == 0);

    /// <summary>
    /// Compares with object.Equals, so boxed record structs compare by value; each failure prints
    /// its name and both values.
    /// </summary>
    static void Expect(string name, object? got, object? want, ref Tally b) { if (Equals(got, want)) b.ok++; else { b.fail++; Console.WriteLine($"FAIL {name}: {got} != {want}"); } }
    /// <summary>
    /// Passed by ref, so the counts build up in the caller's copy.
    /// </summary>
    struct Tally { public int ok, fail; }

    /// <summary>
    /// Checks the pure helpers against fixed layouts and device paths, and confirms the interop
    /// struct sizes. It prints a summary line and returns 0 when every check passes, else 1.
    /// </summary>
    public static unsafe int SelfTest()
    {
        var b = new Tally();

        var (d, s, n) = Summarize([new Mon(0, 0, 1920, 1080, "basic"), new Mon(1920, 0, 1920, 1200, "vdisplay")]);
        Expect("ext.primary", Primary([new Mon(0, 0, 1920, 1080, "basic"), new Mon(1920, 0, 1920, 1200, "vdisplay")]), new Mon(0, 0, 1920, 1080, "basic"), ref b);
        Expect("noprimary", Primary([new Mon(10, 0, 800, 600, "basic")]).W, 0, ref b);
        Expect("ext.desktop", d, new Mon(0, 0, 3840, 1200, ""), ref b);
        Expect("ext.shown", s, new Mon(1920, 0, 1920, 1200, "vdisplay"), ref b);
        Expect("ext.n", n, 2, ref b);

        (d, s, n) = Summarize([new Mon(0, 0, 1280, 800, "basic"), new Mon(-1920, 0, 1920, 1200, "vdisplay")]);
        Expect("left.desktop", d, new Mon(-1920, 0, 3200, 1200, ""), ref b);
        Expect("left.shown", s, new Mon(-1920, 0, 1920, 1200, "vdisplay"), ref b);

        (d, s, n) = Summarize([new Mon(0, 0, 1920, 1200, "vdisplay")]);
        Expect("single.desktop", d, new Mon(0, 0, 1920, 1200, ""), ref b);
        Expect("single.shown", s.Kind, "vdisplay", ref b);
        Expect("single.n", n, 1, ref b);

        (d, s, n) = Summarize([new Mon(1024, 0, 800, 600, "other"), new Mon(0, 0, 1024, 768, "basic")]);
        Expect("basic.shown", s, new Mon(0, 0, 1024, 768, "basic"), ref b);
        Expect("basic.desktop", d, new Mon(0, 0, 1824, 768, ""), ref b);
        Expect("empty", Summarize([]).N, 0, ref b);

        Expect("kind.vd", Kind(@"\\?\PCI#VEN_1AF4&DEV_10F7&SUBSYS_56441AF4&REV_01#3&11583659&0&60#{5b45201d-f2f2-4f3b-85bb-30ff1f953599}"), "vdisplay", ref b);
        Expect("kind.basic", Kind(@"\\?\ROOT#BasicDisplay#0000#{5b45201d-f2f2-4f3b-85bb-30ff1f953599}"), "basic", ref b);
        Expect("kind.other", Kind(@"\\?\PCI#VEN_1AF4&DEV_1050#x"), "other", ref b);
        Expect("label.blob", Label(@"\\?\PCI#VEN_1AF4&DEV_1050&SUBSYS_11001AF4&REV_01#3&1#{x}"), "virtio-gpu (viogpublob)", ref b);
        Expect("label.3d", Label(@"\\?\PCI#VEN_1AF4&DEV_1050&SUBSYS_11101AF4&REV_01#3&1#{x}"), "virtio-gpu 3D (viogpu3d)", ref b);
        Expect("label.vgpu", Label(@"\\?\PCI#VEN_1AF4&DEV_1050&SUBSYS_00011AF4&REV_01"), "virtio-gpu", ref b);
        Expect("label.basic", Label(@"\\?\ROOT#BasicDisplay#0000#{x}"), "Basic Display", ref b);
        Expect("label.vd", Label(@"\\?\PCI#VEN_1AF4&DEV_10F7&SUBSYS_56441AF4"), "VDisplay", ref b);
        Expect("label.other", Label(@"\\?\PCI#VEN_8086&DEV_1234"), "diger", ref b);
        Expect("note.blob", NoVDisplayNote(["virtio-gpu (viogpublob) 0,0 3840x2160"]), "VDisplay aygıtı yok, 1 etkin ekran: virtio-gpu (viogpublob) 0,0 3840x2160 (düzen değiştirilmedi)", ref b);
        Expect("note.basic", NoVDisplayNote(["Basic Display 0,0 1024x768"]), "VDisplay yok, 1 etkin ekran: Basic Display 0,0 1024x768 (Basic Display yedeği)", ref b);
        Expect("note.mixed", NoVDisplayNote(["Basic Display 0,0 1024x768", "virtio-gpu 3D (viogpu3d) 1024,0 1920x1200"]).Contains("yedeği"), false, ref b);
        Expect("note.none", NoVDisplayNote([]), "VDisplay yok, etkin ekran yok", ref b);

        // The sizes must match the native structures: 72 is a 20-byte source plus a 48-byte target
        // plus 4 bytes of flags, and 276 is a 20-byte header plus 128 UTF-16 chars.
        Expect("sizeof.path", sizeof(PathInfo), 72, ref b);
        Expect("sizeof.mode", sizeof(ModeInfo), 64, ref b);
        Expect("sizeof.adapter", sizeof(AdapterName), 276, ref b);
        Console.WriteLine(b.fail == 0 ? $"MONITORS OK ({b.ok})" : $"MONITORS FAIL ({b.fail}/{b.ok + b.fail})");
        return b.fail == 0 ? 0 : 1;
    }

    // --- Display Configuration API ---
    const uint DISPLAYCONFIG_MODE_INFO_TYPE_SOURCE = 1;

    /// <summary>
    /// The invalid index marks a path with no mode entry; every mode-index check here tests for it
    /// before indexing.
    /// </summary>
    const uint DISPLAYCONFIG_PATH_ACTIVE = 0x1, DISPLAYCONFIG_PATH_MODE_IDX_INVALID = 0xFFFFFFFF;

    const uint QDC_ALL_PATHS = 1, QDC_ONLY_ACTIVE_PATHS = 2;

    const int ERROR_INSUFFICIENT_BUFFER = 122;

    const uint SDC_USE_SUPPLIED_DISPLAY_CONFIG = 0x20, SDC_APPLY = 0x80, SDC_SAVE_TO_DATABASE = 0x200, SDC_ALLOW_CHANGES = 0x400;

    [StructLayout(LayoutKind.Sequential)]
    struct LUID { public uint Low; public int High; }

    [StructLayout(LayoutKind.Sequential)]
    struct PathSource { public LUID adapterId; public uint id, modeInfoIdx, statusFlags; }

    [StructLayout(LayoutKind.Sequential)]
    struct PathTarget
    {
        public LUID adapterId; public uint id, modeInfoIdx, outputTechnology, rotation, scaling,
            refreshNum, refreshDen, scanLineOrdering; public int targetAvailable; public uint statusFlags;
    }

    /// <summary>
    /// The explicit 64-byte size covers the whole native union while naming only the source-mode
    /// fields. For other mode types, the bytes from offset 16 onward hold different data.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 64)]
    struct ModeInfo
    {
        [FieldOffset(0)] public uint infoType;
        [FieldOffset(4)] public uint id;
        [FieldOffset(8)] public LUID adapterId;
        [FieldOffset(16)] public uint width;
        [FieldOffset(20)] public uint height;
        [FieldOffset(24)] public uint pixelFormat;
        [FieldOffset(28)] public int posX;
        [FieldOffset(32)] public int posY;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct PathInfo { public PathSource source; public PathTarget target; public uint flags; }

    /// <summary>
    /// Request and reply for DisplayConfigGetDeviceInfo: type and size form the header, and the
    /// reply fills path as a NUL-terminated UTF-16 string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    unsafe struct AdapterName
    {
        public uint type, size;
        public LUID adapterId;
        public uint id;
        public fixed char path[128];
    }
}

/*
 * Runs as a worker process: the main thread reads one command per line from standard input, and a
 * background poll thread writes JSON lines to standard output. The poll thread wakes every second,
 * or early when a command signals it. It reports toasts that arrived after a baseline, and while
 * tray is on it rebuilds the notification-area icon list by reading explorer's memory, sending
 * that list only when it changed or a send was forced. Click on the input thread uses the icon
 * dictionary from the last scan, and output writes share one lock so the two threads' lines never
 * interleave.
 */
using System.Buffers;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Windows.UI.Notifications;
using Windows.UI.Notifications.Management;

namespace VmctlAgent;

/// <summary>
/// Bildirim ve tepsi işçisi (bu exe'nin "worker" kipi). Integrations standart girdiden satır satır
/// komut yollar; işçi standart çıktıya satır başına bir JSON nesnesi yazar.
/// </summary>
static class NotifyWorker
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr FindWindowW(string cls, string? name);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr FindWindowExW(IntPtr parent, IntPtr after, string cls, string? name);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32.dll")] static extern IntPtr SendMessageW(IntPtr h, uint m, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] static extern bool PostMessageW(IntPtr h, uint m, IntPtr w, IntPtr l);
    [DllImport("kernel32.dll")] static extern IntPtr OpenProcess(uint acc, bool inh, uint pid);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll")] static extern IntPtr VirtualAllocEx(IntPtr p, IntPtr a, nint size, uint type, uint prot);
    [DllImport("kernel32.dll")] static extern bool VirtualFreeEx(IntPtr p, IntPtr a, nint size, uint type);
    [DllImport("kernel32.dll")] static extern unsafe bool ReadProcessMemory(IntPtr p, IntPtr a, void* buf, nint size, out nint read);

    const uint TB_GETBUTTON = 0x417, TB_BUTTONCOUNT = 0x418, TB_GETBUTTONTEXTW = 0x44B;

    [StructLayout(LayoutKind.Sequential)]
    struct TBBUTTON
    {
        /// <summary>
        /// Offsets are 4 + 4 + 2 + 6 reserved bytes = 16, so dwData sits at 16 and iString at 24,
        /// giving the 32 bytes copied out of explorer.
        /// </summary>
        public int iBitmap, idCommand;
        public byte fsState, fsStyle, r0, r1, r2, r3, r4, r5;   // bReserved[6] (64 bit)
        public IntPtr dwData, iString;
    }

    // Explorer'ın her tepsi düğmesinin dwData'sında tuttuğu kayıt.
    [StructLayout(LayoutKind.Sequential)]
    struct TRAYDATA
    {
        /// <summary>
        /// hIcon follows 8 + 4 × 4 = 24 bytes, so the struct is 32 bytes.
        /// </summary>
        public IntPtr hwnd;
        public uint uID, uCallbackMessage, r0, r1;
        public IntPtr hIcon;
    }

    /// <summary>Bir komut satırı: Verb notify|tray|dismiss (On ile), refresh, click (Id, Button) ya da quit.</summary>
    internal sealed record Cmd(string Verb, bool On = false, long Id = 0, string Button = "");

    static readonly object outGate = new();
    /// <summary>
    /// Auto-reset, so one Set cuts a single one-second wait short.
    /// </summary>
    static readonly AutoResetEvent wake = new(false);
    static Stream? output;
    /// <summary>
    /// Written by the input thread and read by the poll thread.
    /// </summary>
    static volatile bool notifyOn, trayOn, dismissOn;
    /// <summary>
    /// An int so Tray can read and clear it in one Interlocked.Exchange.
    /// </summary>
    static int trayForce;                                  // 1: tepsi listesi değişmese de yollanır
    /// <summary>
    /// Replaced as a whole by the poll thread and read by Click on the input thread; volatile so
    /// Click sees the newest dictionary.
    /// </summary>
    static volatile Dictionary<long, TRAYDATA> icons = new();   // son listedeki simgeler (click için)
    /// <summary>
    /// Used only by the poll thread, so it needs no lock.
    /// </summary>
    static byte[]? lastTray;
    static HashSet<uint>? seen;                            // null: bildirimler kapalı, taban alınmadı
    static bool allowed;

    public static int Run()
    {
        // Set before Poll starts, because Poll may write output at once.
        output = Console.OpenStandardOutput();
        new Thread(Poll) { IsBackground = true, Name = "worker-poll" }.Start();
        using var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        // Girdi sonu (ana süreç gitti) ya da quit: arka plan iş parçacığı beklenmeden çıkılır.
        string? line;
        while ((line = input.ReadLine()) != null)
        {
            var c = Parse(line);
            switch (c?.Verb)
            {
                case null: Emit("log", "bilinmeyen komut: " + line); break;
                // Returns without stopping Poll; as a background thread it does not keep the
                // process alive.
                case "quit": return 0;
                case "notify": notifyOn = c.On; wake.Set(); break;
                case "tray": trayOn = c.On; trayForce = 1; wake.Set(); break;
                case "refresh": trayForce = 1; wake.Set(); break;
                // No wake, because the flag only matters for the next toasts seen.
                case "dismiss": dismissOn = c.On; break;
                case "click": Click(c.Id, c.Button); break;
            }
        }
        return 0;
    }

    /// <summary>Tanınmayan satır null olur.</summary>
    internal static Cmd? Parse(string line)
    {
        // Repeated spaces are ignored and matching is case-sensitive. Example: "click 42 left"
        // gives Cmd("click", false, 42, "left"), "tray on" gives Cmd("tray", true), and "tray
        // refresh" is matched before the on/off check.
        var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (a.Length == 1 && a[0] == "quit") return new Cmd("quit");
        if (a.Length == 2 && a[0] == "tray" && a[1] == "refresh") return new Cmd("refresh");
        if (a.Length == 2 && a[0] is ("notify" or "tray" or "dismiss") && a[1] is ("on" or "off")) return new Cmd(a[0], a[1] == "on");
        if (a.Length == 3 && a[0] == "click" && long.TryParse(a[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long id)
            && a[2] is ("left" or "right" or "double")) return new Cmd("click", false, id, a[2]);
        return null;
    }

    static void Poll()
    {
        while (true)
        {
            wake.WaitOne(1000);
            // Each step has its own try, so a toast failure does not skip the tray scan.
            try { Toasts(); } catch (Exception e) { Emit("log", "bildirim: " + e.Message); }
            try { if (trayOn) Tray(); } catch (Exception e) { Emit("log", "tepsi: " + e.Message); }
        }
    }

    // ---------------- Bildirimler ----------------
    static void Toasts()
    {
        // Turning notifications off drops the baseline, so the next on asks for access again and
        // takes a new baseline.
        if (!notifyOn) { seen = null; return; }
        var l = UserNotificationListener.Current;
        if (seen == null)
        {
            // Açılışta erişim bir kez istenir; o an var olan bildirimler taban olur, yalnız
            // sonra gelenler yollanır. Erişim yoksa bildirimler kapatılıp açılana dek denenmez.
            seen = new HashSet<uint>();
            allowed = false;
            // Waits synchronously for the async call on the poll thread.
            var st = l.RequestAccessAsync().AsTask().GetAwaiter().GetResult();
            Emit("state", "bildirim erisimi: " + st);
            if (st != UserNotificationListenerAccessStatus.Allowed) return;
            allowed = true;
            foreach (var n in l.GetNotificationsAsync(NotificationKinds.Toast).AsTask().GetAwaiter().GetResult()) seen.Add(n.Id);
            return;
        }
        if (!allowed) return;
        // Rebuilt on each pass so that seen holds only toasts that are still present.
        var now = new HashSet<uint>();
        foreach (var n in l.GetNotificationsAsync(NotificationKinds.Toast).AsTask().GetAwaiter().GetResult())
        {
            now.Add(n.Id);
            if (seen.Contains(n.Id)) continue;
            string app = "", aumid = "";
            try { app = n.AppInfo.DisplayInfo.DisplayName; aumid = n.AppInfo.AppUserModelId; }
            catch { /* uygulama bilgisi yok */ }
            // ToastGeneric metinleri: ilki başlık, kalanı gövde.
            var texts = n.Notification.Visual?.GetBinding(KnownNotificationBindings.ToastGeneric)?.GetTextElements().Select(t => t.Text).ToList() ?? new List<string>();
            Write(Line(w =>
            {
                w.WriteString("k", "toast");
                w.WriteNumber("id", n.Id);
                w.WriteString("app", app ?? "");
                w.WriteString("aumid", aumid ?? "");
                w.WriteString("title", texts.FirstOrDefault() ?? "");
                w.WriteString("body", string.Join("\n", texts.Skip(1)));
            }));
            // The toast is removed only after its line has been written.
            if (dismissOn) l.RemoveNotification(n.Id);
        }
        seen = now;
    }

    // ---------------- Tepsi ----------------
    static IntPtr Child(IntPtr parent, string cls) => parent == IntPtr.Zero ? IntPtr.Zero : FindWindowExW(parent, IntPtr.Zero, cls, null);

    static void Tray()
    {
        var found = new Dictionary<long, TRAYDATA>();
        var line = Line(w =>
        {
            w.WriteString("k", "tray");
            w.WriteStartArray("items");
            // Child returns zero once any window in the chain is missing, and Toolbar then returns
            // at once.
            Toolbar(w, Child(Child(Child(FindWindowW("Shell_TrayWnd", null), "TrayNotifyWnd"), "SysPager"), "ToolbarWindow32"), false, found);
            // Both toolbars fill the same dictionary, so an id found in both keeps the first
            // entry.
            Toolbar(w, Child(FindWindowW("NotifyIconOverflowWindow", null), "ToolbarWindow32"), true, found);
            w.WriteEndArray();
        });
        // Updated even when no line is sent, so Click always uses the latest scan.
        icons = found;
        // Liste değişmediyse yollanmaz; tray on ve tray refresh bir kez zorlar.
        if (Interlocked.Exchange(ref trayForce, 0) == 0 && lastTray != null && line.AsSpan().SequenceEqual(lastTray)) return;
        lastTray = line;
        Write(line);
    }

    /// <summary>
    /// Explorer'daki bildirim alanı araç çubuğunun düğmeleri; TBBUTTON ve TRAYDATA explorer'ın
    /// belleğinden okunur. Gizli düğmeler (öteki alanda gösterilenler) atlanır.
    /// </summary>
    static unsafe void Toolbar(Utf8JsonWriter w, IntPtr tb, bool ovf, Dictionary<long, TRAYDATA> found)
    {
        if (tb == IntPtr.Zero) return;
        GetWindowThreadProcessId(tb, out uint pid);
        // PROCESS_VM_OPERATION | PROCESS_VM_READ | PROCESS_VM_WRITE | PROCESS_QUERY_INFORMATION
        IntPtr proc = OpenProcess(0x0438, false, pid);
        if (proc == IntPtr.Zero) return;
        // One remote page holds what explorer writes: TBBUTTON at offset 0 and the tip text from
        // offset 64.
        IntPtr mem = VirtualAllocEx(proc, IntPtr.Zero, 4096, 0x3000 /*MEM_COMMIT|MEM_RESERVE*/, 4 /*PAGE_READWRITE*/);
        try
        {
            // Inside the try, so the process handle is still closed when allocation fails.
            if (mem == IntPtr.Zero) return;
            char* text = stackalloc char[1024];
            int n = (int)SendMessageW(tb, TB_BUTTONCOUNT, IntPtr.Zero, IntPtr.Zero);
            for (int i = 0; i < n; i++)
            {
                TBBUTTON b; TRAYDATA d;
                // TB_GETBUTTON returns zero when it fails, and that button is skipped.
                if (SendMessageW(tb, TB_GETBUTTON, i, mem) == IntPtr.Zero || !ReadProcessMemory(proc, mem, &b, sizeof(TBBUTTON), out _)) continue;
                if ((b.fsState & 0x08 /*TBSTATE_HIDDEN*/) != 0 || !ReadProcessMemory(proc, b.dwData, &d, sizeof(TRAYDATA), out _)) continue;
                // Kimlik sahip pencere ve uID'den: simge kaldıkça değişmez, click onu yeniden bulur.
                long id = (d.hwnd.ToInt64() & 0x7FFFFFFF) << 32 | d.uID;
                if (!found.TryAdd(id, d)) continue;
                // İpucu: önce uzunluk sorulur, sığarsa ayrılan belleğin 64. baytından okunur.
                string tip = "";
                // The length is in characters: it must fit the 1024-char stack buffer and is read
                // as len × 2 bytes.
                int len = (int)SendMessageW(tb, TB_GETBUTTONTEXTW, b.idCommand, IntPtr.Zero);
                if (len > 0 && len < 1024 && (int)SendMessageW(tb, TB_GETBUTTONTEXTW, b.idCommand, mem + 64) > 0
                    && ReadProcessMemory(proc, mem + 64, text, len * 2, out _)) tip = new string(text, 0, len);
                // A null image leaves out the "png" field.
                var png = CursorSync.IconPng(d.hIcon);
                w.WriteStartObject();
                w.WriteNumber("id", id);
                w.WriteString("tip", tip);
                if (png != null) w.WriteString("png", Convert.ToBase64String(png));
                w.WriteBoolean("ovf", ovf);
                w.WriteEndObject();
            }
        }
        finally
        {
            // MEM_RELEASE needs size 0 to free the whole allocation.
            if (mem != IntPtr.Zero) VirtualFreeEx(proc, mem, 0, 0x8000 /*MEM_RELEASE*/);
            CloseHandle(proc);
        }
    }

    /// <summary>
    /// Simgenin sahibine, o düğmeyle tıklanmış gibi geri çağrı iletisi yollanır (wParam uID,
    /// lParam fare iletisi).
    /// </summary>
    static void Click(long id, string button)
    {
        // Ids come from the last scan, so an icon that has since gone is logged and skipped.
        if (!icons.TryGetValue(id, out var d)) { Emit("log", $"tiklama: simge yok #{id}"); return; }
        uint[] msgs = button switch
        {
            "right" => [0x204, 0x205],                 // WM_RBUTTONDOWN, WM_RBUTTONUP
            "double" => [0x201, 0x202, 0x203, 0x202],  // DOWN, UP, WM_LBUTTONDBLCLK, UP
            _ => [0x201, 0x202],                       // WM_LBUTTONDOWN, WM_LBUTTONUP
        };
        // Posting does not wait on the icon owner. A double click sends down, up, double-click,
        // up.
        foreach (var m in msgs) PostMessageW(d.hwnd, d.uCallbackMessage, (IntPtr)d.uID, (IntPtr)m);
    }

    // ---------------- Çıktı ----------------
    static byte[] Line(Action<Utf8JsonWriter> body)
    {
        var buf = new ArrayBufferWriter<byte>();
        // The writer is disposed first, which flushes it, so the newline lands after the closing
        // brace.
        using (var w = new Utf8JsonWriter(buf)) { w.WriteStartObject(); body(w); w.WriteEndObject(); }
        buf.Write("\n"u8);
        return buf.WrittenSpan.ToArray();
    }

    // Satırlar kilitle bütün yazılır ve her satırda boşaltılır; kapanmış boru sessizce geçilir.
    static void Write(byte[] line)
    {
        lock (outGate)
        {
            // The line is written and flushed under the lock, so each line goes out whole.
            try { output!.Write(line); output.Flush(); }
            catch { }
        }
    }

    /// <summary>
    /// Writes a line such as {"k":"log","m":"..."}.
    /// </summary>
    static void Emit(string k, string m) => Write(Line(w => { w.WriteString("k", k); w.WriteString("m", m); }));
}

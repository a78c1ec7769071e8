/*
 * Decides which shell popup windows are mirrored and works out the notification card rectangles to
 * show, using pure functions over window attributes and integer rectangles. ShowBandWindow,
 * OwnedByShell, Topmost and IsNotification classify a window. For a notification, ToastCard trims
 * the window's margins, PickCards turns candidate rectangles into a flat x,y,w,h array, InsetCards
 * shrinks each card and CardBounds gives the box around them. CoherenceRateGate limits continuous
 * events to one send per interval and returns the millisecond delays that HiResOneShot.Arm
 * accepts. HiResOneShot's thread posts a window message each time its waitable timer fires. Both
 * SelfTest methods print one line per check and return 0 or 1.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using static VmctlAgent.Native;

namespace VmctlAgent;

/// <summary>
/// Başlat/ara/takvim/pano/bildirim panel aynalamasının saf, test edilebilir çekirdeği.
/// </summary>
internal static class CoherencePopups
{
    /// <summary>
    /// Full executable names, matched case-insensitively. ShellExperienceHost.exe is not in the
    /// set, so notification windows get past this filter.
    /// </summary>
    static readonly HashSet<string> ShellProcs = new(StringComparer.OrdinalIgnoreCase)
    {
        "StartMenuExperienceHost.exe", "SearchHost.exe", "SearchApp.exe", "SearchUI.exe",
    };

    /// <summary>
    /// Bu sınıfın bir çerçevesi gösterilsin mi? Yalnız görünür, gizlenmemiş ve en az 4x4 boyutlu CoreWindow pencereleri.
    /// </summary>
    public static bool ShowBandWindow(string className, string? process, bool visible, bool cloaked, int w, int h, int screenW, int screenH)
    {
        // A 1x1 helper window is rejected here, before any string comparison.
        if (!visible || cloaked || w < 4 || h < 4) return false;
        // Ordinal, case-sensitive match on the exact class name.
        if (!string.Equals(className, "Windows.UI.Core.CoreWindow", StringComparison.Ordinal)) return false;
        // Başlat/Ara kabuk süreçleri ve ekran genişliğinde saydam kaplama asla.
        if (process is not null && ShellProcs.Contains(process)) return false;
        // Rejects windows within 2 px of the screen width and at least three quarters of its
        // height. On a 3600x2250 screen the height limit is 6750/4 = 1687, so 3600x2154 is
        // rejected and 792x1116 passes. A null process name also reaches this line.
        return !(w >= screenW - 2 && h >= screenH * 3 / 4);
    }

    /// <summary>Sahip pencere görev çubuğu ya da masaüstü mü.</summary>
    public static bool OwnedByShell(string? ownerClass) =>
        ownerClass is "Shell_TrayWnd" or "Shell_SecondaryTrayWnd" or "Progman" or "WorkerW";

    /// <summary>Bant penceresi ya da WS_EX_TOPMOST bayrağı varsa en üstte sayılır.</summary>
    public static bool Topmost(long exStyle, bool bandUnion) => bandUnion || (exStyle & 0x8) != 0;

    /// <summary>ShellExperienceHost'un 4. bandı (ya da bant okunamadıysa) bildirim panelidir.</summary>
    public static bool IsNotification(string? process, int band) =>
        string.Equals(process, "ShellExperienceHost.exe", StringComparison.OrdinalIgnoreCase) && (band == 4 || band < 0);

    /// <summary>
    /// Bildirim penceresinden kartın kendisini çıkarır (kenar payları DPI'ya göre yukarı yuvarlanır). Sonuç çok
    /// küçük kalırsa pencere olduğu gibi döner.
    /// </summary>
    public static (int left, int top, int right, int bottom) ToastCard(int left, int top, int right, int bottom, int dpi)
    {
        // An unreadable dpi of 0 or less falls back to 96, so the margins are used unscaled.
        if (dpi <= 0) dpi = 96;
        // Scales a 96-dpi margin and rounds up. At 144 dpi, S(17) = 2543/96 = 26 (25.5 rounded
        // up), S(31) = 47 and S(14) = 21 exactly.
        int S(int m) => (m * dpi + 95) / 96;
        // Margins in 96-dpi pixels: 17 on the left and right, 31 at the top, 14 at the bottom.
        int l = left + S(17);
        int t = top + S(31);
        int r = right - S(17);
        int b = bottom - S(14);
        // Any side under 8 px returns the window unchanged. A closing window of zero height
        // therefore comes back exactly as given.
        if (r - l < 8 || b - t < 8) return (left, top, right, bottom);
        return (l, t, r, b);
    }

    /// <summary>
    /// Aday kart dikdörtgenlerini pencereye kırpar, yukarıdan aşağı sıralar ve x,y,w,h dörtlüleri olarak döndürür.
    /// İkiden az ya da 32'den fazla kart varsa veya kartlar örtüşüyorsa null.
    /// </summary>
    public static long[]? PickCards(IReadOnlyList<(int x, int y, int w, int h)> cands, int wx, int wy, int rx, int ry)
    {
        // Pencereyle kesiş, pencereye kırp; 8 px'ten küçük kalanları at.
        var boxes = new List<(int l, int t, int r, int b)>();
        // wx,wy are the window's left and top edges and rx,ry its right and bottom edges. Each
        // candidate is converted to edges and intersected with that window.
        foreach (var (x, y, w, h) in cands)
        {
            var l = Math.Max(x, wx); var t = Math.Max(y, wy);
            var r = Math.Min(x + w, rx); var b = Math.Min(y + h, ry);
            // A candidate wholly outside the window gets a negative extent and is dropped. A
            // candidate at y 580 with height 157, in a window whose top is 595, is clipped to top
            // 595 and height 142.
            if (r - l >= 8 && b - t >= 8) boxes.Add((l, t, r, b));
        }
        // The count is taken after clipping and filtering, so one surviving candidate also yields
        // null.
        if (boxes.Count is < 2 or > 32) return null;
        // Sorts by top edge only. Two boxes with equal tops always fail the overlap check below,
        // because each box is at least 8 px tall.
        boxes.Sort((p, q) => p.t.CompareTo(q.t));
        // Dokunan kenarlar örtüşme sayılmaz; örtüşme animasyon sırasında olur.
        for (int i = 1; i < boxes.Count; i++)
            if (boxes[i].t < boxes[i - 1].b) return null;
        // Writes four longs per card in top-to-bottom order and turns the edges back into width
        // and height. The stack 982, 625, 794 comes out ordered 625, 794, 982.
        var f = new long[boxes.Count * 4];
        for (int i = 0; i < boxes.Count; i++)
        {
            f[i * 4] = boxes[i].l; f[i * 4 + 1] = boxes[i].t; f[i * 4 + 2] = boxes[i].r - boxes[i].l; f[i * 4 + 3] = boxes[i].b - boxes[i].t;
        }
        return f;
    }

    /// <summary>Her kartı her kenardan 1 DIP (yukarı yuvarlanmış px) içeri alır; çok küçük kalan olursa null.</summary>
    public static long[]? InsetCards(long[] cards, int dpi)
    {
        if (dpi <= 0) dpi = 96;
        // One DIP rounded up to whole pixels: 1 at 96 dpi, 2 at 144, and 3 at 200 (295/96).
        long px = (dpi + 95) / 96;
        var result = new long[cards.Length];
        // Steps through complete quadruples of x,y,w,h.
        for (int i = 0; i + 3 < cards.Length; i += 4)
        {
            // Each card moves in by px on every side, so width and height shrink by twice px.
            long w = cards[i + 2] - 2 * px;
            long h = cards[i + 3] - 2 * px;
            // A single card that gets too small rejects the whole set. A 9 px height at 96 dpi
            // becomes 7 and gives null. An empty array returns an empty array.
            if (w < 8 || h < 8) return null;
            result[i] = cards[i] + px;
            result[i + 1] = cards[i + 1] + px;
            result[i + 2] = w;
            result[i + 3] = h;
        }
        return result;
    }

    /// <summary>Kartların sınır kutusu (sol, üst, sağ, alt).</summary>
    public static (int left, int top, int right, int bottom) CardBounds(long[] cards)
    {
        // Starts from the extremes so that the first card sets every edge.
        long l = long.MaxValue, t = long.MaxValue, r = long.MinValue, b = long.MinValue;
        for (int i = 0; i + 3 < cards.Length; i += 4)
        {
            l = Math.Min(l, cards[i]);
            t = Math.Min(t, cards[i + 1]);
            // The right and bottom edges are position plus size. For the three-card stack this
            // gives 1540+364 = 1904 and 982+157 = 1139.
            r = Math.Max(r, cards[i] + cards[i + 2]);
            b = Math.Max(b, cards[i + 1] + cards[i + 3]);
        }
        // Narrowed to int, matching the int tuple that ToastCard also uses.
        return ((int)l, (int)t, (int)r, (int)b);
    }

    /// <summary>Panel aynalama kurallarının otomatik testi.</summary>
    public static int SelfTest()
    {
        int n = 0, fail = 0;
        void check(string name, object? got, object? expect)
        {
            n++;
            // Boxed value tuples and strings compare by content, so tuple results can be checked
            // directly.
            bool ok = object.Equals(got, expect);
            if (!ok) fail++;
            Console.WriteLine($"{(ok ? "ok  " : "FAIL")} {name}: {got}{(ok ? "" : $" (beklenen {expect})")}");
        }
        // Arrays compare by reference, so card arrays are flattened to comma strings before
        // comparing.
        static string cardList(long[]? a) => a is null ? "null" : string.Join(",", a);

        const string core = "Windows.UI.Core.CoreWindow";
        // Every window check uses a 3600x2250 screen, which is the size the overlay rule is
        // measured against.
        check("bildirim (ShellExperienceHost, 792x1116)", ShowBandWindow(core, "ShellExperienceHost.exe", true, false, 792, 1116, 3600, 2250), true);
        check("Başlat (StartMenuExperienceHost) gösterilmez", ShowBandWindow(core, "StartMenuExperienceHost.exe", true, false, 3600, 2154, 3600, 2250), false);
        check("Ara (SearchHost) gösterilmez", ShowBandWindow(core, "SearchHost.exe", true, false, 858, 938, 3600, 2250), false);
        check("gizlenmiş (cloak) bildirim", ShowBandWindow(core, "ShellExperienceHost.exe", true, true, 792, 1116, 3600, 2250), false);
        check("görünmez", ShowBandWindow(core, "ShellExperienceHost.exe", false, false, 792, 1116, 3600, 2250), false);
        check("1x1 yardımcı (Windows Kabuk deneyimi sistemi)", ShowBandWindow(core, "ShellExperienceHost.exe", true, false, 1, 1, 3600, 2250), false);
        check("ekran genişliğinde saydam kaplama", ShowBandWindow(core, "ShellExperienceHost.exe", true, false, 3600, 2154, 3600, 2250), false);
        check("pano geçmişi (TextInputHost)", ShowBandWindow(core, "TextInputHost.exe", true, false, 720, 900, 3600, 2250), true);
        check("süreç adı okunamadı", ShowBandWindow(core, null, true, false, 792, 400, 3600, 2250), true);
        check("başka sınıf", ShowBandWindow("Xaml_WindowedPopupClass", "explorer.exe", true, false, 284, 82, 3600, 2250), false);

        check("sahibi görev çubuğu", OwnedByShell("Shell_TrayWnd"), true);
        check("sahibi ikinci görev çubuğu", OwnedByShell("Shell_SecondaryTrayWnd"), true);
        check("sahibi Not Defteri", OwnedByShell("Notepad"), false);
        check("sahipsiz", OwnedByShell(null), false);

        check("top: bant penceresi", Topmost(0x200000, true), true);
        check("top: WS_EX_TOPMOST (ipucu 0x88)", Topmost(0x88, false), true);
        check("top: #32768 menü 0x189", Topmost(0x189, false), true);
        check("top: XAML menü 0x08200000 (yok)", Topmost(0x08200000, false), false);
        check("top: OneDrive Etkinlik Merkezi 0x80 (yok)", Topmost(0x80, false), false);

        check("bildirim: bant 4 ShellExperienceHost", IsNotification("ShellExperienceHost.exe", 4), true);
        check("bildirim: bant okunamadı, ShellExperienceHost", IsNotification("ShellExperienceHost.exe", -1), true);
        check("bildirim değil: kabuk deneyimi bant 12", IsNotification("ShellExperienceHost.exe", 12), false);
        check("bildirim değil: pano geçmişi (TextInputHost)", IsNotification("TextInputHost.exe", 4), false);
        check("bildirim değil: süreç adı yok", IsNotification(null, 4), false);

        check("kart: tek bildirim dpi 192", ToastCard(2808, 1850, 3600, 2154, 192), (2842, 1912, 3566, 2126));
        check("kart: hatırlatıcı dpi 192", ToastCard(2808, 1566, 3600, 2154, 192), (2842, 1628, 3566, 2126));
        check("kart: dpi 96", ToastCard(1404, 925, 1800, 1077, 96), (1421, 956, 1783, 1063));
        check("kart: dpi 144 (pay yukarı)", ToastCard(0, 0, 594, 456, 144), (26, 47, 568, 435));
        check("kart: dpi okunamadı = 96", ToastCard(0, 0, 400, 200, 0), (17, 31, 383, 186));

        // The candidates are deliberately out of vertical order so that the sort is exercised.
        var stack = new List<(int, int, int, int)> { (1540, 982, 364, 157), (1540, 625, 364, 157), (1540, 794, 364, 176) };
        check("kartlar: üç yığılmış bildirim", cardList(PickCards(stack, 1524, 595, 1920, 1152)), "1540,625,364,157,1540,794,364,176,1540,982,364,157");
        check("kartlar: 1 dip kenar dpi 96", cardList(InsetCards(PickCards(stack, 1524, 595, 1920, 1152)!, 96)), "1541,626,362,155,1541,795,362,174,1541,983,362,155");
        check("kartlar: 1 dip kenar dpi 200 (yukarı: 3 px)", cardList(InsetCards(new long[] { 0, 0, 100, 50, 0, 60, 100, 50 }, 200)), "3,3,94,44,3,63,94,44");
        check("kartlar: dpi okunamadı = 96", cardList(InsetCards(new long[] { 10, 10, 20, 20, 10, 40, 20, 20 }, 0)), "11,11,18,18,11,41,18,18");
        check("kartlar: içeri alınca çok küçük → null", cardList(InsetCards(new long[] { 0, 0, 100, 50, 0, 60, 100, 9 }, 96)), "null");
        check("kartlar: sınır kutusu", CardBounds(PickCards(stack, 1524, 595, 1920, 1152)!), (1540, 625, 1904, 1139));
        check("kartlar: tek kart → null", cardList(PickCards(new List<(int, int, int, int)> { (1540, 982, 364, 157) }, 1524, 595, 1920, 1152)), "null");
        check("kartlar: hiç yok → null", cardList(PickCards(new List<(int, int, int, int)>(), 1524, 595, 1920, 1152)), "null");
        check("kartlar: örtüşen (animasyon) → null", cardList(PickCards(new List<(int, int, int, int)> { (1540, 625, 364, 157), (1540, 700, 364, 157) }, 1524, 595, 1920, 1152)), "null");
        check("kartlar: pencereye kırpılır, dışarıdaki atılır", cardList(PickCards(new List<(int, int, int, int)> { (1540, 580, 364, 157), (1540, 794, 364, 176), (1540, 1200, 364, 157) }, 1524, 595, 1920, 1152)), "1540,595,364,142,1540,794,364,176");
        check("kartlar: dokunan kenarlar örtüşme sayılmaz", cardList(PickCards(new List<(int, int, int, int)> { (0, 0, 100, 50), (0, 50, 100, 50) }, 0, 0, 100, 100)), "0,0,100,50,0,50,100,50");
        check("kart: kapanırken 0 yükseklik (olduğu gibi)", ToastCard(2808, 2154, 3600, 2154, 192), (2808, 2154, 3600, 2154));

        Console.WriteLine($"popups: {n - fail}/{n} {(fail == 0 ? "OK" : "FAIL")}");
        // Returns a process-style code: 0 when every check passed, otherwise 1.
        return fail == 0 ? 0 : 1;
    }
}

/// <summary>
/// Sürekli olay hızını tek aralığa indirger (sürükleme gibi). Aralık 16 ms (~60/sn); gecikmeli gönderim için
/// <see cref="HiResOneShot"/> kullanılır.
/// </summary>
internal sealed class CoherenceRateGate
{
    /// <summary>
    /// The minimum gap between sends, in the same millisecond units as NowMs.
    /// </summary>
    public readonly double Interval;
    /// <summary>
    /// The absolute time of the pending send. A non-null value means a timer is outstanding.
    /// </summary>
    double? due;
    /// <summary>
    /// Negative infinity makes the first event always send immediately.
    /// </summary>
    double lastSend = double.NegativeInfinity;

    public CoherenceRateGate(double interval = 16) => Interval = interval;

    /// <summary>Bekleyen gönderimin anı; bekleyen yoksa null.</summary>
    public double? Due => due;

    /// <summary>Çıktı: 0 hemen gönder; &gt;0 bu kadar ms sonra zamanlayıcı kur; null zamanlayıcı zaten bekliyor.</summary>
    public double? OnEvent(double now)
    {
        // While a send is pending, further events are absorbed and the caller needs to do nothing.
        if (due is not null) return null; // zamanlayıcı bunu gönderecek
        // Time left until one interval has passed since the last send. With lastSend 1000 and now
        // 1004 this is 12, and due becomes 1016.
        var wait = lastSend + Interval - now;
        if (wait <= 0) { lastSend = now; return 0; }
        due = lastSend + Interval;
        return wait;
    }

    /// <summary>
    /// Zamanlayıcı çalınca: gönderilecekse 0; çok erken çalındıysa kalan süre (ms, zamanlayıcı yeniden kurulur).
    /// <c>due is null</c> ise bekleyen yok: çıktı null.
    /// </summary>
    public double? OnTimer(double now)
    {
        // With nothing pending, a timer that fires after Reset or after an earlier send is
        // ignored.
        if (due is not { } d) return null;
        // A 0.5 ms tolerance counts a slightly early fire as on time. Anything earlier returns the
        // remainder and leaves due unchanged: with due 1016 and now 1010 it returns 6.
        if (now < d - 0.5) return d - now; // erken çalındı: planlandığı kadar bekle
        due = null;
        // Records the actual fire time, not due. A timer that fires late at 1040 starts the next
        // interval from 1040.
        lastSend = now;
        return 0;
    }

    /// <summary>Bekleyen gönderimi ve son gönderim anını sıfırlar.</summary>
    public void Reset() { due = null; lastSend = double.NegativeInfinity; }

    /// <summary>
    /// Converts Stopwatch ticks to fractional milliseconds on a monotonic clock.
    /// </summary>
    public static double NowMs() => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;

    /// <summary>Oran kapısının otomatik testi.</summary>
    public static int SelfTest()
    {
        int n = 0, fail = 0;
        // Static local functions cannot capture locals, so the counters are passed by ref.
        static void check(string name, double? got, double? expect, ref int n, ref int fail)
        {
            n++;
            // A null result matches only a null expectation. Numbers match within 1e-9.
            bool ok = (got is null) ? expect is null : (expect is not null && Math.Abs(got.Value - expect.Value) < 1e-9);
            if (!ok) { fail++; Console.WriteLine($"FAIL {name}: {got?.ToString() ?? "null"} != {expect?.ToString() ?? "null"}"); }
            else Console.WriteLine($"ok   {name}");
        }
        var g = new CoherenceRateGate(16);
        check("ilk olay hemen", g.OnEvent(1000), 0, ref n, ref fail);
        check("4 ms sonra: 12 ms'ye zamanla", g.OnEvent(1004), 12, ref n, ref fail);
        check("zamanlanmışken yeni olay birleşir", g.OnEvent(1010), null, ref n, ref fail);
        check("erken çalan zamanlayıcı yeniden kurulur", g.OnTimer(1010), 6, ref n, ref fail);
        check("zamanında çalar", g.OnTimer(1016), 0, ref n, ref fail);
        check("çaldıktan sonra zamanlanmış yok", g.OnTimer(1017), null, ref n, ref fail);
        // The previous timer send set lastSend to 1016, so an event at 1020 waits 12.
        check("hemen sonraki olay 16 ms'ye zamanlanır", g.OnEvent(1020), 12, ref n, ref fail);
        check("geç çalan zamanlayıcı (1040)", g.OnTimer(1040), 0, ref n, ref fail);
        check("uzun boşluktan sonra yine hemen", g.OnEvent(1200), 0, ref n, ref fail);

        // Saniyede 1000 olay: 64'ten fazla, 55'ten az gönderim olmamalı.
        var g2 = new CoherenceRateGate(16);
        int gonderim = 0;
        double? pend = null;
        // Simulates one event per millisecond. Each tick checks the simulated timer, held in pend,
        // before the event. Sends land on multiples of 16 from 0 to 992, which gives 63.
        for (int t = 0; t <= 1000; t++)
        {
            if (pend is { } d && t >= d)
            {
                var fired = g2.OnTimer(t);
                if (fired == 0) { gonderim++; pend = null; }
                else if (fired is { } y) pend = t + y; // erken kalanı yeniden planla
            }
            var sent = g2.OnEvent(t);
            if (sent == 0) gonderim++;
            else if (sent is { } w) pend = t + w;
        }
        // Counted by hand because the check function compares nullable doubles, not a range.
        n++;
        if (gonderim is < 55 or > 64) { fail++; Console.WriteLine($"FAIL sürekli olay hızı: {gonderim}/sn"); }
        else Console.WriteLine($"ok   sürekli olay hızı: {gonderim}/sn");

        var g3 = new CoherenceRateGate(16);
        g3.OnEvent(0);
        check("son olay kuyruğa", g3.OnEvent(5), 11, ref n, ref fail);
        check("kuyruk anı", g3.Due, 16, ref n, ref fail);
        check("kuyruk çalar", g3.OnTimer(16), 0, ref n, ref fail);
        // Reset clears both the pending send and lastSend. An event at 17 therefore sends at once,
        // only 1 ms after the timer send at 16.
        g3.Reset();
        check("Reset sonrası hemen", g3.OnEvent(17), 0, ref n, ref fail);

        Console.WriteLine($"selftest-rate: {n - fail}/{n} ok");
        return fail == 0 ? 0 : 1;
    }
}

/// <summary>Yüksek çözünürlüklü tek atımlık zamanlayıcı; süre dolunca hedef pencereye ileti gönderir.</summary>
internal sealed class HiResOneShot
{
    const uint CreateHighResolution = 0x2;
    const uint TimerAllAccess = 0x1F0003;

    /// <summary>
    /// The timer handle, and the window that receives msg.
    /// </summary>
    readonly nint timer, target;
    readonly uint msg;

    /// <summary>
    /// True only if the high-resolution timer was created. The fallback timer leaves it false.
    /// </summary>
    public readonly bool HighRes;
    /// <summary>
    /// False when both creation attempts fail. In that case no thread is started.
    /// </summary>
    public bool Ok => timer != 0;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern nint CreateWaitableTimerExW(nint a, string? b, uint flags, uint access);
    [DllImport("kernel32.dll")]
    static extern bool SetWaitableTimer(nint h, ref long due, int period, nint a, nint b, bool suspend);
    [DllImport("kernel32.dll")]
    static extern uint WaitForSingleObject(nint h, uint ms);

    public HiResOneShot(nint target, uint msg)
    {
        this.target = target; this.msg = msg;
        // Tries the high-resolution flag first and, if that fails, retries with flags 0.
        timer = CreateWaitableTimerExW(0, null, CreateHighResolution, TimerAllAccess);
        HighRes = timer != 0;
        if (timer == 0) timer = CreateWaitableTimerExW(0, null, 0, TimerAllAccess);
        if (timer == 0) return;
        // A background thread so that it does not keep the process alive.
        new Thread(Run) { IsBackground = true, Name = "coherence-rate" }.Start();
    }

    /// <summary>Zamanlayıcıyı kurar (göreli süre, 100 ns birim).</summary>
    public void Arm(double ms)
    {
        // A negative due time means relative time in 100 ns units, so 12 ms becomes -120000.
        // Clamping to at least one unit makes a zero or negative delay fire almost at once. Period
        // 0 makes the timer fire once.
        var due = -Math.Max(1L, (long)(ms * 10_000));
        SetWaitableTimer(timer, ref due, 0, 0, 0, false);
    }

    /// <summary>
    /// Waits with no timeout. Each signal posts msg to target with zero parameters. Any wait result
    /// other than 0 ends the loop and the thread.
    /// </summary>
    void Run()
    {
        while (WaitForSingleObject(timer, uint.MaxValue) == 0) PostMessageW(target, msg, 0, 0);
    }
}

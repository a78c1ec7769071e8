/*
 * Decides where a guest window should sit on the host's physical screens, using pure arithmetic on
 * PRect values with y growing downward. ParseScr turns a flat list of numbers into parallel frame
 * and work-area arrays, where index i in both arrays is the same screen. PickScreen picks a screen
 * index from a saved rectangle, then the mouse position, then 0. Decide takes a window, both
 * arrays, a preferred index and the other windows' rectangles, and returns a new rectangle, its
 * screen and a message tag, or null to leave the window as it is. SelfTest runs fixed cases on a
 * two-screen layout and returns 0 on success or 1 on failure.
 */
namespace VmctlAgent;

/// <summary>Konuk pencerelerini fiziksel ekranlara oturtan karar — saf mantık, elsiz.
/// App yalnız verir: frame'ler, görünen alanlar, fare, etkin pencere. Karar burada.
/// Ekran uzayı sol-üst başlangıçlı.</summary>
internal static class CoherencePlacement
{
    /// <summary>Ekranı en çok örten index; hiçbiri örtmezse -1.</summary>
    public static int ScreenOf(PRect[] frames, PRect rect)
    {
        // Because best starts at 0 and the test is strict, a rectangle that only touches a screen
        // edge never counts, and on a tie the lower index wins.
        var bestScreen = -1;
        long best = 0;
        for (var i = 0; i < frames.Length; i++)
        {
            var o = frames[i].Overlap(rect);
            if (o > best)
            {
                best = o;
                bestScreen = i;
            }
        }
        return bestScreen;
    }

    /// <summary>Kayıtlı/etkin konumdan → fare → ana.</summary>
    public static int PickScreen(PRect[] frames, PRect? saved, (int X, int Y)? mouse)
    {
        // A saved rectangle that overlaps no screen falls through to the mouse check.
        if (saved is { } s)
        {
            var idx = ScreenOf(frames, s);
            if (idx >= 0)
            {
                return idx;
            }
        }
        if (mouse is var (mx, my))
        {
            for (var i = 0; i < frames.Length; i++)
            {
                // Contains excludes the right and bottom edges, so on screens side by side at 0
                // and 1800, x = 1800 selects screen 1.
                if (frames[i].Contains(mx, my))
                {
                    return i;
                }
            }
        }
        // 0 is returned even when frames is empty.
        return 0;
    }

    /// <summary>Pencere tek bir ekranı örtüyorsa o ekranın çalışma alanına sığdırılır; değilse tercih edilen
    /// (geçersizse ana) ekranda ortalanır, başka pencere aynı yerdeyse basamaklanır.
    /// Sonuç = aktarılan pencere + ekran index'i + yerleşim mesajı metni. null = dokunma.</summary>
    public static (PRect Target, int ScreenIndex, string Message)? Decide(PRect w, PRect[] frames, PRect[] work, int preferred, IReadOnlyList<PRect> others)
    {
        // frames and work are read by the same index, so their lengths must match; a window with
        // zero or negative size is also left alone.
        if (work.Length == 0 || frames.Length != work.Length || w.W <= 0 || w.H <= 0)
        {
            return null; // ekran görünümü yok → hiçbir şey yapma
        }
        // Zaten bir ekrandayken (tolerans 2px) dokunma.
        for (var j = 0; j < work.Length; j++)
        {
            // With a tolerance of 2, a window at (-2,48) still counts as inside a work area that
            // starts at (0,50).
            if (w.Inside(work[j], 2))
            {
                return null;
            }
        }
        // Overlap is counted against full frames, not work areas, so a window under a menu bar
        // still counts as being on that screen.
        var overlapped = 0;
        var lastOverlap = -1;
        for (var i = 0; i < frames.Length; i++)
        {
            if (frames[i].Overlap(w) > 0)
            {
                overlapped++;
                lastOverlap = i;
            }
        }
        PRect target;
        // lastOverlap is only meaningful when exactly one screen matched.
        if (overlapped == 1)
        {
            // Example: a window at (300,10) 800x600 on a work area 0,50 1800x2036 gives ty =
            // Clamp(10, 50, 2086-600) = 50, which moves it down below the bar.
            target = work[lastOverlap];
            var dw = Math.Min(w.W, target.W);
            var dh = Math.Min(w.H, target.H);
            // dw is at most target.W, so R - dw is never below L and the Clamp range stays valid.
            var tx = Math.Clamp(w.L, target.L, target.R - dw);
            var ty = Math.Clamp(w.T, target.T, target.B - dh);
            return (PRect.Xywh(tx, ty, dw, dh), lastOverlap, "it");
        }
        // This branch covers windows that overlap no screen or more than one.
        var screen = preferred >= 0 && preferred < work.Length ? preferred : 0;
        var area = work[screen];
        var dw2 = Math.Min(w.W, area.W);
        var dh2 = Math.Min(w.H, area.H);
        // Example: an 800x600 window on work area 0,50 1800x2036 gives base (0+1000/2, 50+1436/2)
        // = (500,768); the halves are integer-divided.
        var baseX = area.L + ((area.W - dw2) / 2);
        var baseY = area.T + ((area.H - dh2) / 2);
        var px = baseX;
        var py = baseY;
        // Each step moves the window 32px right and down, for at most 16 steps; if the last step
        // still finds the spot taken, that shifted position is kept.
        for (var k = 0; k < 16; k++)
        {
            // Only the top-left corner is compared, within 8px on each axis; the other windows'
            // sizes are ignored.
            if (!others.Any(r => Math.Abs(r.L - px) <= 8 && Math.Abs(r.T - py) <= 8))
            {
                break;
            }
            px += 32;
            py += 32;
            // If a step would push the window past the work area, it goes back to the centred
            // position.
            if (px + dw2 > area.R || py + dh2 > area.B)
            {
                px = baseX;
                py = baseY;
                break;
            }
        }
        // "it" is only used by the single-screen branch above; a cascade that reset to the base
        // also reports "ortala".
        return (PRect.Xywh(px, py, dw2, dh2), screen, px == baseX && py == baseY ? "ortala" : "basamak");
    }

    /// <summary>scr çıktısı 8n sayı → ekranlar + çalışma alanları. Kısa/şekilsiz → boş.</summary>
    public static (PRect[] Frames, PRect[] Work) ParseScr(long[] flat)
    {
        // A valid input has 8 numbers per screen: the frame's x,y,w,h and then the work area's
        // x,y,w,h.
        if (flat == null || flat.Length < 8 || flat.Length % 8 != 0)
        {
            return (Array.Empty<PRect>(), Array.Empty<PRect>());
        }
        var n = flat.Length / 8;
        var frames = new PRect[n];
        var work = new PRect[n];
        for (var i = 0; i < n; i++)
        {
            var b = i * 8;
            frames[i] = PRect.Xywh((int)flat[b], (int)flat[b + 1], (int)flat[b + 2], (int)flat[b + 3]);
            work[i] = PRect.Xywh((int)flat[b + 4], (int)flat[b + 5], (int)flat[b + 6], (int)flat[b + 7]);
        }
        return (frames, work);
    }

    public static int SelfTest()
    {
        static PRect X(int l, int t, int w, int h) => PRect.Xywh(l, t, w, h);

        // Two 1800x2154 screens side by side; their work areas start at y=50 and are 2036 and 2104
        // high.
        var (frames, work) = ParseScr(new long[] { 0, 0, 1800, 2154, 0, 50, 1800, 2036, 1800, 0, 1800, 2154, 1800, 50, 1800, 2104 });
        long fail = 0;
        long n = 0;
        // Check uses object.Equals, so a null Target matches an expected null, and PRect values
        // compare by their four edges.
        void Check(string what, object got, object want) { n++; var ok = Equals(got, want); if (!ok) { fail++; } Console.WriteLine($"{(ok ? "ok  " : "FAIL")} {what}: {got}{(ok ? "" : $" (beklenen {want})")}"); }
        Check("scr çözümü", $"{frames.Length}/{work[1]}", "2/1800,50 1800x2104");
        Check("scr kısa → boş", ParseScr(new long[] { 1, 2, 3 }).Frames.Length, 0);

        // Only the Target is kept, so a null result means Decide left the window alone.
        PRect? P(PRect w, int pref, PRect[] others) => Decide(w, frames, work, pref, others)?.Target;

        Check("ana ekranda sığan", P(X(100, 100, 800, 600), 0, Array.Empty<PRect>()), null);
        Check("ikinci ekranda sığan (kayıtlı yer korunur)", P(X(2000, 300, 900, 700), 0, Array.Empty<PRect>()), null);
        Check("tolerans 2 px", P(X(-2, 48, 600, 400), 1, Array.Empty<PRect>()), null);
        // The window spans both screens, so it is centred on screen 0: the width is cut to 1800,
        // and y = 50 + (2036-1586)/2 = 275.
        Check("Not Defteri 108,98 2680x1586 → ana", P(X(108, 98, 2680, 1586), 0, Array.Empty<PRect>()), X(0, 275, 1800, 1586));
        Check("Not Defteri → ikinci ekran", P(X(108, 98, 2680, 1586), 1, Array.Empty<PRect>()), X(1800, 309, 1800, 1586));
        Check("taşan küçük pencere ortalanır", P(X(1500, 400, 800, 600), 0, Array.Empty<PRect>()), X(500, 768, 800, 600));
        Check("çok yüksek: yükseklik de sığar", P(X(500, 0, 2000, 2154), 1, Array.Empty<PRect>()), X(1800, 50, 1800, 2104));
        Check("basamak", P(X(1500, 400, 800, 600), 0, new[] { X(500, 768, 800, 600) }), X(532, 800, 800, 600));
        Check("iki basamak", P(X(1500, 400, 800, 600), 0, new[] { X(500, 768, 800, 600), X(532, 800, 800, 600) }), X(564, 832, 800, 600));
        // The first step to (32,82) needs 32+1800 > 1800, so the position resets to the centre at
        // (0,50).
        Check("basamak sığmazsa ortaya döner", P(X(1500, 400, 1800, 2036), 0, new[] { X(0, 50, 1800, 2036) }), X(0, 50, 1800, 2036));
        Check("hiçbir ekranda değil → hedef", P(X(5000, 5000, 400, 300), 1, Array.Empty<PRect>()), X(2500, 952, 400, 300));
        Check("geçersiz hedef → ana", P(X(5000, 5000, 400, 300), 7, Array.Empty<PRect>()), X(700, 918, 400, 300));
        Check("menü çubuğu altında → aşağı it", P(X(300, 10, 800, 600), 1, Array.Empty<PRect>()), X(300, 50, 800, 600));
        Check("Dock altında → yukarı it", P(X(300, 1800, 800, 600), 1, Array.Empty<PRect>()), X(300, 1486, 800, 600));
        Check("ikinci ekranda menü altında, hedef ana olsa da kalır", P(X(2500, 0, 800, 600), 0, Array.Empty<PRect>()), X(2500, 50, 800, 600));
        Check("tek ekranda çok büyük → küçült", P(X(1800, 0, 1800, 2154), 0, Array.Empty<PRect>()), X(1800, 50, 1800, 2104));
        Check("sol dışa taşan (yalnız ana) → içeri", P(X(-300, 200, 800, 600), 1, Array.Empty<PRect>()), X(0, 200, 800, 600));

        Check("seçim: etkin pencere", PickScreen(frames, X(2000, 100, 500, 500), (100, 100)), 1);
        // The rectangle covers 800px of screen 0 but only 200px of screen 1, so 0 wins.
        Check("seçim: etkin taşan → en çok örtüşen", PickScreen(frames, X(1000, 100, 1000, 500), null), 0);
        Check("seçim: fare", PickScreen(frames, null, (2500, 900)), 1);
        Check("seçim: etkin ekranda değil → fare", PickScreen(frames, X(9000, 0, 10, 10), (2500, 900)), 1);
        Check("seçim: hiçbiri → ana", PickScreen(frames, null, null), 0);

        // Çalışma alanı sınırı: üstte menü çubuğu (work üstü 50), pencere aşağı itilir.
        var frames1 = new[] { X(0, 0, 1800, 1125) };
        var work1 = new[] { X(0, 50, 1800, 1007) };
        Check("tek ekran: menü altında", Decide(X(100, 0, 800, 600), frames1, work1, 0, Array.Empty<PRect>())?.Target, X(100, 50, 800, 600));
        Check("tek ekran: sığan", Decide(X(100, 100, 800, 600), frames1, work1, 0, Array.Empty<PRect>())?.Target, null);
        // Ekran hiç yokken: hiçbir şey yapma.
        Check("ekran yok → dokunma", Decide(X(100, 100, 800, 600), Array.Empty<PRect>(), Array.Empty<PRect>(), 0, Array.Empty<PRect>())?.Target, null);
        // A window with zero size is rejected before any screen is examined.
        Check("boş pencere → dokunma", Decide(X(100, 100, 0, 0), frames, work, 0, Array.Empty<PRect>())?.Target, null);

        Console.WriteLine($"placement: {n - fail}/{n} {(fail == 0 ? "GECTI" : "BASARISIZ")}");
        // The return value works as a process exit code.
        return fail == 0 ? 0 : 1;
    }

    /// <summary>
    /// An immutable rectangle stored as edges; right and bottom are exclusive, which is how
    /// Contains and W/H use them.
    /// </summary>
    public readonly struct PRect : IEquatable<PRect>
    {
        private readonly int left;
        private readonly int top;
        private readonly int right;
        private readonly int bottom;

        public PRect(int left, int top, int right, int bottom)
        {
            this.left = left;
            this.top = top;
            this.right = right;
            this.bottom = bottom;
        }

        public int L => this.left;

        public int T => this.top;

        public int R => this.right;

        public int B => this.bottom;

        public int W => this.R - this.L;

        public int H => this.B - this.T;

        /// <summary>
        /// Turns an origin and a size into edges; for example, Xywh(1800,50,1800,2104) has R = 3600
        /// and B = 2154.
        /// </summary>
        public static PRect Xywh(int x, int y, int w, int h) => new(x, y, x + w, y + h);

        /// <summary>
        /// Each axis is clamped to 0 before multiplying, so two separate rectangles give 0, never a
        /// positive product of two negatives; long keeps large areas from overflowing.
        /// </summary>
        public long Overlap(PRect o) =>
            Math.Max(0L, (long)(Math.Min(this.R, o.R) - Math.Max(this.L, o.L))) *
            Math.Max(0L, (long)(Math.Min(this.B, o.B) - Math.Max(this.T, o.T)));

        /// <summary>
        /// t widens o by that many pixels on every side.
        /// </summary>
        public bool Inside(PRect o, int t) => this.L >= o.L - t && this.T >= o.T - t && this.R <= o.R + t && this.B <= o.B + t;

        public bool Contains(int x, int y) => x >= this.L && x < this.R && y >= this.T && y < this.B;

        /// <summary>
        /// Prints "L,T WxH", the form the self-test compares against on its first check.
        /// </summary>
        public override string ToString() => $"{this.L},{this.T} {this.W}x{this.H}";

        /// <summary>
        /// The unchecked context lets the multiply-and-add mix of all four edges wrap around
        /// instead of throwing.
        /// </summary>
        public override int GetHashCode() =>
            unchecked((((this.left * -1521134295) + this.top) * -1521134295 + this.right) * -1521134295 + this.bottom);

        public override bool Equals(object obj) => obj is PRect other && this.Equals(other);

        public bool Equals(PRect other) =>
            this.left == other.left && this.top == other.top && this.right == other.right && this.bottom == other.bottom;
    }
}

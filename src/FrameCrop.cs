/*
 * Clips a window's visible frame rectangle (efb) to the part covered by its client area and child
 * windows, giving a rectangle that can be used in place of efb. When a result is empty or moves
 * too far in, the method falls back instead: Crop and the two-argument CropThin return efb, the
 * child-window CropThin returns its first-stage result, and TerminalTop and Zoomed return the
 * client rectangle. Applies and AppliesThin choose the rule by window class name. All clipping
 * goes through the private Inter intersection. SelfTest runs fixed cases, prints one line per
 * check and returns 0 only when every check passes.
 */
using System;
using System.Collections.Generic;

namespace VmctlAgent;

/// <summary>
/// Görünen pencere çerçevesini (efb) gerçek istemci alanı ve alt pencerelerin birleşimiyle
/// kesişime kırpar; sonuç her zaman efb'nin İÇİNDE kalır. Kesişim boşsa ya da beklenmedik
/// büyüklükte bir pay çıkarsa efb'ye dokunulmaz.
/// </summary>
internal static class FrameCrop
{
    /// <summary>Büyütülmüş pencerede kabul edilen en büyük gölge payı (px).</summary>
    public const int ZoomMax = 32;

    /// <summary>
    /// Rectangle stored as four edge coordinates rather than a size, so width is Rt - L and height
    /// is B - T. Equality compares the four values, which SelfTest relies on through Equals.
    /// </summary>
    public readonly record struct R : IEquatable<R>
    {
        public int L { get; }
        /// <summary>
        /// T is the only property with init, so it is the only edge a with expression can change;
        /// TerminalTop uses this.
        /// </summary>
        public int T { get; init; }
        public int Rt { get; }
        public int B { get; }
        public R(int l, int t, int r, int b) { L = l; T = t; Rt = r; B = b; }

        /// <summary>Alan boş: genişlik ya da yükseklik pozitif değil.</summary>
        public bool Empty => Rt <= L || B <= T;
        public override string ToString() => $"{L},{T} {Rt - L}x{B - T}";
    }

    /// <summary>Çerçeve kırpması uygulanan pencere sınıfı (ApplicationFrameWindow).</summary>
    public static bool Applies(string a) => a == "ApplicationFrameWindow";

    /// <summary>İnce (en çok 2 px) kırpma uygulanan sınıflar: WinUI ve Terminal.</summary>
    public static bool AppliesThin(string a) => a == "WinUIDesktopWin32WindowClass" || a == "CASCADIA_HOSTING_WINDOW_CLASS";

    /// <summary>İstemciyle kesişime kırpar; kesişim boşsa ya da herhangi bir kenarda 2 px'ten
    /// fazla içeri giriyorsa efb döner.</summary>
    public static R CropThin(R efb, R client)
    {
        // Inter keeps the result inside efb, so the four insets checked below are never negative.
        var r = Inter(efb, client);
        if (r.Empty) return efb;
        // Example: efb (100,100,900,700) and client (103,100,897,697) give a left inset of 3,
        // which is over the limit, so efb is returned unchanged.
        if (r.L - efb.L > 2 || r.T - efb.T > 2 || efb.Rt - r.Rt > 2 || efb.B - r.B > 2) return efb; // iç rect anlamsız/aşırı → dokunma
        return r;
    }

    /// <summary>CropThin sonucunu alt pencerelerin birleşimiyle aynı 2 px sınırında daraltır;
    /// birleşim boşsa ya da daha fazla içeri giriyorsa CropThin sonucu kalır.</summary>
    public static R CropThin(R efb, R client, IReadOnlyList<R> children)
    {
        // The first stage clips to the client; the children are then applied to that result.
        var r = CropThin(efb, client);
        if (children.Count == 0) return r;
        // Builds the bounding box of all children, not their exact union, so gaps between child
        // windows count as covered.
        var u = children[0];
        for (int i = 1; i < children.Count; i++)
            u = new R(Math.Min(u.L, children[i].L), Math.Min(u.T, children[i].T),
                      Math.Max(u.Rt, children[i].Rt), Math.Max(u.B, children[i].B));
        var k = Inter(r, u);
        if (k.Empty) return r;
        // The 2 px limit is measured from r, not efb, so the combined inset from efb can reach 4
        // px on an edge. Example: r (490,540,2836,1763) and union (490,541,2836,1763) give k with
        // the top moved 1 px, which is accepted.
        if (k.L - r.L > 2 || k.T - r.T > 2 || r.Rt - k.Rt > 2 || r.B - k.B > 2) return r; // alt pencere birleşimi aşırı → dokunma
        return k;
    }

    /// <summary>Üst kenarı efb'nin 2 px içine indirir; zaten oradaysa ya da ardından 2 px'ten
    /// az yükseklik kalacaksa dokunmaz.</summary>
    public static R TerminalTop(R efb, R client)
    {
        // Example: efb.T 246 gives top 248. A client of (196,247,2542,1469) starts above that and
        // leaves 1469 - 248 = 1221 px, so only its top becomes 248.
        var top = efb.T + 2;
        // Returns the client, not efb, in both cases; the left, right and bottom edges are never
        // changed here.
        if (client.T >= top || client.B - top < 2) return client;
        return client with { T = top };
    }

    /// <summary>İstemci ve alt pencere birleşimiyle kesişime kırpar; her kenarda en çok 8 px,
    /// aksi halde ya da kesişim boşsa efb.</summary>
    public static R Crop(R efb, R client, IReadOnlyList<R> children)
    {
        // Unlike CropThin, the children are intersected before any limit check, and a single 8 px
        // limit is applied against efb.
        var r = Inter(efb, client);
        if (children.Count > 0)
        {
            var u = children[0];
            for (int i = 1; i < children.Count; i++)
                u = new R(Math.Min(u.L, children[i].L), Math.Min(u.T, children[i].T),
                          Math.Max(u.Rt, children[i].Rt), Math.Max(u.B, children[i].B));
            // Example: efb (100,93,1300,1000), a client equal to efb and children
            // (101,93,1299,125) and (101,125,1299,998) give (101,93,1299,998). The insets are
            // 1,0,1,2, so this result is kept.
            r = Inter(r, u);
        }
        // An empty intersection is an inverted rectangle from Inter, for example a client far
        // outside efb.
        if (r.Empty) return efb;
        if (r.L - efb.L > 8 || r.T - efb.T > 8 || efb.Rt - r.Rt > 8 || efb.B - r.B > 8) return efb; // beklenmeyen pay → dokunma
        return r;
    }

    /// <summary>Büyütülmüş pencerede sol/sağ/alt gölge payını (en çok ZoomMax) dört kenardan da keser.</summary>
    public static R Zoomed(R efb, R client)
    {
        // The top inset is deliberately left out of p; the largest of the left, right and bottom
        // insets is applied to all four sides.
        var p = Math.Max(client.L - efb.L, Math.Max(efb.Rt - client.Rt, efb.B - client.B));
        // A p of 0 or less also covers a client that reaches beyond efb.
        if (p <= 0 || p > ZoomMax) return client; // pay yok ya da beklenmeyen → istemci
        // Example: efb (-13,37,1813,2099) and client (0,37,1801,2087) give insets 13, 12 and 12,
        // so p = 13. Shrinking efb by 13 gives (0,50,1800,2086), which cuts 13 px from the top
        // even though the client top matched efb.
        var r = Inter(client, new R(efb.L + p, efb.T + p, efb.Rt - p, efb.B - p));
        return r.Empty ? client : r;
    }

    /// <summary>
    /// Takes the larger left and top edges and the smaller right and bottom edges. For disjoint
    /// inputs the result is inverted, and callers detect that with Empty.
    /// </summary>
    private static R Inter(R a, R b) => new(Math.Max(a.L, b.L), Math.Max(a.T, b.T), Math.Min(a.Rt, b.Rt), Math.Min(a.B, b.B));

    public static int SelfTest()
    {
        // Builds a rectangle from a position and a size, unlike the R constructor, which takes
        // edges.
        static R X(int x, int y, int w, int h) => new(x, y, x + w, y + h);
        int fail = 0, n = 0;
        // Equals(object, object) boxes both values, so R and bool results are compared by value.
        // Each call counts toward n and, on mismatch, toward fail.
        void Eq(string name, object got, object want) { n++; var ok = Equals(got, want); if (!ok) fail++; Console.WriteLine($"{(ok ? "ok  " : "FAIL")} {name}: {got}{(ok ? "" : $" (beklenen {want})")}"); }
        var noSib = Array.Empty<R>();
        // Shared efb for the Crop cases, with edges (100,93,1300,1000).
        var dwm = X(100, 93, 1200, 907);                              // efb
        // sınıf kapısı
        Eq("sınıf: ApplicationFrameWindow", FrameCrop.Applies("ApplicationFrameWindow"), true);
        Eq("sınıf: Notepad dokunulmaz", FrameCrop.Applies("Notepad"), false);
        Eq("sınıf: CASCADIA (cmd/Terminal) AFW kuralına girmez", FrameCrop.Applies("CASCADIA_HOSTING_WINDOW_CLASS"), false);
        Eq("sınıf: CASCADIA ince kırpma", FrameCrop.AppliesThin("CASCADIA_HOSTING_WINDOW_CLASS"), true);
        Eq("sınıf: Fotoğraflar (WinUI) ince kırpma", FrameCrop.AppliesThin("WinUIDesktopWin32WindowClass"), true);
        Eq("sınıf: Notepad ince kırpma yok", FrameCrop.AppliesThin("Notepad"), false);
        Eq("sınıf: AFW ince kırpma yok", FrameCrop.AppliesThin("ApplicationFrameWindow"), false);
        Eq("sınıf: Gezgin dokunulmaz", FrameCrop.Applies("CabinetWClass"), false);
        // çerçeve kırpma
        Eq("istemci = efb → aynen", FrameCrop.Crop(dwm, dwm, noSib), dwm);
        Eq("istemci 2/1/2/2 içeride", FrameCrop.Crop(dwm, X(102, 94, 1196, 904), noSib), X(102, 94, 1196, 904));
        Eq("istemci efb'den geniş → efb", FrameCrop.Crop(dwm, X(93, 93, 1214, 914), noSib), dwm);
        // alt pencere birleşimi
        Eq("alt pencere birleşimi kırpar", FrameCrop.Crop(dwm, X(93, 93, 1214, 914), new[] { X(102, 94, 1196, 32), X(102, 94, 1196, 904) }), X(102, 94, 1196, 904));
        Eq("başlık alt penceresi üstü korur", FrameCrop.Crop(dwm, dwm, new[] { X(101, 93, 1198, 32), X(101, 125, 1198, 873) }), X(101, 93, 1198, 905));
        Eq("tek kenarda 8 px sınırda kırpar", FrameCrop.Crop(dwm, X(108, 93, 1192, 907), noSib), X(108, 93, 1192, 907));
        Eq("9 px → beklenmeyen, efb", FrameCrop.Crop(dwm, X(109, 93, 1191, 907), noSib), dwm);
        Eq("yükleme: alt pencere küçük → efb", FrameCrop.Crop(dwm, dwm, new[] { X(400, 300, 200, 200) }), dwm);
        Eq("kesişim boş → efb", FrameCrop.Crop(dwm, X(5000, 0, 10, 10), noSib), dwm);
        // Insets of the Crop result measured from a wider outer rectangle (93,93,1307,1007):
        // 102-93, 94-93, 1307-1298 and 1007-998 give 9,1,9,9.
        Eq("ters (Move) tutarlılığı: paylar", Margins(X(93, 93, 1214, 914), FrameCrop.Crop(dwm, X(102, 94, 1196, 904), noSib)), "9,1,9,9");
        // ince kırpma
        Eq("Fotoğraflar: sol/sağ/alt 2 px kırpılır", FrameCrop.CropThin(X(805, 323, 1988, 1496), X(807, 323, 1984, 1494)), X(807, 323, 1984, 1494));
        Eq("Terminal: sol/sağ/alt 2 px kırpılır", FrameCrop.CropThin(X(488, 490, 2350, 1225), X(490, 490, 2346, 1223)), X(490, 490, 2346, 1223));
        Eq("ince: 1 px kırpılır", FrameCrop.CropThin(X(100, 100, 800, 600), X(101, 100, 798, 599)), X(101, 100, 798, 599));
        Eq("ince: pay yok → efb", FrameCrop.CropThin(X(100, 100, 800, 600), X(100, 100, 800, 600)), X(100, 100, 800, 600));
        Eq("ince: 3 px → efb", FrameCrop.CropThin(X(100, 100, 800, 600), X(103, 100, 794, 597)), X(100, 100, 800, 600));
        Eq("ince: üstte 7 px → efb", FrameCrop.CropThin(X(100, 100, 800, 600), X(102, 107, 796, 591)), X(100, 100, 800, 600));
        Eq("ince: istemci efb'den geniş → efb", FrameCrop.CropThin(X(100, 100, 800, 600), X(93, 93, 814, 614)), X(100, 100, 800, 600));
        Eq("ince: kesişim boş → efb", FrameCrop.CropThin(X(100, 100, 800, 600), X(5000, 0, 10, 10)), X(100, 100, 800, 600));
        // ince kırpma + alt pencere birleşimi
        Eq("Terminal: köprü y+1 → üst 1 px kırpılır", FrameCrop.CropThin(X(488, 540, 2350, 1225), X(490, 540, 2346, 1223), new[] { X(1124, 541, 1712, 80), X(490, 541, 2346, 1222) }), X(490, 541, 2346, 1222));
        Eq("Terminal: DRAG_BAR boş, köprü y+1", FrameCrop.CropThin(X(47, 99, 2350, 1225), X(49, 99, 2346, 1223), new[] { X(49, 100, 2346, 1222) }), X(49, 100, 2346, 1222));
        // The child bounding box (859,356,3533,1855) lies outside the client on the right and
        // bottom, so the intersection equals the first-stage result.
        Eq("Fotoğraflar: köprü istemciden geniş → değişmez", FrameCrop.CropThin(X(857, 356, 1885, 1419), X(859, 356, 1881, 1417), new[] { X(859, 356, 1881, 96), X(2452, 356, 288, 96), X(859, 356, 2674, 1499) }), X(859, 356, 1881, 1417));
        Eq("ince+alt: alt pencere çok küçük → yalnız istemci", FrameCrop.CropThin(X(100, 100, 800, 600), X(101, 100, 798, 599), new[] { X(300, 300, 100, 100) }), X(101, 100, 798, 599));
        Eq("ince+alt: alt pencere yok → CropThin", FrameCrop.CropThin(X(100, 100, 800, 600), X(101, 100, 798, 599), noSib), X(101, 100, 798, 599));
        // Terminal üst kenarı
        Eq("Terminal üst: köprü y+1 → efb+2", FrameCrop.TerminalTop(X(194, 246, 2350, 1225), X(196, 247, 2346, 1222)), X(196, 248, 2346, 1221));
        Eq("Terminal üst: kırpma yok → efb+2", FrameCrop.TerminalTop(X(100, 100, 800, 600), X(100, 100, 800, 600)), X(100, 102, 800, 598));
        Eq("Terminal üst: zaten 2 px → aynen", FrameCrop.TerminalTop(X(100, 100, 800, 600), X(100, 102, 800, 598)), X(100, 102, 800, 598));
        // efb.T + 2 = 102 and the client bottom is 103, which leaves 1 px, under the 2 px minimum,
        // so the client is kept.
        Eq("Terminal üst: çok alçak → aynen", FrameCrop.TerminalTop(X(100, 100, 800, 3), X(100, 101, 800, 2)), X(100, 101, 800, 2));
        // büyütülmüş pencere
        Eq("büyütülmüş Not Defteri: üst 13 px kırpılır", FrameCrop.Zoomed(new R(-13, 37, 1813, 2099), new R(0, 37, 1801, 2087)), new R(0, 50, 1800, 2086));
        Eq("büyütülmüş cmd: efb zaten doğru", FrameCrop.Zoomed(new R(-13, -13, 3613, 2167), new R(0, 0, 3600, 2154)), new R(0, 0, 3600, 2154));
        Eq("ekran 2'ye taşınmış büyütülmüş pencere", FrameCrop.Zoomed(new R(1787, 37, 3613, 2099), new R(1800, 37, 3601, 2087)), new R(1800, 50, 3600, 2086));
        Eq("pay yok → efb", FrameCrop.Zoomed(new R(0, 50, 1800, 2086), new R(0, 50, 1800, 2086)), new R(0, 50, 1800, 2086));
        // p = 100 exceeds ZoomMax, so the client is returned as given.
        Eq("beklenmeyen büyük pay → efb", FrameCrop.Zoomed(new R(-100, -100, 1900, 2200), new R(0, 0, 1800, 2100)), new R(0, 0, 1800, 2100));
        Console.WriteLine($"selftest-frame: {n - fail}/{n} ok");
        // The return value is 0 when every check passes and 1 otherwise, usable as a process exit
        // code.
        return fail == 0 ? 0 : 1;
    }
    /// <summary>
    /// Returns the left, top, right and bottom insets of i inside o as "L,T,R,B". A negative value
    /// means i extends past o on that side.
    /// </summary>
    private static string Margins(R o, R i) => $"{i.L - o.L},{i.T - o.T},{o.Rt - i.Rt},{o.B - i.B}";
}

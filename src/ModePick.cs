namespace VmctlAgent;

/// <summary>
/// Çözünürlük seçimi — saf fonksiyon, mantığı test edebilmek için ayrı.
/// Kriter: yalnız istemci penceresine sığan modlar; tam eşleşme, yoksa oranı
/// koruyan en büyük mod, yoksa en büyük sığan mod; mevcut bpp (yoksa hepsi),
/// eşitlikte mevcut hz.
/// </summary>
internal static class ModePick
{
    /// <summary>
    /// W and H are in pixels, Bpp is bits per pixel and Hz is the refresh rate.
    /// </summary>
    public readonly record struct Mode(int W, int H, int Bpp, int Hz);

    /// <summary>
    /// Oran toleransı %1 — kesin sayı eşleşmesi 1366x768 gibi modları dışarıda
    /// bırakırdı. Test: 1366x768 ve 1360x768, 1920x1080 ile eşleşir; 1440x1080 eşleşmez.
    /// </summary>
    public static bool SameAspect(int w, int h, int cw, int ch) =>
        w > 0 && h > 0 && cw > 0 && ch > 0 &&
        System.Math.Abs((long)w * ch - (long)h * cw) * 100 <= (long)h * cw;

    /// <summary>
    /// Returns the index of the chosen mode, or -1 when the list is empty or no mode fits inside cw
    /// x ch.
    /// </summary>
    public static int Pick(IReadOnlyList<Mode> modes, int cw, int ch, int curBpp, int curHz)
    {
        bool anyCur = false;
        // If no mode has the current bpp, the bpp filter is dropped entirely rather than returning
        // -1.
        foreach (Mode m in modes)
            if (m.Bpp == curBpp) { anyCur = true; break; }
        int best = -1, bestRank = -1;
        long bestArea = -1, bestDet = long.MaxValue;
        for (int i = 0; i < modes.Count; i++)
        {
            Mode m = modes[i];
            if ((!anyCur || m.Bpp == curBpp) && m.W > 0 && m.H > 0 && m.W <= cw && m.H <= ch)
            {
                // Önce tam eşleşme, sonra aynı oran; eşitlikte alan, oran sapması, hız.
                int rank = m.W == cw && m.H == ch ? 2 : SameAspect(m.W, m.H, cw, ch) ? 1 : 0;
                long area = (long)m.W * m.H;
                // det is the aspect deviation in parts per million of h*cw. Max(1, ...) guards
                // against division by zero, although filtered modes always have H > 0.
                long det = System.Math.Abs((long)m.W * ch - (long)m.H * cw) * 1_000_000 / System.Math.Max(1L, (long)m.H * cw);
                // Comparison order is rank, then larger area, then smaller deviation, then a mode
                // at the current refresh rate replacing one that is not. With equal keys the
                // earlier index is kept.
                if (rank > bestRank || (rank == bestRank && (area > bestArea || (area == bestArea && (det < bestDet || (det == bestDet && best >= 0 && m.Hz == curHz && modes[best].Hz != curHz))))))
                { best = i; bestRank = rank; bestArea = area; bestDet = det; }
            }
        }
        return best;
    }

    public static string Describe(IReadOnlyList<Mode> m) => string.Join(' ', m.Select(x => $"{x.W}x{x.H}x{x.Bpp}@{x.Hz}").Distinct());

    /// <summary>Deterministik öz sınama — donanım gerekmez.</summary>
    public static int SelfTest()
    {
        // Expected results in the cases below are indexes into these arrays, so reordering an
        // array breaks the tests.
        var linux = new[] { No(640, 480), No(800, 600), No(1024, 768), No(1280, 720), No(1280, 1024), No(1440, 1080), No(1600, 900), No(1920, 1080) };
        var aspect = new[] { No(640, 480), No(1024, 768), No(1280, 720), No(1440, 1080), No(1600, 900) };
        // Index 2 differs from index 3 only by 30 Hz, which tests the tie-break on the current
        // refresh rate.
        var win = new[] { No(1920, 1080, 16), No(1600, 900), No(1920, 1080, 32, 30), No(1920, 1080) };
        (string n, Mode[] m, int cw, int ch, int bpp, int hz, int expect)[] cases =
        {
            ("tam 1920x1080", linux, 1920, 1080, 32, 60, 7),
            ("tam 1440x1080", linux, 1440, 1080, 32, 60, 5),
            ("oran 16:9 > 4:3", aspect, 1920, 1080, 32, 60, 4),
            ("oran 16:10 yok -> en büyük sığan", linux, 1680, 1050, 32, 60, 6),
            ("2560x1440 -> 1920x1080 (oran)", linux, 2560, 1440, 32, 60, 7),
            ("4:3 pencere 1600x1200 -> 1440x1080", linux, 1600, 1200, 32, 60, 5),
            ("küçük 700x500 -> 640x480", linux, 700, 500, 32, 60, 0),
            ("hiçbiri sığmaz", linux, 600, 400, 32, 60, -1),
            ("geçerli bpp + hız", win, 1920, 1080, 32, 60, 3),
            ("bpp yoksa hepsi", new[] { No(1024, 768, 16), No(1280, 720, 16) }, 1920, 1080, 32, 60, 1),
            ("boş liste", System.Array.Empty<Mode>(), 1920, 1080, 32, 60, -1),
        };
        int fail = 0;
        foreach (var c in cases)
        {
            int got = Pick(c.m, c.cw, c.ch, c.bpp, c.hz);
            bool ok = got == c.expect;
            if (!ok) fail++;
            System.Console.WriteLine($"{(ok ? "ok  " : "FAIL")} {c.n}: {c.cw}x{c.ch} -> {(got >= 0 ? $"{c.m[got].W}x{c.m[got].H}" : "yok")} (beklenen #{c.expect}, gelen #{got})");
        }
        bool aspectOk = SameAspect(1366, 768, 1920, 1080) && SameAspect(1360, 768, 1920, 1080) && !SameAspect(1440, 1080, 1920, 1080);
        if (!aspectOk) { fail++; System.Console.WriteLine("FAIL SameAspect"); } else System.Console.WriteLine("ok   SameAspect");
        // The count adds 1 for the SameAspect check alongside the table cases.
        System.Console.WriteLine(fail == 0 ? $"MODES OK ({cases.Length + 1})" : $"MODES BASARISIZ ({fail})");
        // The result is usable as a process exit code: 0 when every case passes, 1 otherwise.
        return fail == 0 ? 0 : 1;
    }

    internal static Mode No(int w, int h, int b = 32, int hz = 60) => new(w, h, b, hz);
}

/*
 * Sets the guest's primary display to the listed mode that best fits a requested size. It reads
 * the current mode, enumerates the driver's modes, and lets ModePick choose an index into that
 * list. The chosen mode is applied only when its size differs from the current one, and the mode
 * list is logged once per process.
 */
namespace VmctlAgent;
using static Native;

// Konuk ana ekran kipi: istenen boyuta en uygun kip ModePick ile seçilip uygulanır.
static class Display
{
    static bool modesLogged;        // kip listesi bir kez günlüğe yazılır

    public static void Apply(int width, int height)
    {
        // Requests outside 320x200 to 16384x16384 are ignored without a log line; for example,
        // 300x700 returns here.
        if (width < 320 || height < 200 || width > 16384 || height > 16384) return;

        var cur = New();
        if (!EnumDisplaySettingsW(null, -1, ref cur))
        {
            Log.Write("[ekran] gecerli kip okunamadi");
            return;
        }

        var all = new List<DEVMODEW>();
        var d = New();
        // Enumeration stops at the first failed index or after 4096 entries. d is reset with New
        // after each step, so every call gets a fresh structure with dmSize set.
        for (int i = 0; i < 4096 && EnumDisplaySettingsW(null, i, ref d); i++, d = New())
            all.Add(d);
        var probe = all.Select(m => new ModePick.Mode((int)m.dmPelsWidth, (int)m.dmPelsHeight,
            (int)m.dmBitsPerPel, (int)m.dmDisplayFrequency)).ToList();
        if (!modesLogged)
        {
            modesLogged = true;
            Log.Write($"[ekran] gecerli {cur.dmPelsWidth}x{cur.dmPelsHeight}x{cur.dmBitsPerPel}@{cur.dmDisplayFrequency}; {probe.Count} kip: " + ModePick.Describe(probe));
        }

        // Zaten istenen boyutsa değiştirme.
        if (cur.dmPelsWidth == width && cur.dmPelsHeight == height)
        {
            Log.Write($"[ekran] istek {width}x{height}: zaten gecerli");
            return;
        }

        // probe is built from all in the same order, so the returned index selects the matching
        // raw entry in all.
        var idx = ModePick.Pick(probe, width, height, (int)cur.dmBitsPerPel, (int)cur.dmDisplayFrequency);
        if (idx < 0)
        {
            Log.Write($"[ekran] {width}x{height} icin uygun kip yok");
            return;
        }

        var chosen = all[idx];
        if (chosen.dmPelsWidth == cur.dmPelsWidth && chosen.dmPelsHeight == cur.dmPelsHeight)
        {
            Log.Write($"[ekran] istek {width}x{height} -> {chosen.dmPelsWidth}x{chosen.dmPelsHeight} (degisiklik yok)");
            return;
        }

        // Only size and colour depth are marked as valid, so the chosen entry's refresh rate is
        // not requested.
        chosen.dmFields = DM_PELSWIDTH | DM_PELSHEIGHT | DM_BITSPERPEL;
        var rc = ChangeDisplaySettingsExW(null, ref chosen, IntPtr.Zero, CDS_UPDATEREGISTRY, IntPtr.Zero);
        if (rc != DISP_CHANGE_SUCCESSFUL && rc != -3 /* DISP_CHANGE_NOTUPDATED */)
            rc = ChangeDisplaySettingsExW(null, ref chosen, IntPtr.Zero, 0, IntPtr.Zero);
        Log.Write($"[ekran] istek {width}x{height} -> {chosen.dmPelsWidth}x{chosen.dmPelsHeight} sonuc {rc}");
    }

    static unsafe DEVMODEW New() => new() { dmSize = (ushort)sizeof(DEVMODEW) };
}

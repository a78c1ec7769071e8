/*
 * Builds the list of file extensions each launchable app can open, and renders shell icons as PNG
 * bytes. FillExtensions scans the registry once through ScanExeAssociations, which merges two
 * sources into one map keyed by executable file name and resolves ProgIds through OpenCommandExe
 * and its static cache. Apps with no exe match but a package family and moniker fall back to
 * PackageExtensions. BigIcon asks the shell item's image factory for a bitmap, copies its pixels
 * out through GDI and passes them to Unpremultiply before PNG encoding.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace VmctlAgent;

/// <summary>Uygulamaların desteklediği dosya uzantıları.</summary>
static class AppDetails
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern int SHCreateItemFromParsingName(string p, nint bc, ref Guid riid, out nint item);
    [DllImport("gdi32.dll")] static extern int GetObjectW(nint h, int c, out BITMAP bm);
    [DllImport("gdi32.dll")] static extern unsafe int GetDIBits(nint dc, nint bmp, uint s, uint l, byte* bits, byte* bi, uint usage);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint h);
    [DllImport("user32.dll")] static extern nint GetDC(nint w);
    [DllImport("user32.dll")] static extern int ReleaseDC(nint w, nint dc);

    /// <summary>HKCR\Applications'dan ve RegisteredApplications'tan tüm .exe uygulamaları + SupportedTypes.</summary>
    public static Dictionary<string, HashSet<string>> ScanExeAssociations()
    {
        // Keyed case-insensitively, so "Foo.EXE" from one source and "foo.exe" from another merge
        // into one set.
        var map = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        // The first source has its own try, so a failure here still lets the
        // RegisteredApplications pass run.
        try
        {
            using var apps = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("Applications");
            if (apps != null)
            {
                foreach (var exe in apps.GetSubKeyNames())
                {
                    if (!exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) continue;
                    // Each value name under Applications\<name>.exe\SupportedTypes is an
                    // extension; an exe without that subkey contributes nothing.
                    using var exts = apps.OpenSubKey(exe + "\\SupportedTypes");
                    if (exts == null) continue;
                    foreach (var e in exts.GetValueNames()) Add(exe, e, ref map);
                }
            }
        }
        catch (Exception e) { Log.Write("[apps] SupportedTypes: " + e.Message); }
        // Machine-wide and per-user registrations are both read, each under its own try, so one
        // failing hive does not drop the other's results.
        foreach (var hive in new[] { Microsoft.Win32.Registry.LocalMachine, Microsoft.Win32.Registry.CurrentUser })
        {
            try
            {
                using var reg = hive.OpenSubKey("Software\\RegisteredApplications");
                if (reg == null) continue;
                foreach (var n in reg.GetValueNames())
                {
                    if (reg.GetValue(n) is not string caps) continue;
                    // The value data is a capabilities key path relative to the same hive; a
                    // leading backslash is trimmed so OpenSubKey gets a relative path.
                    using var fa = hive.OpenSubKey(caps.TrimStart('\\') + "\\FileAssociations");
                    if (fa == null) continue;
                    foreach (var ext in fa.GetValueNames())
                    {
                        // Each FileAssociations value maps an extension to a ProgId, which is
                        // turned into an exe name through its open command.
                        if (fa.GetValue(ext) is not string type || type.Length == 0) continue;
                        var exe = OpenCommandExe(type);
                        if (exe != null) Add(exe, ext, ref map);
                    }
                }
            }
            catch (Exception e) { Log.Write("[apps] RegisteredApplications: " + e.Message); }
        }
        return map;
    }

    /// <summary>ProgId → open komutundaki .exe (bir kez çözülür, önbelleğe alınır).</summary>
    static readonly Dictionary<string, string?> progIdExe = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Failures and commands that do not name an exe are cached as null too, so each ProgId hits
    /// the registry only once per process.
    /// </summary>
    static string? OpenCommandExe(string progId)
    {
        if (progIdExe.TryGetValue(progId, out var cached)) return cached;
        string? exe = null;
        try
        {
            using var cmd = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(progId + "\\shell\\open\\command");
            if (cmd?.GetValue(null) is string command)
            {
                command = command.Trim();
                // Takes the program part of the command: the text inside the first pair of quotes
                // when quoted, else everything before the first space, then expands %VAR%
                // references. Example: "C:\App\x.exe" "%1" gives C:\App\x.exe and the name x.exe;
                // with no closing quote, IndexOf returns -1 and Math.Max turns the length into 0,
                // giving an empty name.
                var first = Environment.ExpandEnvironmentVariables(command.StartsWith('"') ? command.Substring(1, Math.Max(0, command.IndexOf('"', 1) - 1)) : command.Split(' ', 2)[0]);
                var name = Path.GetFileName(first);
                if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && AppExts.CommandMentions(command, name)) exe = name;
            }
        }
        catch { }
        progIdExe[progId] = exe;
        return exe;
    }

    /// <summary>
    /// Extensions go through AppExts.Clean and are dropped when it returns null; each exe keeps at
    /// most 96 entries, and later ones are ignored once its set is full.
    /// </summary>
    static void Add(string exe, string ext, ref Dictionary<string, HashSet<string>> map)
    {
        var e = AppExts.Clean(ext);
        if (e == null) return;
        if (!map.TryGetValue(exe, out var set)) map[exe] = set = new HashSet<string>(StringComparer.Ordinal);
        if (set.Count < 96) set.Add(e);
    }

    /// <summary>Paketli uygulamalar (AppModel\Repository\Packages) — .pptx, .lnk vb. SupportedTypes'ta yer almaz.</summary>
    public static IEnumerable<string> PackageExtensions(string family, string appid)
    {
        var found = new List<string>();
        try
        {
            // Only the current user's package repository is searched.
            using var pkgs = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Classes\\Local Settings\\Software\\Microsoft\\Windows\\CurrentVersion\\AppModel\\Repository\\Packages");
            if (pkgs == null) return found;
            foreach (var full in pkgs.GetSubKeyNames())
            {
                // Subkeys are full package names; names outside the requested family are skipped,
                // and every matching version contributes, so duplicates are left to the caller's
                // normalization.
                if (!AppExts.FullNameInFamily(full, family)) continue;
                using var ext = pkgs.OpenSubKey(full + "\\" + appid + "\\Capabilities\\FileAssociations");
                if (ext != null) found.AddRange(ext.GetValueNames());
            }
        }
        catch (Exception e) { Log.Write("[apps] AppModel: " + e.Message); }
        return found;
    }

    /// <summary>Her uygulamanın desteklediği uzantılar.</summary>
    public static void FillExtensions(AppInfo[] a)
    {
        // The registry is scanned once for the whole array, not once per app.
        var map = ScanExeAssociations();
        foreach (var info in a)
        {
            try
            {
                var (exe, family, moniker) = AppExts.Split(info.Target);
                var ext = Array.Empty<string>().AsEnumerable();
                // An exe match wins; the package lookup is tried only when the exe is absent from
                // the map.
                if (exe != null && map.TryGetValue(exe, out var set)) ext = set;
                else if (family != null && moniker != null) ext = PackageExtensions(family, moniker);
                var norm = AppExts.Normalize(ext);
                // An empty result is stored as null; an exception for one app leaves its Exts
                // unchanged and the loop continues.
                info.Exts = norm.Length > 0 ? norm : null;
            }
            catch { }
        }
    }

    /// <summary>Kabuk öğesinden (exe yolu ya da shell:AppsFolder\kimlik) istenen boyutta simge → PNG; alınamazsa null.</summary>
    public static unsafe byte[]? BigIcon(string target, int size)
    {
        // Apps.BigIcon clamps the same way when it reports the size.
        size = Math.Clamp(size, 16, 256);
        var iid = new Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"); // IShellItemImageFactory
        // A nonzero HRESULT or a null pointer means no image factory; nothing has been acquired
        // yet, so nothing needs releasing.
        if (SHCreateItemFromParsingName(target, 0, ref iid, out var factory) != 0 || factory == 0) return null;
        // The first pointer-sized field of a COM object is its vtable, and methods are called by
        // slot index.
        var vt = *(nint**)factory;
        nint bmp = 0;
        try
        {
            // IUnknown'dan sonraki ilk yöntem GetImage(SIZE, SIIGBF, HBITMAP*); 0x4 = SIIGBF_ICONONLY
            var hr = ((delegate* unmanaged[Stdcall]<nint, SIZE, uint, nint*, int>)vt[3])(factory, new SIZE { cx = size, cy = size }, 0x4, &bmp);
            if (hr != 0 || bmp == 0 || GetObjectW(bmp, sizeof(BITMAP), out var bm) == 0) return null;
            // Simge istenenden küçük olabilir; gerçek boyut bitmap'ten alınır
            int w = bm.bmWidth, h = Math.Abs(bm.bmHeight);
            if (w <= 0 || h <= 0) return null;
            // Four bytes per pixel; a 32-bit uncompressed DIB is laid out in memory as B, G, R, A.
            var bgra = new byte[w * h * 4];
            // The header is built in stack memory and passed to GetDIBits as a raw BITMAPINFO
            // pointer, with biCompression left at zero (uncompressed RGB).
            var bi = stackalloc byte[sizeof(BITMAPINFOHEADER) + 16];
            // Negatif yükseklik: üst satır önce
            *(BITMAPINFOHEADER*)bi = new BITMAPINFOHEADER { biSize = (uint)sizeof(BITMAPINFOHEADER), biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32 };
            var dc = GetDC(0);
            int lines;
            // Usage 0 is DIB_RGB_COLORS; the return value is the number of scan lines copied, and
            // anything short of h yields null.
            fixed (byte* p = bgra) lines = GetDIBits(dc, bmp, 0, (uint)h, p, bi, 0);
            ReleaseDC(0, dc);
            return lines == h ? Png.Encode(Unpremultiply(bgra, w * h), w, h) : null;
        }
        finally
        {
            // Runs on every exit, including the early null returns, so the bitmap and the factory
            // reference are never leaked.
            if (bmp != 0) DeleteObject(bmp);
            ((delegate* unmanaged[Stdcall]<nint, uint>)vt[2])(factory); // Release
        }
    }

    /// <summary>Sıcak renk, alfa premultiplied (SHGetImageList iconu): renk alfayla çarpılmış. Mac ARGB renkleri olduğu gibi alfayla çarpar — renkler solar. Düzelt; çıktı RGBA sırasındadır.</summary>
    internal static byte[] Unpremultiply(byte[] bgra, int n)
    {
        // Example: a premultiplied pixel with B=G=R=64 and alpha 128 becomes 64*255/128 = 127 in
        // each channel, written out as R, G, B, A = 127, 127, 127, 128.
        var o = new byte[n * 4];
        var anyAlpha = false;
        // If every pixel has alpha zero, the bitmap is treated as having no alpha channel, so all
        // pixels become opaque instead of invisible.
        for (var i = 0; i < n && !anyAlpha; i++) if (bgra[i * 4 + 3] != 0) anyAlpha = true;
        for (var i = 0; i < n; i++)
        {
            int b = bgra[i * 4], g = bgra[i * 4 + 1], r = bgra[i * 4 + 2], a = anyAlpha ? bgra[i * 4 + 3] : 255;
            // Alpha 0 would divide by zero, and alpha 255 leaves colors unchanged, so both skip
            // the division.
            if (a > 0 && a < 255)
            {
                // Math.Min caps channels where the color exceeds alpha, which a premultiplied
                // value cannot legitimately do.
                b = Math.Min(255, b * 255 / a);
                g = Math.Min(255, g * 255 / a);
                r = Math.Min(255, r * 255 / a);
            }
            // Blue and red swap places here, turning B, G, R input into R, G, B output.
            o[i * 4] = (byte)r; o[i * 4 + 1] = (byte)g; o[i * 4 + 2] = (byte)b; o[i * 4 + 3] = (byte)a;
        }
        return o;
    }

    struct BITMAP { public int bmType, bmWidth, bmHeight, bmWidthBytes; public ushort bmPlanes, bmBitsPixel; public nint bmBits; }
    struct BITMAPINFOHEADER { public uint biSize; public int biWidth, biHeight; public ushort biPlanes, biBitCount; public uint biCompression, biSizeImage; public int biXPelsPerMeter, biYPelsPerMeter; public uint biClrUsed, biClrImportant; }
    struct SIZE { public int cx, cy; }
}

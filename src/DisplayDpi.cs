/*
 * Reads and sets the primary display's per-user scale through DisplayConfig device-info requests.
 * Apply reads any stored relative value from the registry and the current [min, cur, max] through
 * Read. It then either moves to the requested percent, saving the pre-change value once, or
 * restores the stored value and deletes it after success. Read and Write build their request
 * header through PrimarySource, which takes the adapter and source id from the first path that
 * QueryDisplayConfig returns.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace VmctlAgent;

// Birincil ekranin kullanici basina olcegi, belgelenmemis DisplayConfig
// istekleriyle okunur/yazilir (-3 okuma, -4 yazma). Degerler onerilen olcege
// gore goreli adimdir; Windows'un verdigi [min, max] araliginda kalir.
static class DisplayDpi
{
    [StructLayout(LayoutKind.Sequential)]
    struct Header
    {
        public int type;     // -3 okuma, -4 yazma
        /// <summary>
        /// Byte size of the whole request struct, taken from Marshal.SizeOf so it matches the
        /// layout passed in.
        /// </summary>
        public uint size;
        public uint adapterLow;
        public int adapterHigh;
        public uint id;
    }
    [StructLayout(LayoutKind.Sequential)]
    struct GetScale
    {
        public Header h;
        /// <summary>
        /// Each value is a step offset from the recommended scale; with min -4 the recommended step
        /// is index 4 of DpiMath.Steps, which is 200%.
        /// </summary>
        public int minRel, curRel, maxRel;
    }
    [StructLayout(LayoutKind.Sequential)]
    struct SetScale
    {
        public Header h;
        public int rel;
    }

    [DllImport("user32.dll")] static extern int GetDisplayConfigBufferSizes(uint flags, out uint pathCount, out uint modeCount);
    [DllImport("user32.dll")] static extern int QueryDisplayConfig(uint flags, ref uint pathCount, byte[] paths, ref uint modeCount, byte[] modes, nint topology);
    [DllImport("user32.dll")] static extern int DisplayConfigGetDeviceInfo(ref GetScale request);
    [DllImport("user32.dll")] static extern int DisplayConfigSetDeviceInfo(ref SetScale request);

    // Ilk etkin yolun kaynagi. Tampon yetmezse (122) en fazla uc kez denenir.
    static Header? PrimarySource(int type, uint size)
    {
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // Sizes are queried again on every attempt, so a retry after 122 allocates buffers for
            // the new counts.
            if (GetDisplayConfigBufferSizes(2, out var paths, out var modes) != 0 || paths == 0) return null;
            var p = new byte[paths * 72]; // DISPLAYCONFIG_PATH_INFO
            var m = new byte[modes * 64]; // DISPLAYCONFIG_MODE_INFO
            var e = QueryDisplayConfig(2, ref paths, p, ref modes, m, 0);
            if (e == 122) continue;
            if (e != 0 || paths == 0) return null;
            // The first 12 bytes of the first path record hold the adapter id halves and the
            // source id.
            return new Header { type = type, size = size, adapterLow = BitConverter.ToUInt32(p, 0), adapterHigh = BitConverter.ToInt32(p, 4), id = BitConverter.ToUInt32(p, 8) };
        }
        return null;
    }

    static (int min, int cur, int max)? Read()
    {
        if (PrimarySource(-3, (uint)Marshal.SizeOf<GetScale>()) is not { } h) return null;
        var r = new GetScale { h = h };
        var err = DisplayConfigGetDeviceInfo(ref r);
        if (err != 0) { Log.Write($"[dpi] okunamadi ({err})"); return null; }
        return (r.minRel, r.curRel, r.maxRel);
    }

    static bool Write(int rel)
    {
        if (PrimarySource(-4, (uint)Marshal.SizeOf<SetScale>()) is not { } h) return false;
        var r = new SetScale { h = h, rel = rel };
        var err = DisplayConfigSetDeviceInfo(ref r);
        if (err != 0) Log.Write($"[dpi] yazilamadi ({err})");
        return err == 0;
    }

    // percent: istenen Windows olcegi; null iken kayitli deger varsa
    // (HKCU\Software\vmctl\DpiRel) ona geri donulur. Kaydedilen deger,
    // ilk degisiklikten once gorulen olcektir.
    public static void Apply(int? percent)
    {
        try
        {
            int? stored = null;
            using (var k = Registry.CurrentUser.OpenSubKey("Software\\vmctl")) if (k?.GetValue("DpiRel") is int v) stored = v;
            if (percent == null && stored == null) return;        // hic talimat, hic yadigar
            // If the current scale cannot be read, nothing is saved or changed.
            if (Read() is not (var min, var cur, var max)) return;
            if (percent is { } p)
            {
                var target = DpiMath.RelFor(p, min, max);
                // Saving only when nothing is stored keeps the scale from before the first change
                // across repeated calls, even when no write follows.
                if (stored == null) Save(cur);                     // ilk degisiklikten once asil olcegi sakla
                // Example: with min -4, cur 0 and a request of 160, RelFor returns -2, so
                // Write(-2) runs and the log shows 200 -> 150.
                if (target == cur) { Log.Write($"[dpi] zaten %{DpiMath.Percent(cur, min)}"); return; }
                var ok = Write(target);
                Log.Write($"[dpi] %{DpiMath.Percent(cur, min)} -> %{DpiMath.Percent(target, min)} (istek %{p}, onerilen %{DpiMath.Percent(0, min)}) {(ok ? "tamam" : "basarisiz")}");
            }
            else
            {
                // The stored value is clamped to the range read now.
                var target = Math.Clamp(stored!.Value, min, max);
                // Short-circuit: no write is made when the scale already matches.
                var ok = target == cur || Write(target);
                Log.Write($"[dpi] ozgun olcek geri yuklendi %{DpiMath.Percent(target, min)} {(ok ? "tamam" : "basarisiz")}");
                // The value is deleted only on success, so a failed restore is tried again on a
                // later call with null.
                if (ok) Save(null);
            }
        }
        catch (Exception ex) { Log.Write("[dpi] " + ex.Message); }
    }
    /// <summary>
    /// A null value deletes DpiRel, and an absent value is ignored. Errors are swallowed so a
    /// failed save does not stop Apply.
    /// </summary>
    static void Save(int? rel)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey("Software\\vmctl");
            if (rel is { } v) k.SetValue("DpiRel", v, Microsoft.Win32.RegistryValueKind.DWord);
            else k.DeleteValue("DpiRel", false);
        }
        catch { }
    }
}

/*
 * Redirects a fixed set of Windows user folders to same-named folders under a share on drive Z:
 * through shell32's known-folder calls, and puts them back later. `Plan` is a side-effect-free
 * decision step that gets filesystem and registry checks as callbacks. `Apply` feeds it live
 * checks, carries out each action, and records the original paths as "Orig.<Wire>" values under
 * one HKCU key. `LogonCheck` restores any folder whose current target has vanished, and
 * `PinQuickAccessOnce` runs a one-shot PowerShell script. `Apply` and `LogonCheck` share that
 * registry key and serialise on one lock; `PinQuickAccessOnce` only uses its own flag there.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace VmctlAgent;

// vmctl:shared-profile — Windows'un kendi bilinen-klasor yonlendirmesi (SHSetKnownFolderPath):
// kullanici klasorleri Z: paylasimindaki mac klasorlerine yonlendirilir; orijinal yollar
// kayit defterinde saklanir ve gerektiginde geri alinir.

internal static class SharedProfile
{
    /// <summary>
    /// `Wire` is the lowercase key that is matched against the capable list and forms the
    /// "Orig.&lt;Wire&gt;" registry name; `MacName` is the subfolder name under the share; `Id` is
    /// what shell32 is asked about.
    /// </summary>
    public sealed record Folder(string Wire, string MacName, Guid Id);

    /// <summary>
    /// `Keep` means touch nothing; `Restore` needs a saved original to act on.
    /// </summary>
    public enum Act { Redirect, Restore, Keep }

    public static readonly Folder[] Folders =
    {
        new("desktop", "Desktop", new Guid("B4BFCC3A-DB2C-424C-B029-7FE99A87C641")),
        new("documents", "Documents", new Guid("FDD39AD0-238F-46AF-ADB4-6C85480369C7")),
        new("downloads", "Downloads", new Guid("374DE290-123F-4565-9164-39C4925E467B")),
        new("pictures", "Pictures", new Guid("33E28130-4E1E-4676-835A-98395C3BC3BB")),
        new("music", "Music", new Guid("4BD8D571-6D19-48D3-BE97-422220080E43")),
        new("movies", "Movies", new Guid("18989B1D-99B5-455B-841C-AB7C74E4DDFC")),
    };

    /// <summary>
    /// Serialises `Apply` and `LogonCheck` so both never read and write the saved originals at the
    /// same time.
    /// </summary>
    private static readonly object Gate = new();

    // Karar SAF: girdi (acik klasorler, paylasim adi, mevcut kayitlar, Z:'de ne var) -> plan.
    // Dosya sistemi ve kayit sorgulari geri cagirimlarla verilir.
    public static List<(Folder F, Act A, string Dest)> Plan(
        bool enabled,
        string share,
        IEnumerable<string> capableMacs,
        bool zPresent,
        Func<string, bool> dirExists,
        Func<string, bool> haveSaved,
        string shareRoot = "Z:")
    {
        // Names are lowercased so "Desktop" in the capable list still matches wire "desktop"; a
        // null list counts as empty.
        var capable = new HashSet<string>((capableMacs ?? Array.Empty<string>()).Select(w => w.ToLowerInvariant()));
        bool valid = ValidShare(share);
        var plan = new List<(Folder F, Act A, string Dest)>();
        foreach (var f in Folders)
        {
            // With no Z: every folder is kept, even ones with a saved original, so nothing is
            // restored while the share is merely unmounted.
            if (!zPresent) { plan.Add((f, Act.Keep, null)); continue; }
            // An invalid share name or disabled feature sends every folder down the
            // restore-or-keep branch below.
            if (enabled && valid && capable.Contains(f.Wire))
            {
                // hedef klasor paylasimda varsa yonlendir; yoksa kayitli orijinal varsa geri al,
                // o da yoksa dokunma.
                string target = $"{shareRoot}\\{share}\\{f.MacName}";
                // Example: share "Home", desktop capable, Z:\Home\Desktop exists gives (desktop,
                // Redirect, "Z:\Home\Desktop"); if that directory is missing, desktop is restored
                // when an original is saved, otherwise kept.
                plan.Add(dirExists(target)
                    ? (f, Act.Redirect, target)
                    : (f, haveSaved(f.Wire) ? Act.Restore : Act.Keep, null));
                continue;
            }
            plan.Add((f, haveSaved(f.Wire) ? Act.Restore : Act.Keep, null));
        }
        return plan;
    }

    // paylasim adi: bos, cok uzun, "." / ".." ya da dosya adinda gecersiz karakter olamaz
    public static bool ValidShare(string s)
    {
        // Example: "Home" passes, while "a/b", "..", or a 256-character name fail.
        if (string.IsNullOrEmpty(s) || s.Length > 255 || s == "." || s == "..") return false;
        const string bad = "\\/:*?\"<>|\0";
        return s.IndexOfAny(bad.ToCharArray()) < 0;
    }

    /// <summary>
    /// Trailing backslashes are trimmed and case ignored, so "Z:\Home\Desktop\" equals
    /// "z:\home\desktop"; either side null gives false.
    /// </summary>
    public static bool SamePath(string path, string root)
        => path != null && root != null
           && string.Equals(path.TrimEnd('\\'), root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    private static string GetPath(Guid id)
    {
        // On a non-zero HRESULT the buffer is still freed and null is returned, which callers
        // treat as "no current path".
        if (SHGetKnownFolderPath(id, 0x4000, IntPtr.Zero, out var p) != 0) { Marshal.FreeCoTaskMem(p); return null; }
        try { return Marshal.PtrToStringUni(p); }
        finally { Marshal.FreeCoTaskMem(p); }
    }

    private static bool WaitMount(string shareRoot, int tries)
    {
        // Checks tries+1 times with a one-second sleep after each miss, so 45 tries can wait about
        // 46 seconds; an exception counts as not mounted.
        for (int i = 0; i <= tries; i++)
        {
            try { if (Directory.Exists(shareRoot)) return true; } catch { }
            Thread.Sleep(1000);
        }
        return false;
    }

    public static string Apply(bool enabled, string share, string[] capableMacs, int mountWaitTries = 45)
    {
        lock (Gate)
        {
            CoInitializeEx(IntPtr.Zero, 2); // COM bu thread'de baslatilmamis olabilir
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\vmctl\SharedProfile", true);
            // Saved originals are what make a later restore possible; with none saved and the
            // feature off there is nothing to undo.
            bool haveAny = Array.Exists(Folders, f => key.GetValue("Orig." + f.Wire) is string);
            if (!enabled && !haveAny) return "kapali (degisiklik yok)";
            // Only enabling waits for the mount; disabling goes straight to planning with Z:
            // assumed present.
            if (enabled && !WaitMount(@"Z:\", mountWaitTries))
            {
                Log.Write("[profil] Z: baglanmadi; hicbir sey degistirilmedi");
                return "Z: yok: degisiklik yok";
            }

            // A null share falls back to "Home"; the callbacks read live state, and directory
            // errors count as absent.
            var plan = Plan(enabled, share ?? "Home", capableMacs, true,
                p => { try { return Directory.Exists(p); } catch { return false; } },
                w => key.GetValue("Orig." + w) is string, "Z:");

            var outcomes = new List<string>();
            foreach (var (f, act, dest) in plan)
            {
                try
                {
                    if (act == Act.Redirect)
                    {
                        // Already pointing at the target counts as done, and the saved original is
                        // left alone.
                        var current = GetPath(f.Id);
                        if (SamePath(current, dest)) { outcomes.Add(f.Wire + "=ok"); continue; }
                        // The original is saved only once and never as a Z: path, so repeated
                        // redirects cannot overwrite the real local location.
                        if (key.GetValue("Orig." + f.Wire) is not string && current != null && !current.StartsWith(@"Z:\", StringComparison.OrdinalIgnoreCase))
                            key.SetValue("Orig." + f.Wire, current, RegistryValueKind.String);
                        var r = SHSetKnownFolderPath(f.Id, 0, IntPtr.Zero, dest);
                        Log.Write($"[profil] {f.Wire}: {current} -> {dest} (hr=0x{r:X8})");
                        outcomes.Add(r == 0 ? f.Wire + "=Mac" : $"{f.Wire}=hata{r:X8}");
                        // kabuga klasorun degistigini bildir
                        if (r == 0) SHChangeNotify(0x00001000, 0x1005, dest, IntPtr.Zero);
                    }
                    else if (act == Act.Restore)
                    {
                        // The value is reread here because the plan only knew it existed when the
                        // plan was built.
                        var orig = key.GetValue("Orig." + f.Wire) as string;
                        if (orig == null) continue;
                        var r = SHSetKnownFolderPath(f.Id, 0, IntPtr.Zero, orig);
                        Log.Write($"[profil] {f.Wire}: geri -> {orig} (hr=0x{r:X8})");
                        // The saved original is deleted only after a successful restore, so a
                        // failed one can be retried on a later run.
                        if (r == 0) {
                            key.DeleteValue("Orig." + f.Wire, false);
                            outcomes.Add(f.Wire + "=geri");
                        }
                        else outcomes.Add($"{f.Wire}=geri-hata{r:X8}");
                    }
                }
                catch (Exception ex)
                {
                    // Catching per folder lets one failing folder be reported as "<wire>=hata"
                    // while the rest still run.
                    Log.Write("[profil] " + f.Wire + ": " + ex.Message);
                    outcomes.Add(f.Wire + "=hata");
                }
            }
            // toplu bildirim: Explorer gorunumleri tazelensin
            SHChangeNotify(0x08000000, 0x1000, IntPtr.Zero, IntPtr.Zero);
            // Result is a space-joined list such as "desktop=Mac documents=geri".
            return outcomes.Count == 0 ? "degisiklik yok" : string.Join(" ", outcomes);
        }
    }

    // Acilis yedegi: oturum acilisinda, Z: varken, kayitli redirect hedefi artik yoksa geri al.
    // Z: yoksa DOKUNULMAZ.
    public static string LogonCheck(int mountWaitTries = 45)
    {
        lock (Gate)
        {
            CoInitializeEx(IntPtr.Zero, 2);
            // Opened rather than created, so a user who never redirected gets "kayit yok" without
            // an empty key appearing.
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\vmctl\SharedProfile", true);
            if (key == null || !Array.Exists(Folders, f => key.GetValue("Orig." + f.Wire) is string)) return "kayit yok";
            if (!WaitMount(@"Z:\", mountWaitTries))
            {
                Log.Write("[profil] acilis: Z: baglanmadi; dokunulmadi");
                return "Z: yok";
            }
            var acted = new List<string>();
            foreach (var f in Folders)
            {
                // Only folders with a saved original are examined; any existing target, on Z: or
                // not, is left as is.
                if (key.GetValue("Orig." + f.Wire) is not string orig) continue;
                var current = GetPath(f.Id);
                bool ok;
                try { ok = current != null && Directory.Exists(current); } catch { ok = false; }
                if (!ok)
                {
                    var r = SHSetKnownFolderPath(f.Id, 0, IntPtr.Zero, orig);
                    Log.Write($"[profil] acilis: {f.Wire} hedefi yok ({current}); geri -> {orig} (hr=0x{r:X8})");
                    if (r == 0) { key.DeleteValue("Orig." + f.Wire, false); acted.Add(f.Wire + "=geri"); }
                }
            }
            // Explorer is notified only if at least one folder was actually restored.
            if (acted.Count > 0) SHChangeNotify(0x08000000, 0x1000, IntPtr.Zero, IntPtr.Zero);
            return acted.Count == 0 ? "tamam" : string.Join(" ", acted);
        }
    }

    // Bir kerelik, en iyi caba: Z: kokunu Quick Access'e sabitle.
    public static void PinQuickAccessOnce()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\vmctl\SharedProfile", true);
            // The flag is set only after success or "already pinned", so timeouts and errors leave
            // it unset and pinning is attempted again next call.
            if (key.GetValue("QuickAccessPinned") is int) return;
            if (!WaitMount(@"Z:\", 45)) return;
            var psi = new ProcessStartInfo("powershell.exe",
                @"-NoProfile -NonInteractive -WindowStyle Hidden -Command ""$s = New-Object -ComObject Shell.Application; if (@($s.Namespace('shell:::{679f85cb-0220-4080-b29b-5540cc05aab6}').Items() | Where-Object { $_.Path -eq 'Z:\' }).Count -gt 0) { exit 2 }; $s.Namespace('Z:\').Self.InvokeVerb('pintohome'); exit 0""")
            { CreateNoWindow = true, UseShellExecute = false };
            using var p = Process.Start(psi);
            // No process or no exit within 30 seconds yields -1, which is logged but does not set
            // the flag.
            var code = (p?.WaitForExit(30000) ?? false) ? p.ExitCode : -1;
            // 0 = sabitlendi, 2 = zaten sabitli (sonsuza dek bosa denemeye gerek yok)
            Log.Write(code == 2 ? "[profil] Hizli Erisim: Z: zaten sabitli" : $"[profil] Hizli Erisim'e Z: sabitlendi (cikis={code})");
            if (code == 0 || code == 2) key.SetValue("QuickAccessPinned", 1, RegistryValueKind.DWord);
        }
        catch (Exception ex) { Log.Write("[profil] Hizli Erisim: " + ex.Message); }
    }

    [DllImport("shell32.dll")] private static extern int SHGetKnownFolderPath(in Guid id, int flags, IntPtr token, out IntPtr path);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern int SHSetKnownFolderPath(in Guid id, int flags, IntPtr token, string path);
    /// <summary>
    /// This overload passes a path string for the per-folder notification; the one below passes
    /// null pointers for the global refresh.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern void SHChangeNotify(int eventId, uint flags, string item, IntPtr item2);
    [DllImport("shell32.dll")] private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item, IntPtr item2);
    /// <summary>
    /// Callers ignore this result, so a thread already initialised differently still proceeds to
    /// the shell calls.
    /// </summary>
    [DllImport("ole32.dll")] private static extern int CoInitializeEx(IntPtr reserved, uint coInit);
}

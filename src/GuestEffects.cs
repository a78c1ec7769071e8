using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace VmctlAgent;

// Konugun gorsel efektleri ("guest-effects"): reduce = 1 pencere/denetim/menu animasyonlarini,
// imlec golgesini ve saydamligi kapatir; 0 onlari geri verir. Asil degerler ilk degisiklikten
// once HKCU\Software\vmctl\Effects altina bir kez yazilir, geri yuklenince silinir.
// Pencere golgesine (SPI_SETDROPSHADOW) dokunulmaz: onu Coherence yonetir.
static class GuestEffects
{
    [StructLayout(LayoutKind.Sequential)]
    struct ANIMATIONINFO { public uint cbSize; public int iMinAnimate; }

    [DllImport("user32.dll", SetLastError = true)] static extern bool SystemParametersInfoW(uint action, uint param, ref int value, uint flags);
    [DllImport("user32.dll", SetLastError = true)] static extern bool SystemParametersInfoW(uint action, uint param, nint value, uint flags);
    [DllImport("user32.dll", SetLastError = true)] static extern bool SystemParametersInfoW(uint action, uint param, ref ANIMATIONINFO value, uint flags);
    [DllImport("user32.dll")] static extern nint SendMessageTimeoutW(nint h, uint m, nint w, nint l, uint flags, uint timeout, out nint result);

    const string SaveKey = @"Software\vmctl\Effects";
    const string ThemeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    const uint Persist = 3;     // SPIF_UPDATEINIFILE | SPIF_SENDCHANGE

    /// <summary>
    /// Each setting reads its current value (null when it cannot be read) and writes a value. The
    /// name is also the value name under SaveKey. 0 is always the reduced value.
    /// </summary>
    static readonly (string Name, Func<int?> Read, Func<int, bool> Write)[] Settings =
    [
        ("MinAnimate", ReadMinAnimate, WriteMinAnimate),
        ("ClientAreaAnimation", () => ReadFlag(0x1042 /*SPI_GETCLIENTAREAANIMATION*/), v => WriteFlag(0x1043, v)),
        ("MenuAnimation", () => ReadFlag(0x1002 /*SPI_GETMENUANIMATION*/), v => WriteFlag(0x1003, v)),
        ("ComboBoxAnimation", () => ReadFlag(0x1004 /*SPI_GETCOMBOBOXANIMATION*/), v => WriteFlag(0x1005, v)),
        ("ListBoxSmoothScrolling", () => ReadFlag(0x1006 /*SPI_GETLISTBOXSMOOTHSCROLLING*/), v => WriteFlag(0x1007, v)),
        ("CursorShadow", () => ReadFlag(0x101A /*SPI_GETCURSORSHADOW*/), v => WriteFlag(0x101B, v)),
        ("EnableTransparency", ReadTransparency, WriteTransparency),
    ];

    public static void Apply(bool reduce)
    {
        try
        {
            int changed = 0, failed = 0;
            bool empty;
            using (var saved = reduce ? Registry.CurrentUser.CreateSubKey(SaveKey) : Registry.CurrentUser.OpenSubKey(SaveKey, true))
            {
                if (saved == null) return;          // geri verilecek kayit yok
                foreach (var (name, read, write) in Settings)
                {
                    if (reduce)
                    {
                        if (read() is not { } cur) { failed++; continue; }
                        // Asil deger yalniz bir kez saklanir; tekrar gelen indirme onu ezmez.
                        if (saved.GetValue(name) == null) saved.SetValue(name, cur, RegistryValueKind.DWord);
                        if (cur == 0) continue;
                        if (write(0)) changed++; else failed++;
                    }
                    // The saved value is removed only after a successful write, so a failed restore
                    // is retried on the next 0.
                    else if (saved.GetValue(name) is int old)
                    {
                        if (write(old)) { saved.DeleteValue(name, false); changed++; } else failed++;
                    }
                }
                empty = saved.ValueCount == 0;
            }
            if (!reduce && empty) Registry.CurrentUser.DeleteSubKey(SaveKey, false);
            Log.Write($"[efekt] gorsel efektler {(reduce ? "indirildi" : "geri yuklendi")}: {changed} ayar{(failed > 0 ? $", {failed} basarisiz" : "")}");
        }
        catch (Exception e) { Log.Write("[efekt] " + e.Message); }
    }

    static int? ReadFlag(uint spi)
    {
        int v = 0;
        return SystemParametersInfoW(spi, 0, ref v, 0) ? v : null;
    }

    // Bu ayarlarin yazma kodlari degeri pvParam'in kendisinde alir.
    static bool WriteFlag(uint spi, int v) => SystemParametersInfoW(spi, 0, v, Persist);

    // Simge durumuna kucultme/buyutme animasyonu (SPI_GETANIMATION / SPI_SETANIMATION).
    static int? ReadMinAnimate()
    {
        var a = new ANIMATIONINFO { cbSize = 8 };
        return SystemParametersInfoW(0x0048, 8, ref a, 0) ? a.iMinAnimate : null;
    }

    static bool WriteMinAnimate(int v)
    {
        var a = new ANIMATIONINFO { cbSize = 8, iMinAnimate = v };
        return SystemParametersInfoW(0x0049, 8, ref a, Persist);
    }

    // A missing value means transparency is on (the Windows default), so it reads as -1; restoring
    // -1 deletes the value again.
    static int? ReadTransparency()
    {
        using var k = Registry.CurrentUser.OpenSubKey(ThemeKey);
        return k?.GetValue("EnableTransparency") is int v ? v : -1;
    }

    static bool WriteTransparency(int v)
    {
        using (var k = Registry.CurrentUser.CreateSubKey(ThemeKey))
        {
            if (v < 0) k.DeleteValue("EnableTransparency", false);
            else k.SetValue("EnableTransparency", v, RegistryValueKind.DWord);
        }
        var p = Marshal.StringToHGlobalUni("ImmersiveColorSet");
        try
        {
            // WM_SETTINGCHANGE with "ImmersiveColorSet" makes the shell reread the setting; 200 ms
            // per hung window.
            SendMessageTimeoutW(0xFFFF /*HWND_BROADCAST*/, 0x001A /*WM_SETTINGCHANGE*/, 0, p,
                                2 /*SMTO_ABORTIFHUNG*/, 200, out _);
        }
        finally { Marshal.FreeHGlobal(p); }
        return true;
    }
}

/*
 * Serves a remote host's requests about installed applications on one background STA thread. Post
 * queues requests, and Loop handles them in order, replying through the callback set in Start: it
 * lists apps, launches apps or files, or sends a large icon. The list comes from PowerShell's
 * Get-StartApps JSON, parsed into AppsFolder targets, each given a small icon from the shell and
 * extensions from AppDetails. Start also writes a per-user Explorer context-menu entry that runs
 * this executable with open-mac; that process forwards the path by WM_COPYDATA, FromCopyData
 * decodes it, and OpenOnMac validates it and sends it to the host.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace VmctlAgent;

/// <summary>Kurulu uygulamaları listeler, Mac'ten gelen komutla açar, ikonlarını yollar. Uygulamalar AppsFolder üzerinden (UWP ile klasik birlikte) ve AppID ile çalıştırılır.</summary>
static partial class Apps
{
    /// <summary>
    /// Unbounded FIFO queue shared between Post callers and the single Loop thread.
    /// </summary>
    static readonly BlockingCollection<AgentMsg> work = new(new ConcurrentQueue<AgentMsg>());
    /// <summary>
    /// Set by Start; while null, every reply is silently dropped by the ?. calls.
    /// </summary>
    static Action<byte[]>? send;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern int SHParseDisplayName(string pszName, nint pbc, out nint ppidl, uint sfgao, out uint psfgaoOut);
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] unsafe struct SHFILEINFOW { public nint hIcon; public int iIcon; public uint dwAttributes; public fixed char szDisplayName[260]; public fixed char szTypeName[80]; }
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern nint SHGetFileInfoW(nint pidl, uint fileAttrib, ref SHFILEINFOW psfi, uint cb, uint flags);
    [DllImport("ole32.dll")] static extern void CoTaskMemFree(nint p);
    [DllImport("ole32.dll")] static extern int CoInitializeEx(nint res, uint flags);
    [DllImport("user32.dll")] static extern bool DestroyIcon(nint hIcon);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);
    const uint SHGFI_PIDL = 0x8, SHGFI_ICON = 0x100;
    const uint MB_ICONERROR = 0x10, MB_ICONINFORMATION = 0x40, MB_TOPMOST = 0x40000;
    internal const string MsgClass = "vmctl-agent-user";
    /// <summary>
    /// Tag placed in COPYDATASTRUCT.dwData by OpenMacCommand; FromCopyData rejects any other value.
    /// </summary>
    const nint CopyMagicMac = 0x564D4F4D;

    [StructLayout(LayoutKind.Sequential)]
    struct SHELLEXECUTEINFOW { public uint cbSize, fMask; public nint hwnd; public unsafe char* lpVerb, lpFile, lpParameters, lpDirectory; public int nShow; public nint hInstApp, lpIDList, lpClass, hkeyClass; public uint dwHotKey; public nint hIcon, hProcess; }
    [DllImport("shell32.dll", SetLastError = true)] static extern bool ShellExecuteExW(ref SHELLEXECUTEINFOW info);
    [DllImport("shell32.dll")] static extern int SHGetKnownFolderPath(ref Guid id, uint flags, nint token, out nint path);

    public static void Start(Action<byte[]> s)
    {
        send = s;
        // All shell and COM work runs on this one STA thread; IsBackground lets the process exit
        // while the thread waits on the queue.
        var t = new Thread(Loop) { IsBackground = true, Name = "apps" };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        // Failing to write the context-menu keys is only logged and does not stop request
        // handling.
        try { RegisterContextMenu(); } catch (Exception e) { Log.Write("[apps] sag tik kaydi: " + e.Message); }
    }

    public static void Post(AgentMsg m) => work.Add(m);

    static void Loop()
    {
        // 2 is COINIT_APARTMENTTHREADED, matching the thread's STA state.
        CoInitializeEx(0, 2);
        // Blocks until a message arrives; unknown message types are ignored, and an exception in
        // one request is logged without ending the loop.
        foreach (var w in work.GetConsumingEnumerable())
        {
            try
            {
                if (w.Type == "apps-request") send?.Invoke(Proto.Apps(List()));
                else if (w.Type == "launch") Launch(w.Target ?? "", w.File);
                else if (w.Type == "app-icon-request") BigIcon(w.Target ?? "", (int)(w.Size ?? 256));
            }
            catch (Exception e) { Log.Write("[apps] " + w.Type + ": " + e.Message); }
        }
    }

    /// <summary>Get-StartApps ile uygulamalar; her biri küçük ikonu ve desteklediği uzantılarla.</summary>
    static AppInfo[] List()
    {
        var sw = Stopwatch.StartNew();
        // Output is requested as compact JSON with a UTF-8 console encoding so that non-ASCII
        // names survive; StandardOutputEncoding matches it.
        var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"[Console]::OutputEncoding=[Text.Encoding]::UTF8; Get-StartApps | Select-Object Name,AppID | ConvertTo-Json -Compress\"")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8
        };
        string json;
        using (var p = Process.Start(psi)!)
        {
            // Stdout is read to the end before waiting, so the child cannot stall on a full pipe.
            json = p.StandardOutput.ReadToEnd();
            p.WaitForExit(20000);
        }
        var a = Parse(json);
        foreach (var app in a)
        {
            try
            {
                // A failure for one app leaves its Icon unset and moves on to the next.
                var ic = IconFor(app.Target);
                if (ic != null) app.Icon = Convert.ToBase64String(ic);
            }
            catch { }
        }
        // If extension lookup fails, the list is still returned, with no Exts on any app.
        try { AppDetails.FillExtensions(a); }
        catch (Exception e) { Log.Write("[apps] uzantılar: " + e.Message); }
        Log.Write($"[apps] {a.Length} uygulama, {a.Count(x => x.Exts != null)} uzantılı ({sw.ElapsedMilliseconds} ms)");
        return a;
    }

    /// <summary>İstenen boyutta büyük ikon; bulunamazsa hiçbir şey gönderilmez.</summary>
    static void BigIcon(string target, int size)
    {
        var png = AppDetails.BigIcon(target, size);
        if (png == null)
        {
            Log.Write("[apps] büyük simge yok: " + target);
            return;
        }
        // The reported size is the clamped request, which can differ from the PNG's real size when
        // the shell returned a smaller icon.
        send?.Invoke(Proto.AppIcon(target, Math.Clamp(size, 16, 256), png));
    }

    /// <summary>
    /// Accepts either an array or a single object, because ConvertTo-Json emits a bare object when
    /// there is only one item. Entries without string Name and AppID are skipped, and duplicate
    /// AppIDs (case-insensitive) keep the first. At most 400 entries are kept, counted before the
    /// sort by current-culture name.
    /// </summary>
    public static AppInfo[] Parse(string json)
    {
        var list = new List<AppInfo>();
        // Empty output yields an empty array rather than a JSON parse error.
        if (string.IsNullOrWhiteSpace(json)) return list.ToArray();
        using var doc = JsonDocument.Parse(json);
        var items = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.EnumerateArray().ToArray() : new[] { doc.RootElement };
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var it in items)
        {
            if (it.ValueKind != JsonValueKind.Object) continue;
            var name = it.TryGetProperty("Name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
            var appid = it.TryGetProperty("AppID", out var i) && i.ValueKind == JsonValueKind.String ? i.GetString() : null;
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(appid)) continue;
            if (appid.StartsWith("http", StringComparison.OrdinalIgnoreCase)) continue; // web uygulama kestirmeleri
            var lower = name.ToLowerInvariant();
            // Matching runs on lowercase invariant text. Example: "Uninstall App" is dropped,
            // while "App Uninstall" is kept because it neither starts with uninstall nor ends with
            // one of the listed endings.
            if (lower.StartsWith("uninstall") || lower.Contains("kaldır") || lower.EndsWith(" help") || lower.EndsWith("readme")) continue;
            if (!seen.Add(appid)) continue;
            // This shell:AppsFolder\<AppID> form is what Launch, IconFor and AppDetails.BigIcon
            // receive as the target.
            list.Add(new AppInfo { Name = name.Trim(), Target = "shell:AppsFolder\\" + appid });
            if (list.Count >= 400) break;
        }
        list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
        return list.ToArray();
    }

    /// <summary>
    /// Turns the target into a PIDL and asks the shell for its icon, with no size flag so the
    /// default large size applies. The icon is encoded through CursorSync.IconPng, then the icon
    /// and the PIDL are freed on every path, in that order.
    /// </summary>
    internal static unsafe byte[]? IconFor(string target)
    {
        if (SHParseDisplayName(target, 0, out var pidl, 0, out _) != 0 || pidl == 0) return null;
        try
        {
            var info = new SHFILEINFOW();
            if (SHGetFileInfoW(pidl, 0, ref info, (uint)sizeof(SHFILEINFOW), SHGFI_PIDL | SHGFI_ICON) == 0 || info.hIcon == 0) return null;
            try { return CursorSync.IconPng(info.hIcon); }
            finally { DestroyIcon(info.hIcon); }
        }
        finally { CoTaskMemFree(pidl); }
    }

    /// <summary>Uygulamayı ya da dosyayı açar; ikisi birlikte verilirse dosya o uygulamayla (komut satırı argümanı olarak) açılır.</summary>
    static void Launch(string target, string? file)
    {
        // A file must pass ValidGuestFile, and a nonempty target must be an AppsFolder path. Only
        // a target opens the app, and only a file (empty target) opens it with its default
        // handler. With both, the app's exe is started with the quoted file as its argument, or
        // the openas dialog is shown when no exe is found.
        if (file != null && !ValidGuestFile(file))
        {
            send?.Invoke(Proto.Status("launch", "gecersiz dosya: " + file));
            return;
        }
        if (target.Length > 0 && !target.StartsWith(@"shell:AppsFolder\", StringComparison.OrdinalIgnoreCase))
        {
            send?.Invoke(Proto.Status("launch", "gecersiz hedef"));
            return;
        }
        string verb = "open", file2, p = "";
        if (file == null) file2 = target;
        else if (target.Length == 0) file2 = file;
        else
        {
            var exe = AppExe(target.Substring(@"shell:AppsFolder\".Length));
            if (exe != null) { file2 = exe; p = Quote(file); }           // open-with: hedef uygulama, argüman olarak, tırnaklı
            else { file2 = file; verb = "openas"; }                       // uygulamayı bulamadıysak dosyayı işletim sistemine bırak
        }
        var ok = Shell(verb, file2, p);
        Log.Write($"[apps] launch {target} {file} -> {file2} {ok}");
        // Reports ok with the launched file's name, or the Win32 error code from ShellExecuteExW.
        send?.Invoke(Proto.Status("launch", ok ? "ok " + Path.GetFileName(file2) : $"hata {Marshal.GetLastWin32Error()}"));
    }

    /// <summary>ShellExecuteExW ile fiili (open, openas, runas) uygular; başarısızsa hata Marshal.GetLastWin32Error'dadır.</summary>
    internal static unsafe bool Shell(string verb, string file, string parameters)
    {
        fixed (char* v = verb, f = file, p = parameters)
        {
            // 0x100 is SEE_MASK_NOASYNC: the calling threads pump no messages, so the launch must be
            // finished when the call returns. 1 is SW_SHOWNORMAL.
            var info = new SHELLEXECUTEINFOW { cbSize = (uint)sizeof(SHELLEXECUTEINFOW), fMask = 0x100, lpVerb = v, lpFile = f, lpParameters = p, nShow = 1 };
            return ShellExecuteExW(ref info);
        }
    }

    /// <summary>
    /// Quotes are removed rather than escaped, so the value stays one argument; example: a"b.txt
    /// becomes "ab.txt".
    /// </summary>
    static string Quote(string s) => "\"" + s.Replace("\"", "") + "\"";

    static bool ValidGuestFile(string s)
    {
        // The length check comes first, so s[1] and s[2] are always in range; only drive-rooted
        // paths like C:\x of 4 to 1024 characters pass. Example: "C:\" has length 3 and is
        // refused.
        if (s.Length < 4 || s.Length > 1024 || s[1] != ':' || s[2] != '\\' || !char.IsAsciiLetter(s[0])) return false;
        if (s.Contains('\0') || s.Contains('"')) return false;
        // Any "." or ".." segment is refused, while empty segments from doubled backslashes are
        // allowed; the path must also exist as a file or directory.
        foreach (var seg in s.Substring(3).Split('\\')) if (seg == ".." || seg == ".") return false;
        return File.Exists(s) || Directory.Exists(s);
    }

    /// <summary>AppsFolder adından çalıştırılabilir yolu ver: klasik program zaten .exe yolu (açan uygulamaya verilmesi için olduğu gibi); UWP ise WindowsApps altındaki aday .exe.</summary>
    static string? AppExe(string appid)
    {
        var bang = appid.IndexOf('!');
        if (appid.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            if (appid.StartsWith("{"))
            {
                // {GUID}\yol kalıbı: KnownFolder altındaki yol.
                var b = appid.IndexOf('}');
                // Once the GUID prefix parses, the plain-path check is skipped: an unresolved
                // folder or a missing file returns null.
                if (b > 0 && Guid.TryParse(appid.Substring(0, b + 1), out var id))
                {
                    // The folder path string is allocated by the shell and freed here right after
                    // being copied into a managed string.
                    if (SHGetKnownFolderPath(ref id, 0, 0, out var p) == 0) { var r = Marshal.PtrToStringUni(p); CoTaskMemFree(p); r = Path.Combine(r!, appid.Substring(b + 1).TrimStart('\\')); if (File.Exists(r)) return r; }
                    return null;
                }
            }
            return File.Exists(appid) ? appid : null;
        }
        if (bang > 0)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps", appid.Substring(0, bang));
            // Enumeration errors are swallowed and give null; the first .exe in enumeration order
            // wins.
            try { if (Directory.Exists(folder)) foreach (var f in Directory.EnumerateFiles(folder, "*.exe")) return f; } catch { }
        }
        return null;
    }

    /// <summary>Sağ tık aracından: seçili konum Mac'te açılsın.</summary>
    public static void OpenOnMac(string p) // open-mac <YOL>
    {
        // GetFullPath collapses dot segments, so Z:\a\..\b is checked as Z:\b; Z:\ alone is only 3
        // characters and fails the length test.
        string full;
        try { full = Path.GetFullPath(p); } catch { full = ""; }
        if (full.Length < 4 || !full.StartsWith(@"Z:\", StringComparison.OrdinalIgnoreCase) || (!File.Exists(full) && !Directory.Exists(full)))
        {
            // Z: paylaşımı dışındaki konumların Mac karşılığı yok: mesaj gösterilir.
            Log.Write("[apps] mac'te ac reddedildi: " + p);
            MessageBoxW(0, "Yalnız Mac paylaşımındaki (Z:) dosyalar Mac'te açılabilir.", "Pelridor", MB_ICONINFORMATION | MB_TOPMOST);
            return;
        }
        Log.Write("[apps] mac'te ac: " + full);
        send?.Invoke(Proto.OpenOnHost(full));
    }

    /// <summary>Sağ tık aracı: yolu çalışan ajana WM_COPYDATA ile iletir.</summary>
    public static int OpenMacCommand(string[] args) // open-mac <YOL>
    {
        // Exit codes: 2 without a path argument, 1 when no agent window exists, otherwise 0.
        if (args.Length < 2) return 2;
        // The agent is located as a message-only window whose class is MsgClass.
        nint w = FindWindowExW(Native.HWND_MESSAGE, 0, MsgClass, null);
        if (w == 0)
        {
            MessageBoxW(0, "Pelridor konuk ajanı çalışmıyor.", "Pelridor", MB_ICONERROR);
            return 1;
        }
        string p = args[1];
        unsafe
        {
            fixed (char* buf = p)
            {
                // cbData is the UTF-16 byte count without a terminator, so a 10-character path
                // sends 20 bytes; fixed keeps buf pinned for the synchronous send.
                var cds = new COPYDATASTRUCT { dwData = CopyMagicMac, cbData = (uint)(p.Length * 2), lpData = (nint)buf };
                // 0x0002 is SMTO_ABORTIFHUNG, and the timeout is 5 seconds.
                // The result is ignored, so the tool returns 0 once the agent window exists.
                SendMessageTimeoutW(w, Native.WM_COPYDATA, 0, ref cds, 0x0002, 5000, out _);
            }
        }
        return 0;
    }

    /// <summary>WM_COPYDATA'dan Mac'te açılacak yolu okur; başka veriler yok sayılır.</summary>
    public static unsafe string? FromCopyData(nint lp)
    {
        var pc = (COPYDATASTRUCT*)lp;
        // Refuses null, wrong tag, empty, odd-length or over-8192-byte payloads, so at most 4096
        // characters are read.
        if (pc == null || pc->dwData != CopyMagicMac || pc->lpData == 0 || pc->cbData == 0 || pc->cbData > 8192 || pc->cbData % 2 != 0) return null;
        return new string((char*)pc->lpData, 0, (int)(pc->cbData / 2));
    }

    private static void RegisterContextMenu()
    {
        // Writes under HKCU so no elevation is needed, for files (*) and directories alike; the
        // values are rewritten on every Start.
        var exe = Environment.ProcessPath;
        if (exe == null) return;
        foreach (var rel in new[] { @"Software\Classes\*\shell\vmctl.openOnMac", @"Software\Classes\Directory\shell\vmctl.openOnMac" })
        {
            using var k = Registry.CurrentUser.CreateSubKey(rel)!;
            k.SetValue("MUIVerb", "Mac'te aç");
            k.SetValue("Icon", exe + ",0");
            // Yalnız Mac paylaşımındaki (Z:) dosyalarda.
            k.SetValue("AppliesTo", "System.ItemPathDisplay:~<\"Z:\\\"");
            using var cmd = k.CreateSubKey("command")!;
            // %1 is quoted so a path with spaces arrives as the single args[1] after the open-mac
            // verb.
            cmd.SetValue("", $"\"{exe}\" open-mac \"%1\"");
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    struct COPYDATASTRUCT { public nint dwData; public uint cbData; public nint lpData; }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern nint FindWindowExW(nint hwndParent, nint hwndChildAfter, string? lpszClass, string? lpszWindow);
    [DllImport("user32.dll")]
    static extern nint SendMessageTimeoutW(nint hWnd, uint Msg, nint wParam, ref COPYDATASTRUCT lParam, uint fuFlags, uint uTimeout, out nint lpdwResult);
}

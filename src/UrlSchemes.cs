/*
 * Lists the custom URL schemes registered on this machine as .reg text, and opens URLs through the
 * Windows shell after checking them, on one background STA thread fed by a queue. Start stores the
 * reply callback and launches the thread, and Post enqueues messages. Loop sends each message to
 * Export or Open, and any exception becomes a failure reply. The same checks, ValidScheme and
 * IsDenied, filter names during the scan (Collect) and URLs before opening (Validate). FormatReg
 * is pure and capped by entry count and size, and SelfTest and FixtureReg exercise it and the
 * validators without touching the registry.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace VmctlAgent;

/// <summary>
/// url-schemes-request: HKCU\Software\Classes + HKLM\Software\Classes
/// altını tarar; URL Protocol değeri bulunan, sema komutu (…\shell\open\command varsayılan
/// değeri) çözülebilen, engel listede olmayan her anahtar bir "kayıt" olur. Çıktı regedit/.reg
/// formatındadır: [HKEY_CURRENT_USER\Software\Classes\steam] … @="URL:Steam Protocol" …
/// "URL Protocol"="" … [...\steam\shell\open\command] @="\"C:\\…\" \"%1\"". Sadece kayıt
/// okunur; HTTP/ağ yok. Kırpma: 2000 kayıt veya 1 MiB (önce kayıt, sonra boyut).
/// </summary>
internal static class UrlSchemes
{
    /// <summary>
    /// Post may be called before Start because messages wait in the queue, but replies go through
    /// send, and they are dropped while it is still null.
    /// </summary>
    public static void Start(Action<byte[]> a) { send = a; var th = new Thread(Loop) { IsBackground = true, Name = "url-schemes" }; th.SetApartmentState(ApartmentState.STA); th.Start(); }
    public static void Post(AgentMsg m) => work.Add(m);

    private static void Loop()
    {
        // Flag value 2 asks for an apartment-threaded COM apartment on this thread, and the return
        // value is ignored. It runs once, before any message is handled.
        CoInitializeEx(IntPtr.Zero, 2); // STA: ShellExecuteExW
        foreach (var m in work.GetConsumingEnumerable())
        {
            // A message without a sequence number is answered with 0.
            long seq = m.Seq ?? 0;
            try
            {
                // Any other message type is consumed without a reply.
                if (m.Type == "url-schemes-request") Export(seq);
                else if (m.Type == "open-url") Open(seq, m.Url);
            }
            catch (Exception ex)
            {
                Log.Write($"[url] {m.Type} #{seq}: {ex.Message}");
                // An open-url failure carries no error code and a message clipped to 512
                // characters. Any other failure is answered with an empty, untruncated scheme
                // list.
                if (m.Type == "open-url") send?.Invoke(Proto.OpenUrlStatus(seq, "failed", null, Clip(ex.Message)));
                else send?.Invoke(Proto.UrlSchemes(seq, "", false));
            }
        }
    }

    private static readonly BlockingCollection<AgentMsg> work = new();
    private static Action<byte[]>? send;

    /// <summary>
    /// CharMax is compared against StringBuilder length, so the 1 MiB cap counts UTF-16 characters,
    /// not bytes.
    /// </summary>
    private const int SchemeMax = 64, UrlMax = 8192, EntryMax = 2000, CharMax = 1048576;
    private const string RegHeader = "Windows Registry Editor Version 5.00\r\n";
    private const string ClassesRoot = "Software\\Classes", UrlProtocol = "URL Protocol", OpenCommand = "shell\\open\\command";

    // ----- saf mantık (test edilebilir) ---------------------------------------

    /// <summary>RFC 3986 sema sözdizimi: ALPHA *( ALPHA / DIGIT / "+" / "-" / "." ), azami 64,
    /// ASCII. Öndeki/sondaki boşluk ve tırnaklar reddedilir.</summary>
    internal static bool ValidScheme(string s)
    {
        // Rejects an empty name, one longer than 64 characters, and one whose first character is
        // not an ASCII letter. For example "1abc" and ".x" fail here, while "x.y+z-1" passes the
        // loop below.
        if (s.Length is 0 or > SchemeMax || !IsAsciiLetter(s[0])) return false;
        foreach (char c in s)
            if (!IsAsciiLetter(c) && c is not ((>= '0' and <= '9') or '+' or '-' or '.')) return false;
        return true;
    }

    /// <summary>
    /// Explicit ranges are used instead of char.IsLetter, so letters such as 'ş' are rejected.
    /// </summary>
    private static bool IsAsciiLetter(char c) => c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z');

    /// <summary>Engel sema altı adresi: dosya/ağ/betik + kabuk/Windows ayarları.</summary>
    internal static bool IsDenied(string scheme)
    {
        // Denied uses an ordinal comparer, so lowercasing first makes "FILE" match "file". The
        // prefix tests cover whole families, so "ms-settings-display" is denied without being
        // listed.
        string s = scheme.ToLowerInvariant();
        return Denied.Contains(s) || s.StartsWith("ms-settings") || s.StartsWith("windows.")
            || s.StartsWith("ms-windows-") || s.StartsWith("microsoft.windows.");
    }

    /// <summary>Türkçe: reg.exe dize satırı — \ → \\, " → \", satır sonu/boş → boşluk.</summary>
    internal static string RegString(string v)
    {
        var sb = new StringBuilder(v.Length + 2).Append('"');
        foreach (char c in v)
        {
            // For example, C:\a "b" becomes "C:\\a \"b\"", with each backslash doubled and each
            // quote escaped.
            if (c == '\\') sb.Append(@"\\");
            else if (c == '"') sb.Append(@"\""");
            else if (c is '\0' or '\n' or '\r') sb.Append(' ');
            else sb.Append(c);
        }
        return sb.Append('"').ToString();
    }

    /// <summary>Türkçe: RegEdit/.reg biçiminde metin üretir; CRLF, anahtarlar
    /// [HKEY_CURRENT_USER\Software\Classes\steam] … @="URL:Steam Protocol" … "URL Protocol"=""
    /// … [HKEY_CURRENT_USER\Software\Classes\steam\shell\open\command] @="…". Kayıt veya 1 MiB
    /// siniri aşılırsa kırpar (<paramref name="truncated"/>).</summary>
    internal static string FormatReg(IEnumerable<Entry> entries, out bool truncated)
    {
        truncated = false;
        // The header is followed by a blank line, as in files exported by regedit.
        var sb = new StringBuilder($"{RegHeader}\r\n");
        int count = 0;
        foreach (var e in entries)
        {
            string key = e.Root + "\\" + e.Scheme;
            var seg = new StringBuilder();
            seg.Append('[').Append(key).Append("]\r\n");
            // The default-value line is left out when Name is null or empty, but the key header is
            // still written.
            if (!string.IsNullOrEmpty(e.Name)) seg.Append("@=").Append(RegString(e.Name)).Append("\r\n");
            seg.Append("\"URL Protocol\"=\"\"\r\n\r\n");
            seg.Append('[').Append(key).Append("\\shell\\open\\command]\r\n");
            seg.Append("@=").Append(RegString(e.Command)).Append("\r\n\r\n");
            // Each entry's text is built completely before the limits are checked, so an entry
            // that does not fit is dropped whole and the output never ends mid-key. With 2005
            // entries, the 2001st sees count 2000, sets truncated and stops.
            if (count >= EntryMax || sb.Length + seg.Length > CharMax) { truncated = true; break; }
            sb.Append(seg);
            count++;
        }
        return sb.ToString();
    }

    /// <summary>Bağlantı doğruluğu: null = geçerli; aksi (durum, neden). Sema yasak
    /// listede ⇒ invalid; kayıtsız ⇒ unregistered (açıcı URL Protocol anahtarlarından bakar).</summary>
    internal static (string State, string Reason)? Validate(string? url, Func<string, bool> isRegistered, out string scheme)
    {
        // scheme stays "" for every rejection that happens before the colon is parsed.
        scheme = "";
        if (string.IsNullOrEmpty(url)) return ("invalid", "bos baglanti");
        if (url.Length > UrlMax) return ("invalid", "baglanti cok uzun");
        foreach (char c in url)
        {
            // Rejects space (0x20), control characters, DEL and every non-ASCII character, so such
            // characters must arrive percent-encoded. The quote is printable and needs its own
            // check.
            if (c < 0x21 || c >= 0x7f) return ("invalid", "izin verilmeyen karakter");
            if (c == '"') return ("invalid", "tirnak isareti");
        }
        int colon = url.IndexOf(':');
        // -1 (no colon) and 0 (":x") both mean there is no scheme.
        if (colon <= 0) return ("invalid", "sema yok");
        scheme = url[..colon].ToLowerInvariant();
        if (!ValidScheme(scheme)) return ("invalid", "gecersiz sema");
        if (scheme.Length == 1) return ("invalid", "surucu harfi"); // "C:" — dosya; şema değil
        if (IsDenied(scheme)) return ("invalid", "yasakli sema: " + scheme);
        // The registration check comes last, so a denied scheme is reported as invalid even when
        // it is registered. The lookup is passed in so tests can replace it with a lambda.
        if (!isRegistered(scheme)) return ("unregistered", "kayitli degil: " + scheme);
        return null;
    }

    // ----- tarama -------------------------------------------------------------

    internal sealed record Entry(string Root, string Scheme, string? Name, string Command);

    private static string Clip(string s) => s.Length > 512 ? s[..512] : s;

    private static IEnumerable<Entry> Collect()
    {
        // HKCU is scanned before HKLM. A scheme present in both hives produces two entries, one
        // per root.
        var roots = new[] {
            (Registry.CurrentUser, "HKEY_CURRENT_USER"),
            (Registry.LocalMachine, "HKEY_LOCAL_MACHINE")
        };
        foreach (var (hive, root) in roots)
        {
            using var classes = hive.OpenSubKey(ClassesRoot);
            if (classes is null) continue;
            string[] subnames;
            // If the subkey names cannot be listed, that hive is skipped and the other hive is
            // still scanned.
            try { subnames = classes.GetSubKeyNames(); } catch { continue; }
            foreach (string sub in subnames)
            {
                // Names are filtered before any subkey is opened, so keys that are invalid or
                // denied are never read.
                if (!ValidScheme(sub) || IsDenied(sub)) continue;
                Entry? found = null;
                try
                {
                    using var key = classes.OpenSubKey(sub);
                    // Any value named "URL Protocol" qualifies, whatever its data. continue inside
                    // the try leaves found null.
                    if (key is null || key.GetValue(UrlProtocol) is null) continue;
                    using var cmd = key.OpenSubKey(OpenCommand);
                    string? command = cmd?.GetValue(null) as string; // varsayılan değer
                    if (command is null || string.IsNullOrWhiteSpace(command)) continue;
                    // Root includes the Software\Classes path, so FormatReg only appends the
                    // scheme.
                    found = new Entry(root + "\\" + ClassesRoot, sub, key.GetValue(null) as string, command);
                }
                catch { /* bozuk anahtar */ }
                // yield, try/catch içinde olamaz (C# kuralı) — toplanan kayıt dışarı verilir.
                if (found is not null) yield return found;
            }
        }
    }

    private static void Export(long seq)
    {
        var sw = Stopwatch.StartNew();
        // The list is materialized so its count can be logged. It holds every collected entry, so
        // the logged count can be larger than what FormatReg wrote when it truncated.
        var entries = Collect().ToList();
        string text = FormatReg(entries, out bool truncated);
        Log.Write($"[url] {entries.Count} sema kaydi, {text.Length} karakter{(truncated ? " (kirpildi)" : "")}, {sw.ElapsedMilliseconds} ms");
        send?.Invoke(Proto.UrlSchemes(seq, text, truncated));
    }

    /// <summary>
    /// Reads the merged HKEY_CLASSES_ROOT view rather than the two hives Collect scans. Only the
    /// "URL Protocol" value is required here, not an open command.
    /// </summary>
    private static bool Registered(string scheme)
    {
        using var key = Registry.ClassesRoot.OpenSubKey(scheme);
        return key?.GetValue(UrlProtocol) is not null;
    }

    // ----- açma ---------------------------------------------------------------

    private static void Open(long seq, string? url)
    {
        var v = Validate(url, Registered, out var scheme);
        // Matches only a non-null result, and the failure state and reason are sent back
        // unchanged.
        if (v is { State: { } state, Reason: { } reason })
        {
            Log.Write($"[url] #{seq} reddedildi: {reason}");
            send?.Invoke(Proto.OpenUrlStatus(seq, state, null, reason));
            return;
        }
        // ShellExecuteExW('open', url) — şema sınıf adı olarak verilir; arayüz göstermez, eşzamanlı çalışır.
        var info = new SHELLEXECUTEINFOW
        {
            cbSize = (uint)Marshal.SizeOf<SHELLEXECUTEINFOW>(),
            fMask = SEE_MASK_NOASYNC | SEE_MASK_FLAG_NO_UI | SEE_MASK_CLASSNAME,
            lpVerb = "open", lpFile = url, lpClass = scheme, nShow = SW_SHOWNORMAL
        };
        // When the call succeeds, "opened" is sent with no code and an empty reason.
        if (ShellExecuteExW(ref info))
        {
            Log.Write($"[url] #{seq} acildi: {scheme}:");
            send?.Invoke(Proto.OpenUrlStatus(seq, "opened", null, ""));
            return;
        }
        // Read at once, since later calls could overwrite the thread's last error. The value is
        // valid because the import sets SetLastError.
        int err = Marshal.GetLastWin32Error();
        Log.Write($"[url] #{seq} ShellExecuteEx {err} ({scheme}:)");
        send?.Invoke(Proto.OpenUrlStatus(seq, "failed", err, $"ShellExecuteEx {err}"));
    }

    /// <summary>
    /// Prints sample .reg output to the console without touching the registry. The samples cover a
    /// non-ASCII path, one scheme under both roots, a null name (so no @= line) and a command with
    /// an embedded CRLF. It always returns 0.
    /// </summary>
    public static int FixtureReg()
    {
        var entries = new[] {
            new Entry("HKEY_LOCAL_MACHINE\\Software\\Classes", "steam", "URL:steam protocol",
                "\"C:\\Program Files (x86)\\Steam\\steam.exe\" -- \"%1\""),
            new Entry("HKEY_LOCAL_MACHINE\\Software\\Classes", "zoommtg", "URL:Zoom Launcher",
                "\"C:\\Users\\Öğrenci Ş\\AppData\\Roaming\\Zoom\\bin\\Zoom.exe\" \"--url=%1\""),
            new Entry("HKEY_LOCAL_MACHINE\\Software\\Classes", "foo", "LM Foo", "C:\\lm\\foo.exe %1"),
            new Entry("HKEY_CURRENT_USER\\Software\\Classes", "foo", "CU Foo", "C:\\cu\\foo.exe \"%1\""),
            new Entry("HKEY_CURRENT_USER\\Software\\Classes", "x-tool", null,
                "\"C:\\a\\b.exe\"\r\n \"%1\"")
        };
        // The truncation flag is ignored because five entries are far below both limits.
        Console.Write(FormatReg(entries, out _));
        return 0;
    }

    // ----- özsınama ----------------------------------------------------------

    public static int SelfTest()
    {
        int fail = 0, n = 0;
        // Each call counts one check, and the failures are printed with their label.
        void Check(bool ok, string what) { n++; if (!ok) { fail++; Console.WriteLine($"FAIL {what}"); } }

        Check(ValidScheme("steam") && ValidScheme("ms-word") && ValidScheme("x.y+z-1"), "geçerli şemalar");
        Check(!ValidScheme("") && !ValidScheme("1abc") && !ValidScheme("a b") && !ValidScheme("ş")
              && !ValidScheme(".x") && !ValidScheme(new string('a', 65)), "geçersiz şemalar");
        Check(IsDenied("FILE") && IsDenied("ms-settings-display") && IsDenied("search-ms")
              && IsDenied("windows.foo") && !IsDenied("steam") && !IsDenied("ms-word"), "yasaklı şemalar");

        // In verbatim strings "" is a single quote, so the expected text is "C:\\a \"b\"".
        Check(RegString("C:\\a \"b\"") == @"""C:\\a \""b\""""", "reg dize kaçışı");
        Check(RegString("a\r\nb") == @"""a  b""", "satır sonu");

        // bağlantı doğrulama
        var ok = Validate("steam://run/440", _ => true, out string sch);
        Check(ok is null && sch == "steam", "geçerli bağlantı");
        ok = Validate("Zoommtg://zoom.us/join?confno=1&pwd=x%22y", _ => true, out sch);
        Check(ok is null && sch == "zoommtg", "büyük harf şema");
        string s;
        var bad = Validate(null, _ => true, out s); Check(bad?.State == "invalid", "boş");
        bad = Validate("steam://" + new string('a', 8192), _ => true, out s); Check(bad?.State == "invalid", "uzun");
        bad = Validate("steam://a\"b", _ => true, out s); Check(bad?.State == "invalid" && bad.Value.Reason == "tirnak isareti", "tırnak");
        bad = Validate("steam://a b", _ => true, out s); Check(bad?.State == "invalid", "boşluk");
        bad = Validate("steam://a\tb", _ => true, out s); Check(bad?.State == "invalid", "sekme");
        bad = Validate("steam://ğ", _ => true, out s); Check(bad?.State == "invalid", "ASCII dışı");
        bad = Validate("steam//x", _ => true, out s); Check(bad?.State == "invalid" && bad.Value.Reason == "sema yok", "şemasız");
        bad = Validate(":x", _ => true, out s); Check(bad?.State == "invalid" && bad.Value.Reason == "sema yok", "boş şema");
        bad = Validate("1x:y", _ => true, out s); Check(bad?.State == "invalid" && bad.Value.Reason == "gecersiz sema", "geçersiz şema");
        // "file" is in Denied, so the URL is rejected before the registration lookup is made.
        bad = Validate("file:///C:/Windows/System32/calc.exe", _ => true, out s); Check(bad?.State == "invalid", "file: yasak");
        // The backslashes are allowed characters and "c" is a valid scheme, so only the
        // single-letter rule rejects this path.
        bad = Validate("C:\\Windows\\notepad.exe", _ => true, out s); Check(bad?.State == "invalid", "sürücü yolu (C:\\ şema değil)");
        bad = Validate("search-ms:query=x", _ => true, out s); Check(bad?.State == "invalid", "search-ms yasak");
        bad = Validate("ms-msdt:/id", _ => true, out s); Check(bad?.State == "invalid", "ms-msdt yasak");
        // Passes every syntax and deny check, so only the lookup that always returns false makes
        // it fail.
        bad = Validate("steam://run/440", _ => false, out _); Check(bad?.State == "unregistered", "kayıtsız şema");

        // reg biçimi: anahtar bölümü, "URL Protocol"="", shell/open/command (RegEdit şekli).
        string reg = FormatReg(new[]
        {
            new Entry("HKEY_CURRENT_USER\\Software\\Classes", "a", "A", "a.exe %1")
        }, out bool t1);
        Check(!t1
              && reg.StartsWith("Windows Registry Editor Version 5.00\r\n")
              && reg.Contains("[HKEY_CURRENT_USER\\Software\\Classes\\a]\r\n@=\"A\"\r\n\"URL Protocol\"=\"\"")
              && reg.Contains("[HKEY_CURRENT_USER\\Software\\Classes\\a\\shell\\open\\command]\r\n@=\"a.exe %1\""), "reg biçimi");

        // kayıt üst sınırı: 2005 kayıt → kırpıldı.
        FormatReg(Enumerable.Range(0, 2005).Select(i => new Entry("HKEY_CURRENT_USER\\Software\\Classes", "s" + i, null, "x.exe %1")), out bool tr);
        // The 2005 entries exceed EntryMax, so the flag must be set.
        Check(tr, "kayıt sınırı → kırpıldı");

        // ileti baytlarının ilk 4 baytı atlanır.
        string status = Encoding.UTF8.GetString(Proto.Json(Proto.Decode(Proto.OpenUrlStatus(3, "failed", 1155, "x")[4..])));
        // The reply is decoded and re-serialized to JSON so the error code can be checked as the
        // field "code".
        Check(status.Contains("\"type\":\"open-url-status\"")
              && status.Contains("\"state\":\"failed\"")
              && status.Contains("\"code\":1155"), "open-url-status");
        string schemes = Encoding.UTF8.GetString(Proto.UrlSchemes(1, "t", false)[4..]);
        // An untruncated reply must not mention the truncated field at all.
        Check(schemes.Contains("\"type\":\"url-schemes\"")
              && !schemes.Contains("truncated"), "url-schemes (kırpılmamış)");

        Console.WriteLine(fail == 0 ? $"selftest-urlschemes: {n} denetim BASARILI" : $"selftest-urlschemes: {fail}/{n} BASARISIZ");
        // The exit code is 0 when every check passed and 1 otherwise.
        return fail == 0 ? 0 : 1;
    }

    // ----- Win32 -------------------------------------------------------------

    private const uint SEE_MASK_CLASSNAME = 0x1, SEE_MASK_NOASYNC = 0x100, SEE_MASK_FLAG_NO_UI = 0x400;
    private const int SW_SHOWNORMAL = 1;
    /// <summary>
    /// Ordinal comparison is exact, so callers must lowercase first, as IsDenied does.
    /// </summary>
    private static readonly HashSet<string> Denied = new(StringComparer.Ordinal)
    {
        "file", "http", "https", "ftp", "mailto", "data", "about", "javascript", "vbscript", "jscript",
        "shell", "res", "mk", "its", "ms-its", "mhtml", "hcp", "ms-msdt", "search-ms", "search",
        "ms-officecmd", "ms-appinstaller", "ms-cxh", "ms-cxh-full", "ms-settings", "ms-windows-store",
        "microsoft-edge", "ms-aad-brokerplugin", "ms-device-enrollment", "ms-quick-assist", "ldap",
        "callto", "windowsdefender"
    };
    /// <summary>
    /// SetLastError = true keeps the native error so Marshal.GetLastWin32Error can read it after a
    /// failed call.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ShellExecuteExW(ref SHELLEXECUTEINFOW p);
    [DllImport("ole32.dll")] private static extern int CoInitializeEx(IntPtr p, uint flags);

    /// <summary>
    /// The fields follow the native SHELLEXECUTEINFOW order. Sequential layout and cbSize from
    /// Marshal.SizeOf must agree, or the shell rejects the structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHELLEXECUTEINFOW
    {
        public uint cbSize, fMask;
        public IntPtr hwnd;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpVerb, lpFile, lpParameters, lpDirectory;
        public int nShow;
        public IntPtr hInstApp, lpIDList;
        /// <summary>
        /// The shell reads this only when SEE_MASK_CLASSNAME is set, as Open does. It selects the
        /// handler from the scheme's class key.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)] public string lpClass;
        public IntPtr hkeyClass;
        public uint dwHotKey;
        /// <summary>
        /// hProcess stays empty because the mask Open sets does not ask for a process handle.
        /// </summary>
        public IntPtr hIcon, hProcess;
    }
}

using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace VmctlAgent;

/// <summary>
/// run-exe: ana bilgisayarin istedigi komut konukta calistirilir, "run-exe-status" ile yanitlanir
/// (seq istekten). Komut ya tam bir komut satiridir (cmdline) ya da komut + argumanlar; shell
/// ("cmd", "powershell") verilirse satir o kabukla calisir. Normalde cikis beklenir (timeoutMs,
/// yoksa 30 sn), stdout/stderr 64 KiB'a kirpilir, sure asilirsa surec agaci sonlandirilir.
/// elevate: yonetici olarak (runas) baslatilir, cikti ve surec kimligi alinamaz. game: oyun ayrik
/// baslatilir, beklenmez; calisma klasoru verilmezse oyunun kendi klasorudur.
/// Durumlar: started, exited, invalid, failed (code: Win32 hatasi).
/// </summary>
internal static class RunExe
{
    /// <summary>
    /// One STA background thread runs the requests one at a time in arrival order; STA is needed
    /// for ShellExecuteExW (runas).
    /// </summary>
    public static void Start(Action<byte[]> a) { send = a; var th = new Thread(Loop) { IsBackground = true, Name = "run-exe" }; th.SetApartmentState(ApartmentState.STA); th.Start(); }
    public static void Post(AgentMsg m) => work.Add(m);

    private static void Loop()
    {
        CoInitializeEx(IntPtr.Zero, 2); // STA: ShellExecuteExW
        foreach (var m in work.GetConsumingEnumerable())
        {
            // A request without a sequence number is answered with 0.
            long seq = m.Seq ?? 0;
            try { Run(seq, m); }
            catch (Exception ex)
            {
                // Every request gets a reply; a failed start carries its Win32 error as code.
                Log.Write($"[calistir] #{seq}: {ex.Message}");
                send?.Invoke(Proto.Encode(new AgentMsg { Type = ReplyType, Seq = seq, RunState = "failed", Code = (ex as Win32Exception)?.NativeErrorCode, Error = ex.Message }));
            }
        }
    }

    private static readonly BlockingCollection<AgentMsg> work = new();
    private static Action<byte[]>? send;

    private const string ReplyType = "run-exe-status";
    internal const int OutMax = 65536, DefaultTimeoutMs = 30000;

    private static void Run(long seq, AgentMsg m)
    {
        if (Plan(m.Cmdline, m.Command, m.Args, m.Shell, out var why) is not { } p)
        {
            Log.Write($"[calistir] #{seq} reddedildi: {why}");
            send?.Invoke(Proto.Encode(new AgentMsg { Type = ReplyType, Seq = seq, RunState = "invalid", Error = why }));
            return;
        }
        var name = Path.GetFileName(p.File);
        if (m.Elevate == true)
        {
            // runas gives no output and no process handle, so only started or failed is reported;
            // Apps.Shell takes no working directory, so cwd does not apply here.
            if (Apps.Shell("runas", p.File, p.Args))
            {
                Log.Write($"[calistir] #{seq} yonetici olarak baslatildi: {name}");
                send?.Invoke(Proto.Encode(new AgentMsg { Type = ReplyType, Seq = seq, RunState = "started" }));
                return;
            }
            int err = Marshal.GetLastWin32Error();
            Log.Write($"[calistir] #{seq} ShellExecuteEx {err} ({name})");
            send?.Invoke(Proto.Encode(new AgentMsg { Type = ReplyType, Seq = seq, RunState = "failed", Code = err, Error = $"ShellExecuteEx {err}" }));
            return;
        }
        using var proc = Process.Start(StartInfo(p.File, p.Args, m.Cwd, m.Game == true))!;
        if (m.Game == true)
        {
            Log.Write($"[calistir] #{seq} oyun baslatildi: {name} (pid {proc.Id})");
            send?.Invoke(Proto.Encode(new AgentMsg { Type = ReplyType, Seq = seq, RunState = "started", Pid = proc.Id }));
            return;
        }
        var sw = Stopwatch.StartNew();
        Sink so = new(), se = new();
        // Both streams are read while waiting; reading only after the exit could stall the child
        // once a pipe buffer fills.
        var drain = Task.WhenAll(Drain(proc.StandardOutput, so), Drain(proc.StandardError, se));
        bool timedOut = !proc.WaitForExit(WaitMs(m.TimeoutMs));
        if (timedOut)
        {
            try { proc.Kill(true); } catch (Exception e) { Log.Write($"[calistir] #{seq} sonlandirma: {e.Message}"); }
            proc.WaitForExit();
        }
        // A grandchild that inherited the pipes can keep them open after the exit; the output is
        // then taken as it stands after one second and marked truncated.
        bool drained = drain.Wait(1000);
        string stdout, stderr;
        bool cut;
        lock (so) { stdout = so.Text.ToString(); cut = so.Cut; }
        lock (se) { stderr = se.Text.ToString(); cut |= se.Cut; }
        cut |= !drained;
        Log.Write($"[calistir] #{seq} {name} -> {proc.ExitCode}{(timedOut ? " (zaman asimi, sonlandirildi)" : "")}{(cut ? " (cikti kirpildi)" : "")}, {sw.ElapsedMilliseconds} ms");
        send?.Invoke(Proto.Encode(new AgentMsg
        {
            Type = ReplyType, Seq = seq, RunState = "exited", Pid = proc.Id, ExitCode = proc.ExitCode,
            Stdout = stdout, Stderr = stderr, TimedOut = timedOut ? true : null, Truncated = cut ? true : null
        }));
    }

    internal sealed class Sink { public readonly StringBuilder Text = new(); public bool Cut; }

    private static async Task Drain(StreamReader r, Sink s)
    {
        var buf = new char[8192];
        int n;
        // Reading goes on after the cap so the child never blocks on a full pipe.
        while ((n = await r.ReadAsync(buf, 0, buf.Length)) > 0)
            lock (s) Keep(s, buf.AsSpan(0, n), OutMax);
    }

    // ----- saf kurallar (test edilebilir) --------------------------------------

    /// <summary>Parcayi ust sinira kadar ekler; sigmayan kisim ve kesimden sonra gelen her sey atilir.
    /// Kesim bir vekil ciftini bolmez.</summary>
    internal static void Keep(Sink s, ReadOnlySpan<char> chunk, int max)
    {
        if (s.Cut) return;
        int room = max - s.Text.Length;
        if (chunk.Length <= room) { s.Text.Append(chunk); return; }
        if (room > 0) s.Text.Append(chunk[..(char.IsHighSurrogate(chunk[room - 1]) ? room - 1 : room)]);
        s.Cut = true;
    }

    /// <summary>timeoutMs yoksa ya da pozitif degilse 30 sn; int sinirina kirpilir.</summary>
    internal static int WaitMs(long? timeoutMs) => timeoutMs is > 0 ? (int)Math.Min(timeoutMs.Value, int.MaxValue) : DefaultTimeoutMs;

    /// <summary>Istekten calistirilacak dosya ve arguman satiri; gecersizse null ve neden.
    /// cmdline komuttan once gelir. Kabukta komut kabugun metnidir, oldugu gibi gecer.</summary>
    internal static (string File, string Args)? Plan(string? cmdline, string? command, string[]? args, string? shell, out string why)
    {
        why = "";
        string line;
        if (!string.IsNullOrWhiteSpace(cmdline))
        {
            if (string.IsNullOrEmpty(shell)) return Split(cmdline);
            line = cmdline;
        }
        else if (!string.IsNullOrWhiteSpace(command))
        {
            var rest = string.Join(" ", (args ?? []).Select(Quote));
            if (string.IsNullOrEmpty(shell)) return (command, rest);
            line = rest.Length == 0 ? command : command + " " + rest;
        }
        else
        {
            why = "komut yok";
            return null;
        }
        switch (shell.ToLowerInvariant())
        {
            // /s strips only the outer quotes, so the line reaches cmd unchanged.
            case "cmd": return ("cmd.exe", "/d /s /c \"" + line + "\"");
            case "powershell": return ("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command " + Quote(line));
        }
        why = "bilinmeyen kabuk: " + shell;
        return null;
    }

    /// <summary>CreateProcess kurali: ilk parca (tirnakliysa tirnak icindeki) dosyadir, kalani argumanlar.</summary>
    internal static (string File, string Args) Split(string cmdline)
    {
        var s = cmdline.TrimStart();
        if (s[0] == '"')
        {
            int q = s.IndexOf('"', 1);
            return q < 0 ? (s[1..], "") : (s[1..q], s[(q + 1)..].TrimStart());
        }
        int sp = s.IndexOfAny([' ', '\t']);
        return sp < 0 ? (s, "") : (s[..sp], s[(sp + 1)..].TrimStart());
    }

    /// <summary>Tek argumani CommandLineToArgvW kuraliyla tirnaklar: bosluk/tirnak yoksa oldugu gibi;
    /// tirnaktan onceki ters egik cizgiler ikiye katlanir, tirnak \" olur.</summary>
    internal static string Quote(string a)
    {
        if (a.Length > 0 && !a.Any(c => char.IsWhiteSpace(c) || c == '"')) return a;
        var sb = new StringBuilder("\"");
        int bs = 0;
        foreach (char c in a)
        {
            if (c == '\\') { bs++; continue; }
            if (c == '"') sb.Append('\\', bs * 2 + 1);
            else sb.Append('\\', bs);
            sb.Append(c);
            bs = 0;
        }
        // Backslashes before the closing quote are doubled so it stays a closing quote.
        return sb.Append('\\', bs * 2).Append('"').ToString();
    }

    /// <summary>Oyun: cikti alinmaz, kendi penceresiyle acilir, calisma klasoru verilmezse oyunun
    /// klasoru. Digerleri: stdout/stderr yakalanir, konsol penceresi acilmaz.</summary>
    internal static ProcessStartInfo StartInfo(string file, string args, string? cwd, bool game)
    {
        var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = cwd ?? "" };
        if (game)
        {
            if (cwd == null && Path.IsPathRooted(file)) psi.WorkingDirectory = Path.GetDirectoryName(file) ?? "";
            return psi;
        }
        psi.RedirectStandardOutput = psi.RedirectStandardError = true;
        psi.CreateNoWindow = true;
        return psi;
    }

    [DllImport("ole32.dll")] private static extern int CoInitializeEx(IntPtr p, uint flags);
}

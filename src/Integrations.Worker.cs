/*
 * Runs a second copy of this executable in "worker" mode and talks to it over redirected standard
 * input and output. EnsureWorker starts the process and gives it one background reader thread,
 * Command and StopWorker write text lines to its input, and ReadWorker posts each JSON-looking
 * output line for OnWorkerLine to parse into toast or tray messages. The shared worker field and
 * the tray icon cache are read and changed under the gate lock. ToastFromWorker and TrayDiff trim
 * and cap the data before it is sent.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace VmctlAgent;

internal static partial class Integrations
{
    private static void ReadWorker(Process p)
    {
        // Each started worker has one reader, the last to use it, so the process handle is
        // released here when its output ends, whether it exited, was stopped or was replaced.
        using var owned = p;
        try
        {
            string? line;
            // Reading stops only at end of stream, so a worker that hangs with its output still
            // open keeps this thread blocked.
            while ((line = p.StandardOutput.ReadLine()) != null)
            {
                // Lines not starting with '{' are dropped here, so only JSON objects reach
                // OnWorkerLine.
                if (line.Length > 0 && line[0] == '{') Post(new AgentMsg { Type = "worker-line", Detail = line });
            }
        }
        catch (Exception e) { Log.Write("[entegr] isci okuma: " + e.Message); }
        Log.Write("[entegr] isci cikti");
        // StopWorker and EnsureWorker replace or clear the field first, so a stopped or superseded
        // worker returns here and posts no worker-exit.
        lock (gate) { if (worker != p) return; worker = null; }
        Thread.Sleep(3000);
        Post(new AgentMsg { Type = "worker-exit" });
    }

    private static void RestartIfNeeded()
    {
        if (notifyOn || trayOn)
        {
            Log.Write("[entegr] isci yeniden baslatiliyor");
            // The three commands resend the current switches because a new worker starts without
            // them.
            if (EnsureWorker())
            {
                Command(notifyOn ? "notify on" : "notify off");
                Command(trayOn ? "tray on" : "tray off");
                Command(cohOn ? "dismiss on" : "dismiss off");
            }
        }
    }

    /// <summary>
    /// İşçi çalışıyorsa true. Değilse bu exe "worker" kipinde başlatılır; son bir dakikada beşten
    /// fazla başlatma olmaz, böylece hep çöken bir işçi durmadan yeniden başlatılmaz.
    /// </summary>
    private static bool EnsureWorker()
    {
        // A worker that has exited but whose reader has not yet cleared the field is treated as
        // gone.
        lock (gate) { if (worker is { HasExited: false }) return true; }
        var now = DateTime.UtcNow;
        while (restarts.Count > 0 && now - restarts.Peek() > TimeSpan.FromMinutes(1)) restarts.Dequeue();
        if (restarts.Count >= 5) { Log.Write("[entegr] isci cok sik baslatildi, bekleniyor"); return false; }
        // The attempt is counted before Process.Start, so failed starts also count toward the
        // limit.
        restarts.Enqueue(now);
        Process p;
        try
        {
            // BOM'suz UTF-8: ilk komut satırının başına görünmez bir karakter eklenmesin.
            p = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "worker")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardInputEncoding = new UTF8Encoding(false),
                StandardOutputEncoding = Encoding.UTF8,
            })!;
        }
        catch (Exception e) { Log.Write("[entegr] isci baslatilamadi: " + e.Message); return false; }
        lock (gate) worker = p;
        new Thread(() => ReadWorker(p)) { IsBackground = true, Name = "integrations-worker" }.Start();
        Log.Write($"[entegr] isci basladi (pid {p.Id})");
        return true;
    }

    private static void StopWorker()
    {
        Process? p;
        // Clearing the field before stopping makes ReadWorker skip its worker-exit message for
        // this process.
        lock (gate) { p = worker; worker = null; }
        if (p == null) return;
        try
        {
            p.StandardInput.WriteLine("quit");
            p.StandardInput.Flush();
            // After two seconds without exit, or if writing fails because the pipe is closed, the
            // process is killed.
            if (!p.WaitForExit(2000)) p.Kill();
        }
        catch { try { p.Kill(); } catch { } }
        Log.Write("[entegr] isci durduruldu");
    }

    private static void Command(string cmd)
    {
        Process? p;
        // Only the reference is taken under the lock, and the write happens outside it.
        lock (gate) p = worker;
        if (p == null) return;
        try
        {
            p.StandardInput.WriteLine(cmd);
            p.StandardInput.Flush();
        }
        catch (Exception e) { Log.Write("[entegr] komut " + cmd + ": " + e.Message); }
    }

    private static void OnWorkerLine(string s)
    {
        // Lines that start with '{' but are not valid JSON throw out of this method.
        using var doc = JsonDocument.Parse(s);
        var r = doc.RootElement;
        var kind = Str(r, "k");
        if (kind == "log" || kind == "state") { Log.Write("[entegr] isci: " + Str(r, "m")); return; }
        if (kind == "toast")
        {
            if (!notifyOn) return;
            var aumid = Str(r, "aumid");
            // A missing or non-integer id becomes 0.
            long id = r.TryGetProperty("id", out var v0) && v0.TryGetInt64(out var x0) ? x0 : 0;
            var msg = ToastFromWorker(id, Str(r, "app"), aumid, Str(r, "title"), Str(r, "body"));
            if (msg == null) return;
            // The icon is looked up only when the worker sent an app user model id.
            msg.Png = aumid.Length > 0 ? Icon(aumid) : null;
            Log.Write($"[entegr] bildirim #{id} {msg.App}");
            send?.Invoke(Proto.NotifyToast(msg.Id.GetValueOrDefault(), msg.App ?? "", msg.Aumid, msg.Title ?? "", msg.Body ?? "", msg.Png));
        }
        else if (kind == "tray")
        {
            if (!trayOn) return;
            if (!r.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array) return;
            var infos = new List<TrayInfo>();
            foreach (var e in items.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.Object) continue;
                // Entries without an integer id are skipped, not sent with id 0.
                if (!e.TryGetProperty("id", out var idEl) || !idEl.TryGetInt64(out var iid)) continue;
                infos.Add(new TrayInfo
                {
                    Id = iid,
                    Tip = Str(e, "tip"),
                    Png = Str(e, "png") is { Length: > 0 } p ? p : null,
                    Ovf = e.TryGetProperty("ovf", out var o) && o.ValueKind == JsonValueKind.True ? true : null,
                });
            }
            var delta = TrayDiff(infos);
            // traySeq goes up by one for every tray message, even when the delta is empty.
            send?.Invoke(Proto.TrayItems(++traySeq, delta));
            Log.Write($"[entegr] tepsi #{traySeq}: {delta.Length} simge ({delta.Count(x => x.Ovf == true)} gizli)");
        }
    }

    /// <summary>
    /// Missing, null or non-string properties all read as "", so callers never see null.
    /// </summary>
    private static string Str(JsonElement r, string n) => r.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    public static AgentMsg? ToastFromWorker(long id, string app, string aumid, string title, string body)
    {
        static string Cut(string s, int n) => s.Length <= n ? s : s.Substring(0, n);
        title = Cut(title.Trim(), 256);
        // Line endings are normalized before trimming and cutting, so a CRLF counts as one
        // character.
        body = Cut(body.Replace("\r\n", "\n").Trim(), 1000);
        if (title.Length == 0 && body.Length == 0) return null;
        // A toast with only a body is shown with that body as its title, for example title "  "
        // and body "Hi" become title "Hi" and body "".
        if (title.Length == 0) { title = body; body = ""; }
        return new AgentMsg
        {
            Type = "notify-toast",
            Id = id,
            App = Cut(app.Trim(), 128),
            Aumid = aumid.Length > 0 ? aumid : null,
            Title = title,
            Body = body,
        };
    }

    public static TrayInfo[] TrayDiff(List<TrayInfo> current)
    {
        lock (gate)
        {
            var present = new HashSet<long>();
            var delta = new List<TrayInfo>();
            foreach (var t in current)
            {
                var id = t.Id ?? 0;
                // Duplicate ids keep their first entry, and at most 64 entries are returned. An id
                // past the cap is still marked present, so its cached icon stays.
                if (!present.Add(id) || delta.Count >= 64) continue;
                string? png = t.Png;
                // An icon equal to the last one sent for that id goes out as null. An entry with
                // no icon leaves the cache unchanged.
                if (png != null && sentPng.TryGetValue(id, out var old) && old == png) png = null;
                else if (png != null) sentPng[id] = png;
                var info = new TrayInfo { Id = id };
                info.Tip = t.Tip.Length > 256 ? t.Tip.Substring(0, 256) : t.Tip;
                info.Png = png;
                info.Ovf = t.Ovf == true ? true : null;
                delta.Add(info);
            }
            // Ids missing from this list lose their cache entry, so their icon is sent again if
            // they come back.
            foreach (var k in sentPng.Keys.Where(k => !present.Contains(k)).ToList()) sentPng.Remove(k);
            return delta.ToArray();
        }
    }

    /// <summary>
    /// After this, the next TrayDiff sends every icon in full.
    /// </summary>
    public static void ResetTrayDiff() { lock (gate) sentPng.Clear(); }
}

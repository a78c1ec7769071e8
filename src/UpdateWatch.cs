/*
 * Watches a Windows guest for update activity and reports each newly begun phase to the host. Run
 * polls on a timer and fills a set of observed phases, either from a one-shot simulation file or
 * from registry keys and running processes. UpdateWatchLogic.Step then picks which phase, if any,
 * to send, and each send carries a sequence number that HandleAck later logs.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace VmctlAgent;

internal sealed class UpdateWatchLogic
{
    public static readonly TimeSpan MinGap = TimeSpan.FromMinutes(20);
    /// <summary>
    /// Holds the phases already seen in the current episode. A phase counts as new only while it is
    /// absent from this set, and it is dropped once it is no longer observed.
    /// </summary>
    private readonly HashSet<string> active = new();
    /// <summary>
    /// Records when the last candidate was returned. Candidates held back by the gap do not update
    /// it.
    /// </summary>
    private DateTime? lastSent;

    /// <summary>
    /// Returns at most one phase per call. All observed phases are marked active even when the gap
    /// holds the result back, so a held-back phase is not reported later while it persists. For
    /// example, install at t0 is returned, reboot-pending at t0+5 min gives null, and at t0+30 min
    /// it still gives null.
    /// </summary>
    public string? Step(IReadOnlyCollection<string> observed, DateTime now, bool bypassGap = false)
    {
        active.RemoveWhere(p => !observed.Contains(p));
        string? candidate = null;
        // The array order sets the priority: reboot-pending beats install, and install beats
        // download.
        foreach (var p in new[] { "reboot-pending", "install", "download", "manual" })
        {
            if (observed.Contains(p) && !active.Contains(p) && candidate == null) candidate = p;
        }
        if (candidate == null) return null;
        foreach (var p in observed) active.Add(p);
        // Simulated phases pass bypassGap, so they ignore the 20-minute gap.
        if (!bypassGap && lastSent is { } t && now - t < MinGap) return null;
        lastSent = now;
        return candidate;
    }

    public static string Normalize(string raw)
    {
        var p = raw.Trim().ToLowerInvariant();
        // A bare reboot becomes reboot-pending. Any unknown text becomes the empty string, which
        // Run treats as no phase.
        return p == "download" || p == "install" || p == "reboot-pending" || p == "manual" ? p
            : p == "reboot" ? "reboot-pending" : "";
    }

    /// <summary>
    /// Prints one line per check and returns 0 only when every check passes.
    /// </summary>
    public static int SelfTest()
    {
        int fail = 0;
        void Eq(string what, string? got, string? want)
        {
            if (got == want) Console.WriteLine($"ok   {what}");
            else { fail++; Console.WriteLine($"FAIL {what}: beklenen {want ?? "null"} / gelen {got ?? "null"}"); }
        }
        var t0 = new DateTime(2026, 5, 14, 10, 0, 0, DateTimeKind.Utc);
        var l = new UpdateWatchLogic();
        Eq("boş", l.Step(Array.Empty<string>(), t0), null);
        Eq("install ilk", l.Step(["install"], t0), "install");
        Eq("install sürüyor", l.Step(["install"], t0.AddMinutes(1)), null);
        Eq("install bitti, reboot hemen (MinGap)", l.Step(["reboot-pending"], t0.AddMinutes(5)), null);
        Eq("reboot sürüyor, MinGap sonrası tekrar yok", l.Step(["reboot-pending"], t0.AddMinutes(30)), null);
        Eq("koşullar kalktı", l.Step(Array.Empty<string>(), t0.AddMinutes(40)), null);
        Eq("yeni install bölümü", l.Step(["install"], t0.AddMinutes(60)), "install");

        var l2 = new UpdateWatchLogic();
        Eq("ikisi birden → reboot-pending öncelikli", l2.Step(["install", "reboot-pending"], t0), "reboot-pending");
        Eq("ikisi sürüyor", l2.Step(["install", "reboot-pending"], t0.AddHours(2)), null);
        Eq("benzetim MinGap'i aşar", l2.Step(["install", "reboot-pending", "download"], t0.AddHours(2).AddMinutes(1), bypassGap: true), "download");

        Eq("Normalize reboot", Normalize(" Reboot\r\n"), "reboot-pending");
        Eq("Normalize bilinmeyen", Normalize("xyz"), "");
        Eq("Normalize install", Normalize("INSTALL"), "install");
        Console.WriteLine(fail == 0 ? "SELFTEST-UPDATE OK" : $"SELFTEST-UPDATE BAŞARISIZ ({fail})");
        return fail == 0 ? 0 : 1;
    }
}

internal static class UpdateWatch
{
    private static long seq;

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static void Run(ManualResetEventSlim stopping, Action<byte[]> send)
    {
        // Setting this variable to 0 turns the watcher off entirely.
        if (Environment.GetEnvironmentVariable("VMCTL_UPDATE_WATCH") == "0") return;
        var logic = new UpdateWatchLogic();
        var first = true;
        // Wait returns true once stopping is set, which ends the loop. The first poll comes after
        // 15 s and later ones every 30 s.
        while (!stopping.Wait(first ? 15_000 : 30_000))
        {
            first = false;
            try
            {
                var observed = new HashSet<string>();
                var simulated = false;
                var simPath = @"C:\ProgramData\vmctl\update-sim";
                if (File.Exists(simPath))
                {
                    var sim = UpdateWatchLogic.Normalize(File.ReadAllText(simPath));
                    // Deleting the file after reading makes the simulation one-shot; a failed
                    // delete is ignored.
                    try { File.Delete(simPath); } catch { }
                    if (sim != "") { observed.Add(sim); simulated = true; }
                }
                // A simulation skips the real probe, so download and manual can only come from the
                // simulation file.
                if (!simulated) Probe(observed);
                var cand = logic.Step(observed, DateTime.UtcNow, bypassGap: simulated);
                if (cand == null) continue;
                var detail = simulated ? "benzetim" : Detail(cand);
                Log.Write($"[güncelleme] host'a bildiriliyor: {cand} {detail}");
                // The static counter is shared by every Run call, so numbering starts at 1.
                send(Proto.UpdatePending(cand, detail, Interlocked.Increment(ref seq)));
            }
            catch (Exception ex)
            {
                // Any failure is logged, and the loop moves on to the next poll.
                Log.Write($"[güncelleme] izleme hatası: {ex.Message}");
            }
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void Probe(HashSet<string> observed)
    {
        // The mere existence of either registry key is enough to signal a pending reboot.
        if (KeyExists(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired")
            || KeyExists(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
            observed.Add("reboot-pending");
        if (Running("TiWorker") || Running("wuauclt")) observed.Add("install");
    }

    private static string Detail(string phase) => phase switch
    {
        "reboot-pending" => "Windows Update yeniden başlatma bekliyor",
        "install" => "Windows Update kuruyor (TiWorker)",
        _ => "",
    };

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool KeyExists(string sub)
    {
        using var k = Registry.LocalMachine.OpenSubKey(sub);
        return k != null;
    }

    private static bool Running(string name)
    {
        var p = Process.GetProcessesByName(name);
        // Only the count is needed, so the process objects are disposed right away.
        foreach (var x in p) x.Dispose();
        return p.Length > 0;
    }

    public static void HandleAck(AgentMsg m)
    {
        // Name is logged only when Ok is true.
        Log.Write($"[güncelleme] host yanıtı seq={m.Seq}: {(m.Ok == true ? "yedek alındı " + m.Name : "yedek alınmadı")} {m.Detail}");
    }
}

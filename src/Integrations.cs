/*
 * Runs one background STA thread that takes queued AgentMsg requests in order and turns them into
 * text commands for a worker process, tracking whether notifications, the tray and coherence are
 * wanted. Start must set the outbound callback and launch the thread; Post can then queue messages
 * from any thread. The flags shown here change only inside Handle on that thread. Apply stops the
 * worker when neither notifications nor tray are wanted, and otherwise makes sure the worker runs
 * and resends all three switches.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using Microsoft.Win32;

namespace VmctlAgent;

internal static partial class Integrations
{
    /// <summary>
    /// Native entry points for COM setup, window enumeration and activation, and process identity
    /// queries; PreserveSig keeps the HRESULT as the return value instead of throwing.
    /// </summary>
    [DllImport("ole32.dll", PreserveSig = true)]
    private static extern int CoInitializeEx(IntPtr r, uint a);
    [DllImport("ole32.dll", PreserveSig = true)]
    private static extern unsafe int PropVariantClear(byte* p);
    [DllImport("shell32.dll", PreserveSig = true)]
    private static extern int SHGetPropertyStoreForWindow(
        IntPtr h, ref Guid iid, out IntPtr ppv);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] private static extern bool EnumWindows(IntPtr cb, IntPtr l);
    [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr h, uint u);
    [DllImport("user32.dll")] private static extern IntPtr GetWindowLongPtrW(IntPtr h, int i);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr h);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int cmd);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] private static extern bool BringWindowToTop(IntPtr h);
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint a, uint b, bool f);
    [DllImport("user32.dll")] private static extern void SwitchToThisWindow(IntPtr h, bool alt);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll")] private static extern IntPtr OpenProcess(uint acc, bool inh, uint pid);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetApplicationUserModelId(IntPtr hProc, ref uint len, [Out] char[] id);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageNameW(
        IntPtr hProc, uint flags, [Out] char[] sb, ref uint size);

    private static Action<byte[]>? send;
    private static Process? worker;
    /// <summary>
    /// Last requested states; Handle compares against them so repeated identical requests do no
    /// extra work.
    /// </summary>
    private static bool notifyOn, trayOn, cohOn;
    private static long traySeq;
    private static Func<IntPtr, bool>? enumCb;

    /// <summary>
    /// Goes through the queue so the change is handled on the loop thread, in order with other
    /// messages.
    /// </summary>
    public static void CoherenceActive(bool a) { Post(new AgentMsg { Type = "coh-active", Enabled = a }); }

    public static void Start(Action<byte[]> a)
    {
        // Assigned before the thread starts, so Loop cannot see it unset.
        send = a;
        var th = new Thread(Loop) { IsBackground = true, Name = "integrations" };
        // Must be set before Start; it matches the apartment-threaded COM setup in Loop.
        th.SetApartmentState(ApartmentState.STA);
        th.Start();
    }

    public static void Post(AgentMsg m) { work.Add(m); }

    /// <summary>
    /// Queues both unsubscribes, which makes Apply stop the worker later on the loop thread.
    /// </summary>
    public static void Stop()
    {
        Post(new AgentMsg { Type = "notify-subscribe", Enabled = false });
        Post(new AgentMsg { Type = "tray-subscribe", Enabled = false });
    }

    private static void Loop()
    {
        // Runs once, before any message, so COM calls made by handlers happen in this thread's
        // single-threaded apartment.
        CoInitializeEx(IntPtr.Zero, 2); // COINIT_APARTMENTTHREADED
        foreach (var m in work.GetConsumingEnumerable())
        {
            // A failing message is logged and skipped so it does not end the consuming loop.
            try { Handle(m); }
            catch (Exception ex) { Log.Write($"[entegr] {m.Type}: {ex.Message}"); }
        }
    }

    private static void Handle(AgentMsg m)
    {
        switch (m.Type)
        {
            case "notify-subscribe":
                // A null Enabled counts as false, so a message without it turns notifications off.
                if (notifyOn != (m.Enabled ?? false))
                {
                    notifyOn = m.Enabled ?? false;
                    Log.Write("[entegr] bildirimler " + (notifyOn ? "acik" : "kapali"));
                    Apply();
                }
                break;
            case "coh-active":
                if (cohOn != (m.Enabled ?? false))
                {
                    cohOn = m.Enabled ?? false;
                    // Coherence only switches the worker's dismiss mode; it never starts or stops
                    // the worker.
                    Command(cohOn ? "dismiss on" : "dismiss off");
                }
                break;
            case "tray-subscribe":
                // Every enable request clears the PNG cache under gate, even when the tray is
                // already on.
                if (m.Enabled == true)
                { lock (gate) { sentPng.Clear(); } } // abonelik tazeme: PNG önbelleği boşalt
                // A repeated enable asks the worker for a refresh; a repeated disable does
                // nothing.
                if (trayOn == (m.Enabled ?? false))
                {
                    if (m.Enabled == true) Command("tray refresh");
                }
                else
                {
                    trayOn = m.Enabled ?? false;
                    Log.Write("[entegr] tepsi " + (trayOn ? "acik" : "kapali"));
                    Apply();
                }
                break;
            case "tray-click":
                // Clicks are dropped while the tray is off or when no id is given.
                if (!trayOn || m.Id == null) break;
                // Only right and double pass through; any other or null button becomes left, so Id
                // 7 with Button "middle" sends "click 7 left".
                Command($"click {m.Id.Value} {(m.Button == "right" || m.Button == "double" ? m.Button : "left")}");
                break;
            case "notify-activate":
                Activate(m.Aumid);
                break;
            case "worker-exit":
                RestartIfNeeded();
                break;
            case "worker-line":
                OnWorkerLine(m.Detail ?? "");
                break;
        }
    }

    private static void Apply()
    {
        // With neither subscription wanted the worker is not needed.
        if (!notifyOn && !trayOn) { StopWorker(); return; }
        // If the worker cannot be ensured, no commands are sent.
        if (!EnsureWorker()) return;
        // All three states are resent so a newly started worker matches the current flags.
        Command(notifyOn ? "notify on" : "notify off");
        Command(trayOn ? "tray on" : "tray off");
        Command(cohOn ? "dismiss on" : "dismiss off");
    }
}

/*
 * Runs coherence mode on its own STA thread, which owns a message-only window. Host messages
 * queued by Post are drained there, and the thread sends back throttled snapshots of the visible
 * top-level windows through the callback given to Start. WinEvent hooks, the shell hook and timers
 * all arrive on that same thread, so most dictionaries and lists here are touched only by it. The
 * low-level keyboard hook runs on a second thread and hands snap commands over by posting
 * WmKeySnap. Activation changes the taskbar, work area, DWM look and theme, and keeps the
 * originals in fields and under the registry so that deactivation, or the next start after a
 * crash, can restore them. New windows are placed onto host screen slices, and maximized or
 * arranged windows are clamped to them with capped retries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using VmctlAgent;

namespace VmctlAgent;

/// <summary>
/// Mac icin uyum (coherence) kipi: Mac'ten gelen pencere komutlarini uygular, yeni pencereleri
/// ekranlara yerlestirir, klavyeyle yaslar; calisma alanini, gorev cubugunu ve temayi ayarlar.
/// </summary>
internal static partial class Coherence
{
    /// <summary>
    /// Private messages for the coherence window, in the WM_APP range so they cannot clash with
    /// system messages. Kick drains the inbox, KeySnap carries a keyboard command in wParam and the
    /// target window in lParam, Rate is the high-resolution throttle tick, and State asks for a
    /// snapshot.
    /// </summary>
    private const uint WmKick = 0x8014, WmKeySnap = 0x8015, WmRate = 0x8016, WmState = 0x8017;
    /// <summary>
    /// WM_TIMER ids on the coherence window. TimerRate stands in for the throttle when the one-shot
    /// timer is unusable, TimerPeriodic is the 500 ms poll while active, and TimerSnap is a 30 ms
    /// refresh after a command.
    /// </summary>
    private const int TimerRate = 1, TimerPeriodic = 2, TimerSnap = 3;
    /// <summary>
    /// HKCU subkey holding the restore copies (TaskbarState, DropShadow, FrameLook, Theme) and the
    /// KeySnap switch, which KeySnapActive reads.
    /// </summary>
    private const string LookKey = @"Software\vmctl\Coherence";
    private const string ThemeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    /// <summary>
    /// Posts WmRate when it fires. When its Ok is false, ArmRate uses a plain WM_TIMER instead.
    /// </summary>
    private static HiResOneShot? rateTimer;
    /// <summary>
    /// Stays zero until Loop has created the window, so a Post before then only queues the message.
    /// </summary>
    private static nint hwnd;
    /// <summary>
    /// Host callback set by Start. Every outgoing message (snapshots, icons, status, flash) goes
    /// through it, and calls are skipped while it is null.
    /// </summary>
    private static Action<byte[]>? send;
    private static bool active;
    /// <summary>
    /// WinEvent hook handles, installed by SetActive(true) and removed by SetActive(false). Zero
    /// means not installed.
    /// </summary>
    private static nint hookA;
    private static nint hookB;
    /// <summary>
    /// Sequence number of window-list messages. It rises only when a snapshot is actually sent.
    /// </summary>
    private static long seq;
    /// <summary>
    /// Key of the last window list sent. Null makes the next snapshot go out even if nothing
    /// changed.
    /// </summary>
    private static byte[]? lastKey;
    /// <summary>
    /// Work area as it was before the first apply. ApplyWorkArea(false) restores it and clears it.
    /// </summary>
    private static RECT? savedWorkArea;
    /// <summary>
    /// Work area this code last set, or null while none is applied. Keyboard snapping, clamping and
    /// placement also use it as the single-screen fallback.
    /// </summary>
    private static RECT? appliedWorkArea;
    /// <summary>
    /// Hidden shell-hook window and the registered SHELLHOOK message id. While shellMsg is zero,
    /// ShellHook claims no message.
    /// </summary>
    private static nint shellHwnd;
    private static uint shellMsg;
    /// <summary>
    /// Availability of IsWindowArranged: 0 untested, 1 present, -1 export absent, after which it is
    /// never called again.
    /// </summary>
    private static int arrangedApi;
    /// <summary>
    /// Window inside a user move/size loop, between MOVESIZESTART and MOVESIZEEND. Its location
    /// changes are not clamped until the loop ends.
    /// </summary>
    private static nint maxMoving;
    private static int shellHookCount;
    private static string shellHookState = "kabuk kancasi yok";

    // ------------------------------------------------------------------
    // pencere gozlemi
    // ------------------------------------------------------------------
    private static readonly CoherenceRateGate rate = new(16);
    /// <summary>
    /// Filled by Post from any thread and drained only on the coherence thread at WmKick, so Handle
    /// always runs there.
    /// </summary>
    private static readonly ConcurrentQueue<AgentMsg> inbox = new();
    /// <summary>
    /// Ids of windows whose icon has already gone to the host in this session. Cleared on each
    /// activation.
    /// </summary>
    private static readonly HashSet<long> iconSent = [];
    /// <summary>
    /// Cache from pid to exe file name. Failures are cached as null as well, and the whole cache is
    /// cleared once it passes 512 entries.
    /// </summary>
    private static readonly Dictionary<uint, string?> procNames = [];
    /// <summary>
    /// Taskbar appbar state captured before the first change. uint.MaxValue means nothing is saved.
    /// </summary>
    private static uint savedAppBarState = uint.MaxValue;
    /// <summary>
    /// Static because EnumProc is an unmanaged callback and cannot capture a local. EnumProc fills
    /// it from the top of the z-order down during Snapshot.
    /// </summary>
    private static readonly List<nint> enumBuf = [];
    /// <summary>
    /// Band windows chosen in the first pass of Snapshot. They are listed ahead of every window in
    /// enumBuf.
    /// </summary>
    private static readonly List<nint> bandBuf = [];
    // Klavye yaslamasinin atladigi kabuk/sistem pencere siniflari.
    private static readonly HashSet<string> SkipClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Shell_TrayWnd", "Shell_SecondaryTrayWnd", "Progman", "WorkerW",
        "vmctl-agent-user", "vmctl-coherence",
        "Windows.UI.Core.CoreWindow", "ApplicationManager_ImmersiveShellWindow",
        "Shell_InputSwitchTopLevelWindow", "EdgeUiInputTopWndClass", "EdgeUiInputWndClass",
        "NativeHWNDHost", "Internet Explorer_Hidden", "TopLevelWindowForOverflowXamlIsland",
        "XamlExplorerHostIslandWindow", "ForegroundStaging", "MultitaskingViewFrame",
        "Shell_LightDismissOverlay", "PseudoConsoleWindow",
    };

    /// <summary>
    /// Per window, the last crop diagnostic logged and how many lines were logged. Each window gets
    /// at most 12 lines, and the map is cleared past 512 entries.
    /// </summary>
    private static readonly Dictionary<nint, (string Diag, int N)> frameLogged = [];

    // ------------------------------------------------------------------
    // Klavye: Win+Sol/Sag, Win+Shift+Yukari ve Win+Asagi ile yaslama.
    // ------------------------------------------------------------------
    private static readonly nint KeyMarker = new(0x766D6374);
    /// <summary>
    /// Arrow keys whose key-down was swallowed. The matching key-up is swallowed too, so the
    /// application never sees an unpaired key-up.
    /// </summary>
    private static readonly HashSet<int> swallowUp = [];
    /// <summary>
    /// Ids of windows snapped by keyboard. It is concurrent because the hook thread reads it in
    /// KeyFilter while the coherence thread writes it.
    /// </summary>
    private static readonly ConcurrentDictionary<long, byte> keySnapped = new();
    /// <summary>
    /// Per window: the snap state, the rect it was placed at, and the rect it had before its first
    /// snap. Restore returns the window to that last rect.
    /// </summary>
    private static readonly Dictionary<long, (CoherenceSnap.KeyState S, Coherence.RECT Seen, Coherence.RECT Start)> keySnap = [];
    /// <summary>
    /// Written on the coherence thread and read on the keyboard hook thread.
    /// </summary>
    private static volatile bool keySnapOn;
    private static System.Threading.Thread? keyThread;
    /// <summary>
    /// Bit 1 is set while left Win is held and bit 2 while right Win is held. It is touched only on
    /// the hook thread.
    /// </summary>
    private static int winMask;

    // ------------------------------------------------------------------
    // Mac zarif arayuz: DWM pencere golgesi kapatilir (golge host'ta).
    // ------------------------------------------------------------------
    private static int savedDropShadow = -1;
    /// <summary>
    /// Windows given the frame attributes, with the time of the first apply, how many timed
    /// reapplies have been done, and the rect seen at the last apply.
    /// </summary>
    private static readonly Dictionary<nint, (long When, int Boots, Coherence.RECT Sent)> framed = [];
    /// <summary>
    /// Delays after the first apply at which the attributes are set again. Once all three are used,
    /// only a change of rect triggers a reapply.
    /// </summary>
    private static readonly long[] FrameReapplyMs = [500, 2000, 5000];
    // ------------------------------------------------------------------
    // Mac zarif arayuz: acik/koyu temayi Mac'inkine esler
    // ------------------------------------------------------------------
    private static int savedTheme = -1;

    // ------------------------------------------------------------------
    // Pencere yerlesimi: yeni acilan ust pencereler Mac'ten gelen ekran dilimlerine tasinir.
    // ------------------------------------------------------------------
    private static readonly HashSet<long> placeSeen = [];
    /// <summary>
    /// Most recently activated windows, newest first, at most 8.
    /// </summary>
    private static readonly List<long> placeActive = [];
    /// <summary>
    /// Last placements, at most 16, so that CoherencePlacement.Decide can see where recent windows
    /// went.
    /// </summary>
    private static readonly List<(long Id, CoherencePlacement.PRect Rect)> placeRecent = [];
    /// <summary>
    /// Windows waiting for placement: when waiting started and how many times they were placed.
    /// PlacementTick retries them for up to 3 s.
    /// </summary>
    private static readonly Dictionary<long, (long Start, int Tries)> placePending = [];

    /// <summary>
    /// Latest host settings. The defaults hold until a coh-config message arrives.
    /// </summary>
    private static CohInfo config = new();
    /// <summary>
    /// Windows the host was told are flashing. Cleared on activation so every flash is reported
    /// again.
    /// </summary>
    private static readonly HashSet<long> flashing = [];

    // ------------------------------------------------------------------
    // Buyutme aktarimi: buyutulmus/yaslanmis pencereler Mac ekran dilimine sigdirilir.
    // ------------------------------------------------------------------
    private static readonly Dictionary<long, RECT> clampedTo = [];
    /// <summary>
    /// Clamp attempts counted inside a 2 s window that starts at the first attempt.
    /// </summary>
    private static readonly Dictionary<long, (int Tries, long Stamp)> clampTries = [];
    /// <summary>
    /// Time of the last clamping SetWindowPos, used to spot a target that was just sent.
    /// </summary>
    private static readonly Dictionary<long, long> maxSentAt = [];
    /// <summary>
    /// Tick time at which MaxTick runs a window through OnMaxEvent again.
    /// </summary>
    private static readonly Dictionary<long, long> maxRecheck = [];
    /// <summary>
    /// How many times a window hit the 5-try limit. Once it passes 3, clamping that window stops
    /// until it reaches its target or is destroyed.
    /// </summary>
    private static readonly Dictionary<long, int> maxFuses = [];
    /// <summary>
    /// Windows whose location changed while the left button was down. MaxTick handles them after
    /// release.
    /// </summary>
    private static readonly HashSet<long> maxPending = [];

    // ------------------------------------------------------------------

    public static void Start(Action<byte[]> a)
    {
        // Must be set before the thread starts, because Loop and everything it calls read send.
        send = a;
        // A background thread does not keep the process alive. All windows, hooks and timers of
        // coherence mode belong to this thread.
        var t = new Thread(Loop) { IsBackground = true, Name = "coherence" };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }

    public static void Post(AgentMsg a)
    {
        // Enqueueing comes first. If hwnd is still zero, the kick that Loop posts after creating
        // the window drains this message.
        inbox.Enqueue(a);
        if (hwnd != 0)
            Native.PostMessageW(hwnd, WmKick, 0, 0);
    }

    // Uyum is parcaciginin govdesi: ileti penceresi, oran zamanlayicisi, kabuk kancasi ve ileti dongusu.
    private static unsafe void Loop()
    {
        // Per-monitor-aware-v2: window rects, screen metrics and moves on this thread are in the
        // same physical coordinates as the host.
        try { SetThreadDpiAwarenessContext(-4); } catch { } // PER_MONITOR_AWARE_V2
        // Module handle of the running executable, used both for the window class and for the
        // windows created from it.
        var inst = Native.GetModuleHandleW(null);
        // The class is registered once per process and never unregistered, so the name stays
        // allocated. StartFlashHook creates its shell window from the same class.
        var wc = new Native.WNDCLASSEXW
        {
            cbSize = (uint)sizeof(Native.WNDCLASSEXW),
            lpfnWndProc = (nint)(delegate* unmanaged[Stdcall]<nint, uint, nint, nint, nint>)&WndProc,
            hInstance = inst,
            lpszClassName = Marshal.StringToHGlobalUni("vmctl-coherence"),
        };
        // A failed registration is only logged. CreateWindowExW then decides whether the thread
        // can go on.
        if (Native.RegisterClassExW(ref wc) == 0)
            Log.Write($"[coherence] pencere sinifi {Marshal.GetLastWin32Error()}");
        // HWND_MESSAGE makes a message-only window: it is never shown, but it receives posted
        // messages and WM_TIMER.
        var h = Native.CreateWindowExW(0, "vmctl-coherence", "vmctl-coherence", 0, 0, 0, 0, 0,
                                       Native.HWND_MESSAGE, 0, inst, 0);
        // Without this window nothing can be posted here, so the thread ends and coherence stays
        // inert.
        if (h == 0)
        {
            Log.Write($"[coherence] ileti penceresi {Marshal.GetLastWin32Error()}");
            return;
        }
        // The timer is bound to the window before hwnd is published. A Post can therefore never
        // arrive before a rate timer exists.
        rateTimer = new HiResOneShot(h, WmRate);
        if (!rateTimer.HighRes)
            Log.Write("[coherence] yuksek cozunurluklu zamanlayici yok" + (rateTimer.Ok ? "" : ", WM_TIMER kullanilacak"));
        hwnd = h;
        // Crash recovery runs before anything else touches the taskbar.
        RestoreTaskbarAfterCrash();
        // The shell-hook window is created from the class registered above, so its messages also
        // reach WndProc.
        StartFlashHook(inst);
        // Messages posted before hwnd was set are still in the inbox. This first kick drains them.
        Native.PostMessageW(h, WmKick, 0, 0);
        // GetMessageW returns 0 on WM_QUIT and -1 on error, and both end the loop.
        while (Native.GetMessageW(out var m, 0, 0, 0) > 0)
        {
            Native.TranslateMessage(ref m);
            Native.DispatchMessageW(ref m);
        }
    }

    /// <summary>
    /// UnmanagedCallersOnly lets its address be taken as a native function pointer. Exceptions must
    /// not leave it, hence the catch below.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static nint WndProc(nint h, uint m, nint w, nint l)
    {
        try
        {
            // Posted by KeyFilter on the hook thread. wParam is the KeyCmd and lParam the window
            // that was foreground then.
            if (m == WmKeySnap)
            {
                KeySnapApply((CoherenceSnap.KeyCmd)(int)w, l);
                return 0;
            }
            if (m == WmKick)
            {
                // Drains everything queued, including several messages behind a single kick.
                while (inbox.TryDequeue(out var a))
                    Handle(a);
                return 0;
            }
            // Posted by RateEvent when the gate allows an immediate snapshot. It is ignored once
            // inactive.
            if (m == WmState)
            {
                if (active) Snapshot(false);
                return 0;
            }
            if (m == WmRate)
            {
                RateTick();
                return 0;
            }
            // All three timers arrive here. TimerRate is one-shot and TimerSnap is killed so it
            // fires once. Any timer snapshots while active, and only the periodic one also runs
            // the work-area, placement and clamp checks.
            if (m == 0x0113 /*WM_TIMER*/)
            {
                if (w == TimerRate)
                {
                    KillTimer(h, TimerRate);
                    RateTick();
                    return 0;
                }
                if (w == TimerSnap)
                    KillTimer(h, TimerSnap);
                if (active)
                    Snapshot(false);
                if (active && w == TimerPeriodic)
                {
                    CheckWorkArea();
                    PlacementTick();
                    MaxTick();
                }
                return 0;
            }
            // shellMsg is registered at run time rather than being a constant, so it is tested
            // after the fixed ids.
            if (ShellHook(m, w, l))
                return 0;
        }
        catch (Exception e) { Log.Write($"[coherence] {e.Message}"); }
        // Unhandled messages, and messages whose handler threw, fall through to default
        // processing.
        return Native.DefWindowProcW(h, m, w, l);
    }

    private static void Handle(AgentMsg a)
    {
        // Unknown message types are ignored.
        switch (a.Type)
        {
            case "coherence": SetActive(a.Enabled == true); break;
            case "window-cmd": Command(a); break;
            // The theme is reapplied because a new config may carry a different Dark value.
            case "coh-config": ApplyConfig(a); ApplyTheme(true); break;
            case "coh-new-window": NewWindow(a); break;
        }
    }

    // Uyum kipini acar/kapatir; her boru kopusunda false ile de cagrilir, ayni duruma ikinci cagri bir sey yapmaz.
    private static unsafe void SetActive(bool on)
    {
        // Repeated calls with the same value return here, so the hooks and saved state are never
        // set up twice.
        if (on == active) return;
        // active is set before the look is applied, because ApplyTheme acts only while active.
        active = on;
        Log.Write("[coherence] uyum kipi " + (on ? "acik" : "kapali"));
        if (on)
        {
            // WinEvent callback passed as a native function pointer.
            var fn = (nint)(delegate* unmanaged[Stdcall]<nint, uint, nint, int, int, uint, uint, void>)&OnWinEvent;
            // Out-of-context hooks (called on this thread, which pumps messages), skipping our own
            // process: A covers EVENT_SYSTEM_FOREGROUND..MINIMIZEEND (with MOVESIZESTART/END), B
            // covers EVENT_OBJECT_CREATE..NAMECHANGE (with DESTROY and LOCATIONCHANGE).
            hookA = SetWinEventHook(0x0003, 0x0017, 0, fn, 0, 0, 2 /*WINEVENT_SKIPOWNPROCESS*/);
            hookB = SetWinEventHook(0x8000, 0x800C, 0, fn, 0, 0, 2 /*WINEVENT_SKIPOWNPROCESS*/);
            if (hookA == 0 || hookB == 0)
                Log.Write($"[coherence] olay kancasi kurulamadi ({hookA}/{hookB})");
            // Drives the 500 ms snapshot poll and the work-area, placement and clamp ticks.
            SetTimer(hwnd, TimerPeriodic, 500, 0);
            // With true, HideTaskbar saves the appbar state and clears autohide. With false, it
            // restores the saved state. Either way every taskbar window is shown without
            // activation.
            HideTaskbar(!showTaskbar);
            ApplyWorkArea(true);
            ApplyLook(true);
            KeySnapActive(true);
            Integrations.CoherenceActive(true);
            // A new session gets the full list and every icon again, even if nothing changed since
            // the last one.
            iconSent.Clear();
            lastKey = null;
            flashing.Clear();
            // A forced snapshot, so the host gets a full list even when it matches the last key.
            Snapshot(true);
            // Tells the host about a secure or lock desktop and about low memory at the moment of
            // activation.
            ReportBlockers();
            ReportShellHook();
        }
        else
        {
            // Teardown undoes the setup steps in the same order and clears the handles so a later
            // activation installs fresh hooks.
            if (hookA != 0) UnhookWinEvent(hookA);
            if (hookB != 0) UnhookWinEvent(hookB);
            hookA = hookB = 0;
            KillTimer(hwnd, TimerPeriodic);
            HideTaskbar(false);
            ApplyWorkArea(false);
            ApplyLook(false);
            KeySnapActive(false);
            Integrations.CoherenceActive(false);
        }
    }

    [UnmanagedCallersOnlyAttribute(CallConvs = [typeof(CallConvStdcall)])]
    private static void OnWinEvent(nint hook, uint ev, nint h, int idObject, int idChild,
                                   uint thread, uint time)
    {
        // Only whole-window events (OBJID_WINDOW, CHILDID_SELF) are used, and none while inactive.
        if (idObject != 0 /*OBJID_WINDOW*/ || idChild != 0 || !active)
            return;
        // 0x800B is EVENT_OBJECT_LOCATIONCHANGE. Flag 2 is GA_ROOT, so a window that is not its
        // own root is a child.
        if (ev == 0x800B && h != 0 && GetAncestor(h, 2) != h)
            return; // alt pencerelerin LOCATIONCHANGE olaylari
        // Location change, destroy, move/size start and move/size end feed the clamp logic before
        // the snapshot request.
        if (ev == 0x800B || ev == 0x8001 || ev == 10 || ev == 11)
        {
            OnMaxEvent(ev, h);
        }
        // Every event that passes the filter asks the rate gate for a snapshot.
        RateEvent();
    }

    private static void RateEvent()
    {
        var wait = rate.OnEvent(CoherenceRateGate.NowMs());
        // The snapshot is posted rather than taken here, so it runs from the message loop and not
        // inside the hook callback.
        if (wait == 0)
            Native.PostMessageW(hwnd, WmState, 0, 0);
        else if (wait is { } timeout)
            ArmRate(timeout);
    }

    private static void RateTick()
    {
        // The timer asks the gate again. A new non-zero wait rearms it, and null drops the tick.
        var wait = rate.OnTimer(CoherenceRateGate.NowMs());
        if (wait == 0)
        {
            if (active) Snapshot(false);
        }
        else if (wait is { } timeout) ArmRate(timeout);
    }

    private static void ArmRate(double wait)
    {
        // The WM_TIMER fallback works in whole ms with a 10 ms floor. For example, a wait of 3.2
        // arms 10 ms and a wait of 14.1 arms 15 ms.
        if (rateTimer?.Ok == true) rateTimer.Arm(wait);
        else SetTimer(hwnd, TimerRate, (uint)Math.Max(10, Math.Ceiling(wait)), 0);
    }

    // ------------------------------------------------------------------
    // gorev cubugu
    // ------------------------------------------------------------------

    [DllImport("shell32.dll")]
    private static extern nint SHAppBarMessage(uint msg, ref APPBARDATA d);

    /// <summary>
    /// Layout of the shell32 APPBARDATA structure. Only cbSize and lParam are filled here.
    /// </summary>
    private struct APPBARDATA
    {
        public uint cbSize;
        public nint hWnd;
        public uint uCallbackMessage;
        public uint uEdge;
        public RECT rc;
        public nint lParam;
    }

    private static void HideTaskbar(bool hide)
    {
        var d = new APPBARDATA { cbSize = (uint)Marshal.SizeOf<APPBARDATA>() };
        if (hide)
        {
            // ABM_GETSTATE returns the current state bits, with bit 1 meaning autohide.
            var st = (uint)SHAppBarMessage(4 /*ABM_GETSTATE*/, ref d);
            // Only the first call keeps the state, so reapplying after a config change keeps the
            // true original.
            if (savedAppBarState == uint.MaxValue) savedAppBarState = st;
            // The saved original is also written to the registry so that a crash before restore
            // can be undone at the next start.
            SaveState(savedAppBarState);
            // Example: an original state of 1 (autohide) gives lParam 0, which differs, so the
            // taskbar is set to stay visible. A state of 0 needs no call.
            d.lParam = (nint)(st & ~1u /*ABS_AUTOHIDE*/);
            if (st != (uint)d.lParam) SHAppBarMessage(10 /*ABM_SETSTATE*/, ref d);
        }
        else if (savedAppBarState != uint.MaxValue)
        {
            // Puts back the exact bits saved before, then forgets them in memory and in the
            // registry.
            d.lParam = (nint)savedAppBarState;
            SHAppBarMessage(10 /*ABM_SETSTATE*/, ref d);
            savedAppBarState = uint.MaxValue;
            SaveState(null);
        }
        // FindWindowExW with the previous handle as childAfter walks every top-level window of the
        // class, which covers the taskbar on each monitor.
        foreach (var cls in new[] { "Shell_TrayWnd", "Shell_SecondaryTrayWnd" })
        {
            nint w = 0;
            while ((w = FindWindowExW(0, w, cls, null)) != 0)
                ShowWindow(w, 8 /*SW_SHOWNA*/);
        }
    }

    private static void SaveState(uint? v)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(LookKey);
            // The unchecked cast keeps the bit pattern, because a registry DWORD is stored as int.
            // Null deletes the value, and registry errors are swallowed.
            if (v is { } x) k!.SetValue("TaskbarState", unchecked((int)x), RegistryValueKind.DWord);
            else k?.DeleteValue("TaskbarState", false);
        }
        catch { }
    }

    // Onceki oturum kapanmadan kaldiysa kaydedilen gorev cubugu durumu geri yuklenir.
    private static void RestoreTaskbarAfterCrash()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(LookKey);
            // The value exists only if an earlier run changed the taskbar without restoring it.
            // HideTaskbar(false) applies it and then deletes it.
            if (k?.GetValue("TaskbarState") is int x)
            {
                savedAppBarState = unchecked((uint)x);
                HideTaskbar(false);
                Log.Write("[coherence] onceki oturumdan kalan gorev cubugu geri alindi");
            }
        }
        catch { }
    }

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint FindWindowExW(nint parent, nint childAfter, string className, string? title);
    /// <summary>
    /// Bound by export name. WindowBand treats a missing export as band -1.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowBand")]
    private static extern bool GetWindowBandW(nint h, out uint band);
    [DllImport("user32.dll")]
    private static extern nint SendMessageTimeoutW(nint h, uint m, nint w, nint l, uint flags, uint timeout, out nint result);
    [DllImport("user32.dll")]
    private static extern nint SetWinEventHook(uint mn, uint mx, nint mod, nint fn, uint pid, uint tid, uint flags);
    [DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(nint hook);
    [DllImport("user32.dll")]
    private static extern nuint SetTimer(nint h, nuint id, uint ms, nint fn);
    [DllImport("user32.dll")]
    private static extern bool KillTimer(nint h, nuint id);
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll")]
    private static extern nint OpenProcess(uint acc, bool inherit, uint pid);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint h);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern unsafe bool QueryFullProcessImageNameW(nint process, uint flags, char* exe, ref uint size);
    /// <summary>
    /// Overload for RECT-sized attributes such as the extended frame bounds.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint h, uint attr, out RECT value, int size);

    /// <summary>
    /// Overload for int-sized attributes such as the cloaked flag and the border thickness.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint h, uint attr, out int value, int size);

    [DllImport("user32.dll")]
    private static extern nint SetThreadDpiAwarenessContext(nint context);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint h);
    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint h);
    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint h);
    [DllImport("user32.dll")]
    private static extern bool IsZoomed(nint h);
    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint h, out RECT rect);
    [DllImport("user32.dll")]
    private static extern nint GetWindowLongPtrW(nint h, int index);
    [DllImport("user32.dll")]
    private static extern nint GetClassLongPtrW(nint h, int index);
    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint h, uint cmd);
    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint h, uint flags);
    [DllImport("user32.dll")]
    private static extern unsafe int GetClassNameW(nint h, char* buf, int len);
    [DllImport("user32.dll")]
    private static extern unsafe int GetWindowTextW(nint h, char* buf, int len);
    [DllImport("user32.dll")]
    private static extern int GetWindowTextLengthW(nint h);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint h);
    [DllImport("user32.dll")]
    private static extern bool BringWindowToTop(nint h);
    [DllImport("user32.dll")]
    private static extern void SwitchToThisWindow(nint h, bool altTab);
    [DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint from, uint to, bool attach);
    [DllImport("user32.dll")]
    private static extern bool GetGUIThreadInfo(uint thread, ref GUITHREADINFO info);
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint h, int cmd);
    [DllImport("user32.dll")]
    private static extern bool ShowWindowAsync(nint h, int cmd);
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint h, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint h, out RECT rect);
    [DllImport("user32.dll")]
    private static extern bool ClientToScreen(nint h, ref FPOINT pt);
    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint h);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookExW(int id, nint fn, nint mod, uint thread);
    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint w, nint l);
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll")]
    private static extern void keybd_event(byte vk, byte scan, uint flags, nint extra);
    /// <summary>
    /// The ref int overload reads a value. The nint overload below passes the value itself as
    /// pvParam.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfoW(uint action, uint param, ref int value, uint flags);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfoW(uint action, uint param, nint value, uint flags);
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint h, uint attr, ref int value, int size);
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint h, uint attr, ref uint value, int size);
    /// <summary>
    /// Prefixed aliases of MonitorFromWindow, GetMonitorInfoW, GetWindowPlacement and
    /// IsWindowArranged, used by the clamp and snap code.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")]
    private static extern nint MaxMonitorFromWindow(nint h, uint flags);
    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
    private static extern bool MaxGetMonitorInfo(nint monitor, ref MaxMonInfo info);
    [DllImport("user32.dll", EntryPoint = "GetWindowPlacement")]
    private static extern bool MaxGetWindowPlacement(nint h, ref MaxPlacement wp);
    [DllImport("user32.dll", EntryPoint = "IsWindowArranged")]
    private static extern bool MaxIsWindowArranged(nint h);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessageW(string name);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterShellHookWindow(nint h);

    [DllImport("user32.dll")]
    private static extern int EnumWindows(nint proc, nint l);

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int EnumProc(nint h, nint l)
    {
        // Collects each top-level handle and returns nonzero so enumeration goes on.
        enumBuf.Add(h);
        return 1;
    }

    /// <summary>
    /// Reuses the caller's buffer across the many windows in a snapshot. A failed call (n of 0 or
    /// less) gives an empty name.
    /// </summary>
    private static string ClassOf(nint h, char[] buf)
    {
        int n;
        unsafe { fixed (char* p = buf) n = GetClassNameW(h, p, buf.Length); }
        return new string(buf, 0, Math.Max(n, 0));
    }

    private static unsafe string Title(nint h)
    {
        // The window text is capped at 512 characters. The buffer has one extra slot for the
        // terminator, and n covers a title that got shorter between the two calls.
        var len = GetWindowTextLengthW(h);
        if (len <= 0) return "";
        len = Math.Min(len, 512);
        var buf = new char[len + 1];
        int n;
        fixed (char* p = buf) n = GetWindowTextW(h, p, buf.Length);
        return new string(buf, 0, Math.Max(n, 0));
    }

    /// <summary>
    /// Image file name of the process owning the window, or null when the pid is 0 or the process
    /// cannot be queried.
    /// </summary>
    private static unsafe string? ProcName(nint h)
    {
        GetWindowThreadProcessId(h, out var pid);
        if (pid == 0) return null;
        if (procNames.TryGetValue(pid, out var c)) return c;
        string? name = null;
        // Limited query access is enough for QueryFullProcessImageNameW. The handle is closed
        // right after.
        var p = OpenProcess(0x1000, false, pid); // LIMITED_QUERY
        if (p != 0)
        {
            var b = new char[1024];
            var n = (uint)b.Length;
            fixed (char* pb = b)
                if (QueryFullProcessImageNameW(p, 0, pb, ref n))
                    name = System.IO.Path.GetFileName(new string(b, 0, (int)n));
            CloseHandle(p);
        }
        // The cache is cleared as a whole rather than pruned. A failure is cached too, so a pid is
        // queried once per cache lifetime.
        if (procNames.Count > 512) procNames.Clear();
        procNames[pid] = name;
        return name;
    }

    private static byte[]? Icon(nint h)
    {
        nint src = 0;
        // Tries WM_GETICON with ICON_BIG (1), then ICON_SMALL2 (2), then ICON_SMALL (0), and keeps
        // the first non-zero handle.
        foreach (int kind in (int[])[1, 2, 0])
        {
            // SMTO_ABORTIFHUNG with a 100 ms timeout keeps a hung application from stalling the
            // coherence thread.
            if (SendMessageTimeoutW(h, 0x007F /*WM_GETICON*/, kind, 0, 3 /*SMTO_BLOCK | SMTO_ABORTIFHUNG*/, 100, out var r) != 0 && r != 0)
            {
                src = r;
                break;
            }
        }
        // Falls back to the class icons, large first, when the window answers with none.
        if (src == 0) src = GetClassLongPtrW(h, -14 /*GCLP_HICON*/);
        if (src == 0) src = GetClassLongPtrW(h, -34 /*GCLP_HICONSM*/);
        if (src == 0) return null;
        // A failure to convert the icon yields null, and then no icon is sent.
        try { return CursorSync.IconPng(src); }
        catch { return null; }
    }

    // Pencere listesi: gorunen ust pencereler yukaridan asagi (z), bant pencereleri en ustte.
    private static unsafe void Snapshot(bool force)
    {
        // SM_CXSCREEN and SM_CYSCREEN give the primary monitor size. It goes into the message and
        // into the fullscreen and band tests.
        var sw = GetSystemMetrics(0 /*SM_CXSCREEN*/);
        var sh = GetSystemMetrics(1 /*SM_CYSCREEN*/);
        var fg = GetForegroundWindow();
        var cb = new char[256];
        enumBuf.Clear();
        bandBuf.Clear();
        // EnumWindows walks the top-level windows from the top of the z-order down.
        EnumWindows((nint)(delegate* unmanaged[Stdcall]<nint, nint, int>)&EnumProc, 0);
        // Band windows (notifications, clipboard history) always sit above the desktop band, so
        // those to be shown are collected first and listed before all others.
        foreach (var h in enumBuf)
        {
            var cls = ClassOf(h, cb);
            // Only CoreWindow windows can be band windows. Every other class goes only through the
            // second pass.
            if (cls != "Windows.UI.Core.CoreWindow") continue;
            if (!Frame(h, out var r)) continue;
            if (CoherencePopups.ShowBandWindow(cls, ProcName(h), IsWindowVisible(h), Cloaked(h),
                                               r.right - r.left, r.bottom - r.top, sw, sh))
                bandBuf.Add(h);
        }
        var list = new List<WinInfo>();
        // One index runs over both lists. With 2 band windows and 10 enumerated ones, indices 0-1
        // read bandBuf and indices 2-11 read enumBuf[i-2].
        for (var i = 0; i < bandBuf.Count + enumBuf.Count; i++)
        {
            var band = i < bandBuf.Count;
            var h = band ? bandBuf[i] : enumBuf[i - bandBuf.Count];
            var cls = ClassOf(h, cb);
            // CoreWindows are shown only through the band check above. Shell and system classes,
            // hidden and cloaked windows are not shown at all.
            if (!band && (SkipClasses.Contains(cls) || !IsWindowVisible(h) || Cloaked(h))) continue;
            // Windows whose frame is unknown or has no area are left out.
            if (!Frame(h, out var efb) || efb.right <= efb.left || efb.bottom <= efb.top) continue;
            var id = h.ToInt64();
            var proc = ProcName(h);
            var owner = GetWindow(h, 4 /*GW_OWNER*/);
            var ex = GetWindowLongPtrW(h, -20 /*GWL_EXSTYLE*/).ToInt64();
            var min = IsIconic(h);
            // The rect reported to the host is the content frame. The raw extended frame goes
            // along separately as Efb.
            var c = ContentFrame(h, cls, efb);
            // Only band windows can count as notifications, decided by process and window band.
            var ntf = band && CoherencePopups.IsNotification(proc, WindowBand(h));
            long[]? cards = null;
            if (ntf)
            {
                // A notification window is transparent around its cards. Stacked cards come from
                // UI Automation; until they are known, or if they get too small, the window is
                // cropped to a single card.
                var dpi = (int)GetDpiForWindow(h);
                // The cards are read within the window's frame. When known, they are inset by a
                // DPI-scaled amount, and the crop becomes their combined bounds.
                cards = CoherenceCards.Get(h, efb.left, efb.top, efb.right, efb.bottom);
                if (cards is not null) cards = CoherencePopups.InsetCards(cards, dpi);
                var (l, t, r, b) = cards is not null
                    ? CoherencePopups.CardBounds(cards)
                    : CoherencePopups.ToastCard(efb.left, efb.top, efb.right, efb.bottom, dpi);
                c = new RECT { left = l, top = t, right = r, bottom = b };
            }
            // A window owned by the taskbar or the desktop floats like a band window.
            var shellOwned = owner != 0 && CoherencePopups.OwnedByShell(ClassOf(owner, cb));
            list.Add(new WinInfo
            {
                Id = id,
                X = c.left,
                Y = c.top,
                W = c.right - c.left,
                H = c.bottom - c.top,
                Title = Title(h),
                Z = list.Count,
                State = min ? "minimized" : IsZoomed(h) || PseudoMaximized(h, c) ? "maximized" : null,
                Owner = owner != 0 ? owner.ToInt64() : null,
                Proc = proc,
                Fs = FullscreenCandidate(fg, h, owner, min, ex, band, efb, sw, sh) ? true : null,
                Top = CoherencePopups.Topmost(ex, band || shellOwned) ? true : null,
                Ntf = ntf ? true : null,
                Cards = cards,
                Efb = [efb.left, efb.top, efb.right - efb.left, efb.bottom - efb.top],
            });
            // Frame attributes are applied only to ordinary windows, never to band windows.
            if (!band) LookWindow(h, $"{cls} {proc}", efb);
            // The icon of an unowned window goes to the host once. Past 512 entries, handles of
            // dead windows are pruned.
            if (owner == 0 && !band && iconSent.Add(id))
            {
                // Pruning runs only after the set passes 512 entries, and drops ids whose window
                // no longer exists.
                if (iconSent.Count > 512) iconSent.RemoveWhere(x => !IsWindow((nint)x));
                if (Icon(h) is { } png) send?.Invoke(Proto.CohIcon(id, png));
            }
        }
        // The taskbar rect, work area and taskbar DPI are part of the list and of its key, so a
        // taskbar change alone causes a send.
        var (tb, work, tdpi) = CoherenceTaskbar.Read();
        var wins = list.ToArray();
        long? f = fg != 0 ? fg.ToInt64() : null;
        // Unless forced, an unchanged list is not sent again.
        var key = Proto.WindowsKey(sw, sh, f, wins, tb, work, tdpi);
        // Bytewise comparison of keys. An unchanged list is skipped unless the snapshot was forced
        // or lastKey was reset.
        if (!force && lastKey is not null && key.SequenceEqual(lastKey)) return;
        lastKey = key;
        send?.Invoke(Proto.Windows(++seq, sw, sh, f, wins, tb, work, tdpi));
    }

    // DWM genisletilmis cerceve sinirlari; DWM veremezse pencere dikdortgeni.
    private static unsafe bool Frame(nint h, out RECT r)
        => DwmGetWindowAttribute(h, 9 /*DWMWA_EXTENDED_FRAME_BOUNDS*/, out r, sizeof(RECT)) == 0 || GetWindowRect(h, out r);

    /// <summary>
    /// Any non-zero cloak reason counts. A failed query counts as not cloaked.
    /// </summary>
    private static bool Cloaked(nint h)
        => DwmGetWindowAttribute(h, 14 /*DWMWA_CLOAKED*/, out int v, 4) == 0 && v != 0;

    // ------------------------------------------------------------------
    // Mac'ten gelen komutlar (window-cmd mesajlari)
    // ------------------------------------------------------------------

    private static void Command(AgentMsg a)
    {
        // A command without Id is ignored, and one for a window that no longer exists is only
        // logged.
        if (a.Id is not { } v) return;
        var h = (nint)v;
        if (!IsWindow(h))
        {
            Log.Write($"[coherence] {a.Action}: pencere yok {v:X}");
            return;
        }
        switch (a.Action)
        {
            case "focus":
                // The optional point lets Focus and the acknowledgement check that the window is
                // really on top where the host clicked.
                FgPoint? at = a.X is { } fx && a.Y is { } fy ? new FgPoint { x = (int)fx, y = (int)fy } : null;
                var via = Focus(h, at);
                if (a.Ack == true) StartFgAck(h, v, at, via);
                break;
            case "close":
                // SC_CLOSE is posted rather than forcing the window closed, so the application
                // handles it like a user close.
                Native.PostMessageW(h, 0x0112 /*WM_SYSCOMMAND*/, 0xF060 /*SC_CLOSE*/, 0);
                break;
            case "minimize":
                ShowWindowAsync(h, 6 /*SW_MINIMIZE*/);
                break;
            case "restore":
                // A window this code pseudo-maximized goes back to its saved rect. Any other
                // window gets SW_RESTORE.
                if (!RestoreOnScreen(h)) ShowWindowAsync(h, 9 /*SW_RESTORE*/);
                break;
            case "maximize":
                // With two or more host screens the window fills its screen's work area. Otherwise
                // the normal maximize applies.
                if (!MaximizeOnScreen(h)) ShowWindowAsync(h, 3 /*SW_MAXIMIZE*/);
                break;
            case "move":
                // An explicit move ends pseudo-maximize, so the next snapshot no longer reports
                // the window as maximized.
                pseudoMax.Remove(v);
                // All four values are required, and width and height must be within 1..32767.
                if (a.X is { } x && a.Y is { } y && a.Width is { } wd && a.Height is { } ht
                    && wd > 0 && ht > 0 && wd < 32768 && ht < 32768)
                    Move(h, (int)x, (int)y, (int)wd, (int)ht);
                break;
        }
        // Setting the same timer id again restarts it, so a burst of commands ends in a single
        // snapshot 30 ms after the last.
        if (active)
            SetTimer(hwnd, TimerSnap, 30, 0);
    }

    // Odak onayi: pencere on plana gelene kadar ayri is parcaciginda beklenir, sonuc host'a bildirilir.
    private static void StartFgAck(nint h, long id, FgPoint? pt, string via)
    {
        // The wait sleeps between checks, so it runs on its own thread while the coherence thread
        // keeps pumping. Retries go back through Post and so run on the coherence thread.
        var sw = Stopwatch.StartNew();
        new Thread(() =>
        {
            try { SetThreadDpiAwarenessContext(-4); } catch { } // PER_MONITOR_AWARE_V2
            var o = FgAck.Wait(
                () =>
                {
                    var f = GetForegroundWindow();
                    // Flag 3 is GA_ROOTOWNER. A dialog owned by the window also counts as the
                    // window being in front.
                    if (f != h && GetAncestor(f, 3 /*GA_ROOTOWNER*/) != h) return false;
                    // With a point, the window must also be the one on top at that point.
                    return pt is { } p ? OnTopAt(h, p) : true;
                },
                () => IsWindow(h),
                () => Post(new AgentMsg { Type = "window-cmd", Id = id, Action = "focus", X = pt?.x, Y = pt?.y }),
                () => sw.Elapsed.TotalMilliseconds,
                ms => Thread.Sleep(ms),
                200, 50, 2);
            // Only outcomes other than "ok" are logged. The host gets the outcome in every case.
            if (o.Result != "ok")
            {
                Log.Write($"[coherence] odak onayı {id:X}: {o.Result} {o.Ms:F0} ms, {o.Tries} deneme, ön plan {GetForegroundWindow()}"
                          + (pt is { } q ? $", noktada {RootAt(q)}" : ""));
            }
            send?.Invoke(Proto.Status("coh-fg", FgAck.Detail(id, o.Result, o.Ms, o.Tries, via)));
        })
        { IsBackground = true, Name = "coh-fgack" }.Start();
    }

    [DllImport("user32.dll")]
    private static extern nint WindowFromPoint(FgPoint p);
    [DllImport("user32.dll")]
    private static extern bool IsWindowEnabled(nint h);

    private static nint RootAt(FgPoint p)
    {
        // WindowFromPoint can return a child, so its root is used for the comparison.
        var t = WindowFromPoint(p);
        return t == 0 ? 0 : GetAncestor(t, 2 /*GA_ROOT*/);
    }

    private static bool OnTopAt(nint h, FgPoint p)
    {
        // A disabled window, such as one behind a modal dialog, counts as on top, which stops
        // Raise and the wait from insisting.
        if (!IsWindowEnabled(h)) return true;
        var root = RootAt(p);
        return FgAck.OnTop(h.ToInt64(), root.ToInt64(), root == 0 ? 0 : GetAncestor(root, 3).ToInt64());
    }

    private static void Raise(nint h, FgPoint p)
    {
        // BringWindowToTop may be enough. Then it stops here.
        BringWindowToTop(h);
        if (OnTopAt(h, p)) return;
        // A window that is already topmost is left alone.
        if ((GetWindowLongPtrW(h, -20 /*GWL_EXSTYLE*/) & 0x8 /*WS_EX_TOPMOST*/) != 0) return;
        // Going topmost and then back to non-topmost, without activation, leaves the window at the
        // top of the normal windows.
        SetWindowPos(h, -1 /*HWND_TOPMOST*/, 0, 0, 0, 0,
            0x0013 /*SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE*/);
        SetWindowPos(h, -2 /*HWND_NOTOPMOST*/, 0, 0, 0, 0,
            0x0013 /*SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE*/);
    }

    // Verilen dikdortgen pencerenin gorunen icerigine uygulanir; cerceve paylari eklenir.
    private static void Move(nint h, int x, int y, int w, int h2)
    {
        // A maximized window is restored first, so that the new position and size are applied as
        // its normal rect.
        if (IsZoomed(h)) ShowWindow(h, 9 /*SW_RESTORE*/);
        GetWindowRect(h, out var wr);
        ContentMargins(h, out var dl, out var dt, out var dr, out var db);
        // The content rect is widened by the margins to give the window rect. With margins 7,0,7,7
        // and content 100,50 800x600, the call is SetWindowPos(93,50,814,607).
        SetWindowPos(h, 0, x - dl, y - dt, w + dl + dr, h2 + dt + db,
            0x4014 /*SWP_NOZORDER | SWP_NOACTIVATE | SWP_ASYNCWINDOWPOS*/);
    }

    private static unsafe string Focus(nint h, FgPoint? at = null)
    {
        if (IsIconic(h)) ShowWindow(h, 9 /*SW_RESTORE*/);
        var fg = GetForegroundWindow();
        // Already foreground: only a raise is needed, when something else covers the given point.
        if (fg == h)
        {
            if (at is { } p0 && !OnTopAt(h, p0))
            {
                Raise(h, p0);
                return "raise";
            }
            return "";
        }
        var me = GetCurrentThreadId();
        var fgThread = GetWindowThreadProcessId(fg, out _);
        // Attaching this thread's input to the foreground thread lets SetForegroundWindow succeed
        // where it would otherwise be refused.
        var attachedFg = fgThread != 0 && fgThread != me && AttachThreadInput(me, fgThread, true);
        uint focusThread = 0;
        var gti = new GUITHREADINFO { cbSize = (uint)sizeof(GUITHREADINFO) };
        if (fgThread != 0 && GetGUIThreadInfo(fgThread, ref gti))
        {
            // The thread owning the focus window, or else the active window, is attached too when
            // it differs from the foreground thread.
            var f = gti.hwndFocus != 0 ? gti.hwndFocus : gti.hwndActive;
            if (f != 0) focusThread = GetWindowThreadProcessId(f, out _);
        }
        var attachedFocus = focusThread != 0 && focusThread != me && focusThread != fgThread
                            && AttachThreadInput(me, focusThread, true);
        var ok = SetForegroundWindow(h);
        // The result is "fg" only when it worked with the focus thread attached, and an empty
        // string when it worked without that attach.
        var via = ok && attachedFocus ? "fg" : "";
        if (!ok)
        {
            // If refused, a synthetic key press and release is sent before trying once more. The
            // marker lets KeyFilter pass it.
            keybd_event(0xFF, 0, 0, KeyMarker);
            keybd_event(0xFF, 0, 2 /*KEYEVENTF_KEYUP*/, KeyMarker);
            ok = SetForegroundWindow(h);
            via = ok ? "key" : "fail";
        }
        BringWindowToTop(h);
        // Detaches in reverse order of attaching.
        if (attachedFocus) AttachThreadInput(me, focusThread, false);
        if (attachedFg) AttachThreadInput(me, fgThread, false);
        if (ok && at is { } p && !OnTopAt(h, p))
        {
            Raise(h, p);
            via += "+raise";
        }
        if (!ok)
        {
            // Last resort when both attempts were refused. It is only logged, and the caller gets
            // "fail".
            SwitchToThisWindow(h, true);
            Log.Write($"[coherence] odak {h}: SetForegroundWindow reddedildi (bagli={attachedFg}/{attachedFocus}), on plan {GetForegroundWindow()}");
        }
        return via;
    }

    private static int WindowBand(nint h)
    {
        // -1 when the call fails or when the export does not exist.
        try { return GetWindowBandW(h, out var band) ? (int)band : -1; }
        catch (EntryPointNotFoundException) { return -1; }
    }

    private static RECT ContentFrame(nint h, string cls, RECT efb)
    {
        // Maximized windows take their crop from ZoomedFrame. Minimized windows, and classes
        // FrameCrop does not handle, keep the extended frame.
        if (IsZoomed(h)) return ZoomedFrame(h, efb);
        var thin = FrameCrop.AppliesThin(cls);
        if (!thin && !FrameCrop.Applies(cls) || IsIconic(h)) return efb;
        if (!GetClientRect(h, out var cr)) return efb;
        FPOINT pt = default;
        if (!ClientToScreen(h, ref pt)) return efb;
        var client = new FrameCrop.R(cr.left + pt.x, cr.top + pt.y, cr.right + pt.x, cr.bottom + pt.y);
        var kids = new List<FrameCrop.R>();
        // At most 16 child windows are measured. In thin mode invisible children count too.
        for (var c = GetWindow(h, 5 /*GW_CHILD*/); c != 0 && kids.Count < 16; c = GetWindow(c, 2 /*GW_HWNDNEXT*/))
        {
            if ((thin || IsWindowVisible(c)) && GetWindowRect(c, out var kr) && kr.right > kr.left && kr.bottom > kr.top)
                kids.Add(new FrameCrop.R(kr.left, kr.top, kr.right, kr.bottom));
        }
        var frame = new FrameCrop.R(efb.left, efb.top, efb.right, efb.bottom);
        var crop = thin ? FrameCrop.CropThin(frame, client, kids) : FrameCrop.Crop(frame, client, kids);
        // Windows Terminal windows get an extra adjustment of the crop's top edge.
        if (cls == "CASCADIA_HOSTING_WINDOW_CLASS")
            crop = FrameCrop.TerminalTop(frame, crop);
        var diag = $"{frame} {client} {crop}";
        if (frameLogged.Count > 512) frameLogged.Clear();
        // A missing entry reads as (null, 0), so the first crop of a window is always logged.
        frameLogged.TryGetValue(h, out var seen);
        if (seen.N < 12 && seen.Diag != diag)
        {
            frameLogged[h] = (diag, seen.N + 1);
            Log.Write($"[coherence] kenar kırpma {h.ToInt64():X} {cls}: efb={frame} istemci={client} alt=[{string.Join(" ", kids)}] → {crop}"
                      + (thin ? " " + FrameDiag(h) : ""));
        }
        return new RECT { left = crop.L, top = crop.T, right = crop.Rt, bottom = crop.B };
    }

    /// <summary>
    /// Debug text for thin crops: DPI, window rect, visible frame border thickness (or the
    /// HRESULT), and up to 24 children two levels deep, with "-" marking invisible ones.
    /// </summary>
    private static string FrameDiag(nint h)
    {
        var sb = new StringBuilder();
        GetWindowRect(h, out var wr);
        uint vfb = 0;
        var hr = DwmGetWindowAttribute(h, 37 /*DWMWA_VISIBLE_FRAME_BORDER_THICKNESS*/, out int v, 4);
        if (hr == 0) vfb = (uint)v;
        sb.Append($"dpi={GetDpiForWindow(h)} wr={new FrameCrop.R(wr.left, wr.top, wr.right, wr.bottom)} vfb={(hr == 0 ? vfb.ToString() : $"hr{hr:X}")} çocuk=[");
        var n = 0;
        void Walk(nint parent, int depth)
        {
            for (var c = GetWindow(parent, 5 /*GW_CHILD*/); c != 0 && n < 24; c = GetWindow(c, 2 /*GW_HWNDNEXT*/))
            {
                n++;
                GetWindowRect(c, out var r);
                sb.Append(depth > 0 ? " >" : " ").Append(ClassOf(c)).Append('@')
                  .Append(new FrameCrop.R(r.left, r.top, r.right, r.bottom))
                  .Append(IsWindowVisible(c) ? "" : "-");
                if (depth == 0) Walk(c, 1);
            }
        }
        Walk(h, 0);
        return sb.Append(" ]").ToString();
    }

    private static RECT ZoomedFrame(nint h, RECT efb)
    {
        // When the window rect cannot be read, the extended frame is used as it is.
        if (!GetWindowRect(h, out var wr)) return efb;
        var z = FrameCrop.Zoomed(new FrameCrop.R(wr.left, wr.top, wr.right, wr.bottom),
                                 new FrameCrop.R(efb.left, efb.top, efb.right, efb.bottom));
        return new RECT { left = z.L, top = z.T, right = z.Rt, bottom = z.B };
    }

    /// <summary>
    /// Margins between the window rect and the content frame. All four stay 0 when either rect is
    /// unavailable, so Move then applies the rect unchanged.
    /// </summary>
    private static unsafe bool ContentMargins(nint h, out int l, out int t, out int r, out int b)
    {
        l = t = r = b = 0;
        if (!GetWindowRect(h, out var wr)) return false;
        if (DwmGetWindowAttribute(h, 9 /*DWMWA_EXTENDED_FRAME_BOUNDS*/, out RECT efb, sizeof(RECT)) != 0) return false;
        var c = ContentFrame(h, ClassOf(h), efb);
        l = c.left - wr.left;
        t = c.top - wr.top;
        r = wr.right - c.right;
        b = wr.bottom - c.bottom;
        return true;
    }

    /// <summary>
    /// Overload with a 128-char stack buffer, for callers that have no reusable buffer.
    /// </summary>
    private static unsafe string ClassOf(nint h)
    {
        char* b = stackalloc char[128];
        var n = GetClassNameW(h, b, 128);
        return n <= 0 ? "" : new string(b, 0, n);
    }

    private static void KeySnapActive(bool on)
    {
        // Keyboard snapping is on unless KeySnap is set to 0 under the coherence key. Read errors
        // leave it on.
        var enabled = true;
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(LookKey);
            if (k?.GetValue("KeySnap") is int x && x == 0) enabled = false;
        }
        catch { }
        keySnapOn = on && enabled;
        // Turning off forgets every keyboard snap, so no Restore can follow a later activation.
        if (!on)
        {
            keySnap.Clear();
            keySnapped.Clear();
        }
        // The hook thread starts once and is never stopped. keySnapOn alone decides whether
        // KeyFilter acts.
        if (keySnapOn && keyThread is null)
        {
            keyThread = new Thread(KeyLoop) { IsBackground = true, Name = "coherence-keys" };
            keyThread.Start();
        }
        if (on)
            Log.Write("[coherence] klavye yaslamasi " + (enabled ? "acik" : "kapali (KeySnap=0)"));
    }

    // Alt duzey klavye kancasinin is parcacigi: bir kez baslar, hic durmaz; keySnapOn onu acar/kapatir.
    private static unsafe void KeyLoop()
    {
        // WH_KEYBOARD_LL with thread 0 sees keystrokes on the whole desktop.
        var hook = SetWindowsHookExW(13 /*WH_KEYBOARD_LL*/,
                                     (nint)(delegate* unmanaged[Stdcall]<int, nint, nint, nint>)&KeyProc,
                                     Native.GetModuleHandleW(null), 0);
        if (hook == 0)
        {
            Log.Write($"[coherence] klavye kancasi {Marshal.GetLastWin32Error()}");
            return;
        }
        // The low-level hook is called on this thread, so it must keep pumping messages.
        while (Native.GetMessageW(out var m, 0, 0, 0) > 0)
        {
            Native.TranslateMessage(ref m);
            Native.DispatchMessageW(ref m);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static unsafe nint KeyProc(int code, nint w, nint l)
    {
        try
        {
            // Only HC_ACTION carries a key. Returning 1 swallows the key, and anything else,
            // including an exception, passes it to the next hook.
            if (code == 0 /*HC_ACTION*/)
            {
                var k = (KBDLLHOOKSTRUCT*)l;
                if (KeyFilter((int)k->vkCode, (int)w, k->dwExtraInfo))
                    return 1;
            }
        }
        catch { }
        return CallNextHookEx(0, code, w, l);
    }

    private static bool KeyFilter(int vk, int msg, nint extra)
    {
        var down = msg == 0x0100 || msg == 0x0104; // WM_KEYDOWN, WM_SYSKEYDOWN
        var up = msg == 0x0101 || msg == 0x0105;   // WM_KEYUP, WM_SYSKEYUP
        // Events carrying the marker come from this code and always pass.
        if (extra == KeyMarker) return false;
        // Win keys are tracked even while snapping is off, so winMask is right when it turns on.
        // Win keys are never swallowed.
        if (vk is 0x5B or 0x5C) // VK_LWIN, VK_RWIN
        {
            var bit = vk == 0x5B ? 1 : 2;
            if (down) winMask |= bit;
            else if (up) winMask &= ~bit;
            return false;
        }
        // A key-up is swallowed only when its key-down was.
        if (up) return swallowUp.Remove(vk);
        // Only arrow keys (VK_LEFT..VK_DOWN) pressed with Win held and snapping on are considered.
        if (!down || !keySnapOn || winMask == 0 || vk is not (>= 0x25 and <= 0x28)) return false;
        // Ctrl or Alt held means another shortcut, so Windows handles it.
        if ((GetAsyncKeyState(0x11 /*VK_CONTROL*/) & 0x8000) != 0 || (GetAsyncKeyState(0x12 /*VK_MENU*/) & 0x8000) != 0)
            return false;
        var shift = (GetAsyncKeyState(0x10 /*VK_SHIFT*/) & 0x8000) != 0;
        CoherenceSnap.KeyCmd cmd;
        // Win+Left and Win+Right snap, Win+Shift+Up maximizes vertically, and Win+Down undoes.
        // Every other combination passes through.
        if (vk == 0x25 && !shift) cmd = CoherenceSnap.KeyCmd.Left;
        else if (vk == 0x27 && !shift) cmd = CoherenceSnap.KeyCmd.Right;
        else if (vk == 0x26 && shift) cmd = CoherenceSnap.KeyCmd.VertMax;
        else if (vk == 0x28 && !shift) cmd = CoherenceSnap.KeyCmd.Down;
        else return false;
        var fg = GetForegroundWindow();
        if (!KeySnapCandidate(fg)) return false;
        // Win+Down is taken only for windows this code snapped. Any other window gets Windows' own
        // Win+Down.
        if (cmd == CoherenceSnap.KeyCmd.Down && !keySnapped.ContainsKey(fg.ToInt64())) return false;
        swallowUp.Add(vk);
        // A marked key event between the Win press and its release makes Windows read the Win key
        // as part of a chord, so releasing it does not act as a lone Win press.
        keybd_event(0xFF, 0, 0, KeyMarker);
        keybd_event(0xFF, 0, 2 /*KEYEVENTF_KEYUP*/, KeyMarker);
        // The snap itself runs on the coherence thread, where all snap state is kept.
        Native.PostMessageW(hwnd, WmKeySnap, (int)cmd, fg);
        return true;
    }

    private static unsafe bool KeySnapCandidate(nint h)
    {
        // Flag 2 is GA_ROOT: only visible, non-minimized top-level windows qualify.
        if (h == 0 || !IsWindowVisible(h) || IsIconic(h) || GetAncestor(h, 2 /*GA_ROOT*/) != h) return false;
        var style = GetWindowLongPtrW(h, -16 /*GWL_STYLE*/).ToInt64();
        var ex = GetWindowLongPtrW(h, -20 /*GWL_EXSTYLE*/).ToInt64();
        // A window needs a full caption and a sizing border, which excludes dialogs and fixed-size
        // windows.
        if ((style & 0x40000000) != 0 /*WS_CHILD*/ || (style & 0x00C00000) != 0x00C00000 /*WS_CAPTION*/
            || (style & 0x00040000) == 0 /*WS_THICKFRAME*/)
            return false;
        if ((ex & 0x80) != 0) return false; // WS_EX_TOOLWINDOW
        char* b = stackalloc char[64];
        var cls = new string(b, 0, Math.Max(0, GetClassNameW(h, b, 64)));
        return !SkipClasses.Contains(cls);
    }

    private static unsafe void KeySnapApply(CoherenceSnap.KeyCmd cmd, nint h)
    {
        // The window may have closed, or coherence may have ended, between the key press and this
        // message.
        if (!active || !IsWindow(h)) return;
        var id = h.ToInt64();
        var vr = VisibleRect(h);
        var zoomed = IsZoomed(h);
        var state = CoherenceSnap.KeyState.None;
        if (keySnap.TryGetValue(id, out var snap))
        {
            // The remembered state holds only while the window is not maximized and still within 2
            // px of where the snap left it. After a manual move the window starts over from None.
            if (!zoomed && MaxNear(vr, snap.Seen)) state = snap.S;
            else
            {
                keySnap.Remove(id);
                keySnapped.TryRemove(id, out _);
                snap = default;
            }
        }
        // Work-area slices from the host. With fewer than two, the single screen is the applied
        // work area, else the monitor's work area, else an empty list.
        var screens = Screens(true);
        if (screens.Length < 2)
        {
            var mi = new MaxMonInfo { cbSize = sizeof(MaxMonInfo) };
            if (appliedWorkArea is { } wa) screens = [wa];
            else if (MaxGetMonitorInfo(MaxMonitorFromWindow(h, 2 /*MONITOR_DEFAULTTONEAREST*/), ref mi)) screens = [mi.rcWork];
            else screens = [];
        }
        var (act, next, place, scr) = CoherenceSnap.Key(cmd, state, MaxP(vr), zoomed, screens.Select(MaxP).ToArray());
        Log.Write($"[coherence] klavye {cmd} {id:X} durum {state} ekran {scr}: {act} {(act == CoherenceSnap.KeyAct.Place ? place.ToString() : "")}");
        switch (act)
        {
            case CoherenceSnap.KeyAct.Pass:
                // Pass acts like Win+Down: a maximized window is restored and any other is
                // minimized.
                ShowWindowAsync(h, zoomed ? 9 /*SW_RESTORE*/ : 6 /*SW_MINIMIZE*/);
                break;
            case CoherenceSnap.KeyAct.Restore:
                keySnap.Remove(id);
                keySnapped.TryRemove(id, out _);
                // Restore puts back the rect from before the first keyboard snap.
                Move(h, snap.Start.left, snap.Start.top, snap.Start.right - snap.Start.left, snap.Start.bottom - snap.Start.top);
                break;
            case CoherenceSnap.KeyAct.Place:
                pseudoMax.Remove(id);
                if (zoomed) ShowWindow(h, 9 /*SW_RESTORE*/);
                // The start rect is kept across chained snaps, so Left then Right still restores
                // to the rect before both.
                var start = state != CoherenceSnap.KeyState.None ? snap.Start : VisibleRect(h);
                var placed = new RECT { left = place.L, top = place.T, right = place.R, bottom = place.B };
                keySnap[id] = (next, placed, start);
                keySnapped[id] = 0;
                // The clamp target is dropped, so the clamp logic does not pull the window back to
                // an old rect.
                clampedTo.Remove(id);
                Move(h, place.L, place.T, place.W, place.H);
                break;
        }
        SetTimer(hwnd, TimerSnap, 30, 0);
    }

    /// <summary>
    /// The taskbar counts as shown only when the host sets it explicitly to true.
    /// </summary>
    private static bool showTaskbar => config.Taskbar == true;

    private static bool detectFullscreen
    {
        // Fullscreen detection is on unless the host sets it explicitly to false.
        get => config.Fs is not false;
    }

    private static void ApplyConfig(AgentMsg a)
    {
        var cfg = a.Coh ?? new CohInfo();
        // True when the new Taskbar value differs from the current one. For example, current null
        // (false) and new true gives true. It is read before config is replaced.
        var tb = !((cfg.Taskbar ?? false) == showTaskbar);
        config = cfg;
        Log.Write($"[coherence] v5 ayar: pay l{cfg.L} t{cfg.T} r{cfg.R} b{cfg.B} gorev cubugu={showTaskbar} tam ekran={detectFullscreen}");
        // While inactive the config is only stored. SetActive(true) applies it later.
        if (!active) return;
        if (tb)
            HideTaskbar(!showTaskbar);
        ApplyWorkArea(true);
        Snapshot(true);
    }

    // Mac'ten gelen paylara gore calisma alanini ayarlar ya da kaydedilen alani geri yukler.
    private static void ApplyWorkArea(bool apply, bool manual = false)
    {
        if (!manual)
        {
            workAreaReverts = 0;
            workAreaGaveUp = false;
        }
        if (apply)
        {
            var l = config.L ?? 0; var t = config.T ?? 0; var r = config.R ?? 0; var b = config.B ?? 0;
            var sw = GetSystemMetrics(0 /*SM_CXSCREEN*/);
            var sh = GetSystemMetrics(1 /*SM_CYSCREEN*/);
            // All margins zero, or unreadable metrics, mean no custom area, so any saved area is
            // restored instead.
            if (l + t + r + b == 0 || sw <= 0 || sh <= 0) { ApplyWorkArea(false); return; }
            // Each margin is clamped to 0..half the screen. For example, on 1920 wide with l=40
            // and r=2000, left is 40 and right is 1920-960=960.
            var area = new RECT
            {
                left = (int)Math.Clamp(l, 0, sw / 2),
                top = (int)Math.Clamp(t, 0, sh / 2),
                right = sw - (int)Math.Clamp(r, 0, sw / 2),
                bottom = sh - (int)Math.Clamp(b, 0, sh / 2)
            };
            // The original area is saved only once per apply/restore cycle.
            if (savedWorkArea is null && GetWorkArea(out var current)) savedWorkArea = current;
            // A manual reapply uses flags 0, so no WM_SETTINGCHANGE is broadcast. Other applies
            // send the change.
            if (!SystemParametersInfoW(47 /*SPI_SETWORKAREA*/, 0, ref area,
                                       manual ? 0u : 2u /*SPIF_SENDCHANGE*/))
            {
                Log.Write($"[coherence] SPI_SETWORKAREA {Marshal.GetLastWin32Error()}");
                return;
            }
            // Logged only when the area differs from the last one applied.
            if (appliedWorkArea is not { } old || !Same(old, area))
                Log.Write($"[coherence] calisma alani {area.left},{area.top}-{area.right},{area.bottom}");
            appliedWorkArea = area;
        }
        else
        {
            appliedWorkArea = null;
            if (savedWorkArea is { } saved)
            {
                savedWorkArea = null;
                // The restore always broadcasts, so applications see the original area again.
                SystemParametersInfoW(47 /*SPI_SETWORKAREA*/, 0, ref saved, 2 /*SPIF_SENDCHANGE*/);
            }
        }
    }

    // Calisma alani Gezgin tarafindan degistirildiyse yeniden uygulanir; surekli geri yazilirsa birakilir.
    private static int workAreaCheck;
    private static int workAreaReverts;
    private static long workAreaRevertAt;
    private static bool workAreaGaveUp;

    private static void CheckWorkArea()
    {
        // Runs on every 8th periodic tick, which is every 4 s at 500 ms, and only while an area is
        // applied and the check has not given up.
        if (appliedWorkArea is not { } applied
            || (++workAreaCheck % 8) != 0 || workAreaGaveUp)
            return;
        if (!GetWorkArea(out var current) || Same(current, applied)) return;
        var now = Environment.TickCount64;
        // A quiet period of more than 30 s between reverts resets the count.
        if (now - workAreaRevertAt > 30000) workAreaReverts = 0;
        workAreaRevertAt = now;
        // Reverts 4 s apart give three reapplies, and the fourth gives up. It stays given up until
        // a non-manual ApplyWorkArea resets it.
        if (++workAreaReverts > 3)
        {
            workAreaGaveUp = true;
            Log.Write($"[coherence] calisma alani Gezgin tarafindan geri yaziliyor ({current.left},{current.top}-{current.right},{current.bottom}); zorlama birakildi");
            return;
        }
        ApplyWorkArea(true, true);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfoW(uint action, uint param, ref RECT rect, uint flags);

    /// <summary>
    /// SPI_GETWORKAREA gives the work area of the primary monitor.
    /// </summary>
    private static bool GetWorkArea(out RECT rect)
    {
        rect = default;
        return SystemParametersInfoW(48 /*SPI_GETWORKAREA*/, 0, ref rect, 0);
    }

    private static bool Same(RECT a, RECT b)
    {
        return a.left == b.left && a.top == b.top && a.right == b.right && a.bottom == b.bottom;
    }

    // Tam ekran: on plandaki kok pencere bir ekrani ya da tum ekrani kapliyorsa.
    private static bool FullscreenCandidate(nint fg, nint root, nint owner, bool minimized, long ex,
                                            bool band, RECT wr, int sw, int sh)
    {
        // Only an unowned, non-minimized, non-band foreground window can be fullscreen, and tool
        // windows never are.
        if (!detectFullscreen || fg != root || owner != 0 || minimized || band) return false;
        if ((ex & 0x80 /*WS_EX_TOOLWINDOW*/) != 0) return false;
        // Covers the primary screen within 2 px on each edge. For example, -1,-1 to 1921,1081 on
        // 1920x1080 counts.
        if (wr.left <= 2 && wr.top <= 2 && wr.right >= sw - 2 && wr.bottom >= sh - 2) return true;
        // Otherwise it may cover any full host screen within the same 2 px.
        foreach (var s in Screens(false))
            if (wr.left <= s.left + 2 && wr.top <= s.top + 2 && wr.right >= s.right - 2 && wr.bottom >= s.bottom - 2) return true;
        return false;
    }

    private static RECT[] Screens(bool work)
    {
        // Scr is a flat list with 8 values per screen: x, y, w, h of the full screen, then x, y,
        // w, h of its work area. Fewer than two screens, or a ragged length, give an empty array,
        // which callers treat as a single screen.
        var s = config.Scr;
        if (s is null || s.Length < 16 || s.Length % 8 != 0) return [];
        var r = new RECT[s.Length / 8];
        for (var i = 0; i < r.Length; i++)
        {
            var o = i * 8 + (work ? 4 : 0);
            // Example: 0,0,1920,1080,0,25,1920,1055 gives the full rect 0,0-1920,1080 and the work
            // rect 0,25-1920,1080.
            r[i] = new RECT { left = (int)s[o], top = (int)s[o + 1], right = (int)(s[o] + s[o + 2]), bottom = (int)(s[o + 1] + s[o + 3]) };
        }
        return r;
    }

    private static int ScreenOf(RECT[] screens, RECT w)
    {
        // Picks the screen with the largest overlap area, or -1 when no screen overlaps at all.
        // The products are long to avoid overflow.
        var res = -1;
        long best = 0;
        for (var i = 0; i < screens.Length; i++)
        {
            var ix = (long)Math.Min(w.right, screens[i].right) - Math.Max(w.left, screens[i].left);
            var iy = (long)Math.Min(w.bottom, screens[i].bottom) - Math.Max(w.top, screens[i].top);
            if (ix > 0 && iy > 0 && ix * iy > best)
            {
                best = ix * iy;
                res = i;
            }
        }
        return res;
    }

    // Pencerenin gorunen dikdortgeni (DWM genisletilmis cerceve sinirlari).
    private static unsafe RECT VisibleRect(nint h)
    {
        if (DwmGetWindowAttribute(h, 9 /*DWMWA_EXTENDED_FRAME_BOUNDS*/, out RECT vr, sizeof(RECT)) == 0)
        {
            // A maximized window's extended frame is corrected through ZoomedFrame.
            if (!IsZoomed(h)) return vr;
            return ZoomedFrame(h, vr);
        }
        GetWindowRect(h, out vr);
        return vr;
    }

    // ------------------------------------------------------------------
    // Sozde buyutme: birden cok ekranda pencere bulundugu ekranin calisma alanina tasinir.
    // ------------------------------------------------------------------
    private static readonly Dictionary<long, (RECT Restore, RECT Under, long Stamp)> pseudoMax = [];

    private static bool MaximizeOnScreen(nint h)
    {
        var screens = Screens(false);
        // Used only with two or more host screens, and never for a window that is already
        // maximized.
        if (screens.Length < 2 || IsZoomed(h)) return false;
        var r = VisibleRect(h);
        var i = ScreenOf(screens, r);
        if (i < 0) return false;
        // Full and work lists come from the same Scr, so index i picks the matching work area.
        var s = Screens(true)[i];
        Move(h, s.left, s.top, s.right - s.left, s.bottom - s.top);
        // An earlier Restore rect is kept, so maximizing twice does not overwrite the original
        // with the maximized rect.
        pseudoMax[h.ToInt64()] = (pseudoMax.TryGetValue(h.ToInt64(), out var p) ? p.Restore : r, s, Environment.TickCount64);
        Log.Write($"[coherence] sozde buyutme {h.ToInt64():X} ekran {i}");
        return true;
    }

    /// Sozde buyutulmus pencereyi onceki konumuna geri tasir.
    private static bool RestoreOnScreen(nint h)
    {
        // Removing the entry also ends the maximized report in snapshots.
        if (!pseudoMax.Remove(h.ToInt64(), out var p)) return false;
        Move(h, p.Restore.left, p.Restore.top, p.Restore.right - p.Restore.left, p.Restore.bottom - p.Restore.top);
        return true;
    }

    private static bool PseudoMaximized(nint h, RECT r)
    {
        if (pseudoMax.Count == 0 || !pseudoMax.TryGetValue(h.ToInt64(), out var p)) return false;
        // The window counts as maximized while its content matches the work area within 2 px.
        if (Math.Abs(r.left - p.Under.left) <= 2 && Math.Abs(r.top - p.Under.top) <= 2 &&
            Math.Abs(r.right - p.Under.right) <= 2 && Math.Abs(r.bottom - p.Under.bottom) <= 2)
            return true;
        // For 1.5 s after the move it still counts, because the asynchronous move may not have
        // landed yet. After that a mismatch drops the entry.
        if (Environment.TickCount64 - p.Stamp > 1500) pseudoMax.Remove(h.ToInt64());
        return Environment.TickCount64 - p.Stamp <= 1500;
    }

    // Buyutulmus/yaslanmis pencereyi Mac ekran dilimine sigdirir; geri itilirse denemeler sinirlanir.
    private static void OnMaxEvent(uint ev, nint h)
    {
        try
        {
            if (h == 0) return;
            // On destroy, all clamp bookkeeping for the handle is dropped, so a reused handle
            // starts clean.
            if (ev == 0x8001 /*EVENT_OBJECT_DESTROY*/)
            {
                var k = h.ToInt64();
                clampedTo.Remove(k); clampTries.Remove(k); maxPending.Remove(k);
                maxSentAt.Remove(k); maxRecheck.Remove(k); maxFuses.Remove(k);
                return;
            }
            if (ev == 10 /*EVENT_SYSTEM_MOVESIZESTART*/) { maxMoving = h; return; }
            if (ev == 11 /*EVENT_SYSTEM_MOVESIZEEND*/)
            {
                if (maxMoving == h) maxMoving = 0;
                // The end of a move/size is handled like a location change, now that maxMoving no
                // longer blocks it.
                ev = 0x800B;
            }
            if (ev != 0x800B /*EVENT_OBJECT_LOCATIONCHANGE*/ || h == maxMoving) return;
            var zoomed = IsZoomed(h);
            var arranged = !zoomed && Arranged(h);
            var cl = Screens(false);
            var clw = Screens(true);
            // With one screen, a window that is neither maximized nor arranged needs no clamp, and
            // its old target is forgotten.
            if (!zoomed && !arranged && cl.Length < 2) { clampedTo.Remove(h.ToInt64()); return; }
            if (IsIconic(h) || (GetWindowLongPtrW(h, -16 /*GWL_STYLE*/) & 0x00C00000L) != 0x00C00000L) return;
            // While the left button is down the user may be dragging, so the window is only queued
            // for MaxTick.
            if ((PlacementNative.GetAsyncKeyState(1 /*VK_LBUTTON*/) & 0x8000) != 0)
            {
                maxPending.Add(h.ToInt64());
                return;
            }
            if (!GetWindowRect(h, out var wr)) return;
            // A window still at its last target needs nothing, and its fuse count is reset.
            if (clampedTo.TryGetValue(h.ToInt64(), out var prev) && MaxNear(VisibleRect(h), prev)) { maxFuses.Remove(h.ToInt64()); return; }
            // With one screen, clamping applies only while a work area is applied. The primary
            // screen and that area then act as the single slice.
            if (cl.Length < 2)
            {
                if (appliedWorkArea is not { } applied) return;
                cl = [new RECT { right = GetSystemMetrics(0 /*SM_CXSCREEN*/),
                                 bottom = GetSystemMetrics(1 /*SM_CYSCREEN*/) }];
                clw = [applied];
            }
            var mi = new MaxMonInfo { cbSize = Marshal.SizeOf<MaxMonInfo>() };
            if (!MaxGetMonitorInfo(MaxMonitorFromWindow(h, 2 /*MONITOR_DEFAULTTONEAREST*/), ref mi)) return;
            var vr = VisibleRect(h);
            var i = PreScreen(h, cl, mi.rcWork, vr);
            // Candidate rects that Windows may have maximized or snapped to: the monitor work
            // area, the applied and saved work areas, and the whole monitor.
            var pick = new List<CoherencePlacement.PRect> { MaxP(mi.rcWork) };
            if (appliedWorkArea is { } applied2) pick.Add(MaxP(applied2));
            if (savedWorkArea is { } sw) pick.Add(MaxP(sw));
            pick.Add(MaxP(mi.rcMonitor));
            var (kind, clamp) = CoherenceSnap.Decide(MaxP(vr), zoomed, arranged,
                                                     [.. pick], MaxP(clw[i]));
            if (kind == CoherenceSnap.Kind.None)
            {
                clampedTo.Remove(h.ToInt64());
                return;
            }
            var rq = new RECT { left = clamp.L, top = clamp.T, right = clamp.R, bottom = clamp.B };
            // The visible target is turned into a window rect by adding back the invisible
            // borders. For example, with wr.left=93, vr.left=100 and a target left of 0, the
            // window goes to -7.
            var t2 = new RECT { left = rq.left - (vr.left - wr.left), top = rq.top - (vr.top - wr.top),
                                right = rq.right + (wr.right - vr.right), bottom = rq.bottom + (wr.bottom - vr.bottom) };
            var key = h.ToInt64();
            var now = Environment.TickCount64;
            // Churn means the target is the same as last time, so the previous send has not taken
            // hold yet.
            bool churn = clampedTo.TryGetValue(key, out var last) && MaxNear(last, rq);
            clampedTo[key] = rq;
            if (MaxNear(vr, rq)) { maxFuses.Remove(key); return; }
            // If the same target was sent less than 400 ms ago, another send is skipped and the
            // window is rechecked 500 ms after that send.
            if (churn && maxSentAt.TryGetValue(key, out var sent) && now - sent < 400)
            {
                maxRecheck[key] = sent + 500;
                return;
            }
            (int Tries, long Stamp) t = clampTries.TryGetValue(key, out var p) && now - p.Stamp < 2000 ? (p.Tries + 1, p.Stamp) : (1, now);
            clampTries[key] = t;
            if (t.Tries > 4)
            {
                // The fifth try in a window sends nothing and uses a fuse. Up to 3 fuses schedule
                // a recheck 2.5 s after the window started. Later tries in the same window do
                // nothing.
                if (t.Tries == 5)
                {
                    var fuses = maxFuses[key] = (maxFuses.TryGetValue(key, out var f) ? f : 0) + 1;
                    if (fuses <= 3) maxRecheck[key] = p.Stamp + 2500;
                    else Log.Write($"[coherence] buyutme {key:X}: Windows geri itiyor, birakildi");
                }
                return;
            }
            maxSentAt[key] = now;
            // Asynchronous, so a window whose thread is busy does not block the coherence thread.
            SetWindowPos(h, 0, t2.left, t2.top, t2.right - t2.left, t2.bottom - t2.top,
                0x4014 /*SWP_NOZORDER | SWP_NOACTIVATE | SWP_ASYNCWINDOWPOS*/);
            Log.Write($"[coherence] {kind} {h.ToInt64():X} ekran {i}: {vr.left},{vr.top}-{vr.right},{vr.bottom} -> {rq.left},{rq.top}-{rq.right},{rq.bottom}");
        }
        catch (Exception e) { Log.Write($"[coherence] buyutme kancasi: {e.Message}"); }
    }

    private static unsafe int PreScreen(nint h, RECT[] screens, RECT mon, RECT vr)
    {
        // The normal (restored) position shows which screen the window was on before it was
        // maximized or snapped.
        var wp = new MaxPlacement { length = sizeof(MaxPlacement) };
        if (MaxGetWindowPlacement(h, ref wp))
        {
            var rn = wp.rcNormalPosition;
            // rcNormalPosition is in workspace coordinates except for tool windows, so the monitor
            // work-area origin is added to reach screen coordinates.
            if ((GetWindowLongPtrW(h, -20 /*GWL_EXSTYLE*/) & 0x80L /*WS_EX_TOOLWINDOW*/) == 0)
            {
                rn.left += mon.left; rn.right += mon.left;
                rn.top += mon.top; rn.bottom += mon.top;
            }
            var i = ScreenOf(screens, rn);
            if (i >= 0) return i;
        }
        // Falls back to the screen under the visible rect, and then to screen 0.
        var fb = ScreenOf(screens, vr);
        return fb < 0 ? 0 : fb;
    }

    private static bool Arranged(nint h)
    {
        if (arrangedApi < 0) return false;
        // Only a missing export disables the API. Any other result keeps it in use.
        try { var a = MaxIsWindowArranged(h); arrangedApi = 1; return a; }
        catch (EntryPointNotFoundException) { arrangedApi = -1; return false; }
    }

    private static CoherencePlacement.PRect MaxP(RECT r) => new(r.left, r.top, r.right, r.bottom);

    /// Fare birakildiktan sonra bekleyen ve yeniden denenecek pencereleri isler.
    private static void MaxTick()
    {
        // Nothing runs while the left button is still held.
        if ((maxPending.Count == 0 && maxRecheck.Count == 0)
            || (PlacementNative.GetAsyncKeyState(1 /*VK_LBUTTON*/) & 0x8000) != 0)
            return;
        // Every pending window and every recheck that is due runs once through the same clamp
        // path. A window in both lists runs only once.
        var due = maxPending.ToList();
        maxPending.Clear();
        var now = Environment.TickCount64;
        foreach (var (k, at) in maxRecheck.ToArray())
            if (now >= at) { maxRecheck.Remove(k); if (!due.Contains(k)) due.Add(k); }
        foreach (var k in due)
            OnMaxEvent(0x800B /*EVENT_OBJECT_LOCATIONCHANGE*/, (nint)k);
    }

    /// <summary>
    /// A 2 px tolerance per edge, so rounding by Windows or DWM does not count as a move.
    /// </summary>
    private static bool MaxNear1(int a, int b) => Math.Abs(a - b) <= 2;
    private static bool MaxNear(RECT a, RECT b)
        => MaxNear1(a.left, b.left) && MaxNear1(a.top, b.top) && MaxNear1(a.right, b.right) && MaxNear1(a.bottom, b.bottom);

    /// Kabuk kancasi penceresini (HSHELL_FLASH vb.) kaydeder.
    private static void StartFlashHook(nint inst)
    {
        // The shell-hook window is created only once per process.
        if (shellHwnd != 0) return;
        // A hidden, non-activating tool popup. It is never shown and receives the SHELLHOOK
        // messages through WndProc.
        shellHwnd = Native.CreateWindowExW(0x08000080 /*WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW*/,
                                           "vmctl-coherence", "vmctl-coherence-shell",
                                           0x80000000 /*WS_POPUP*/,
                                           0, 0, 0, 0, 0, 0, inst, 0);
        if (shellHwnd == 0)
        {
            Log.Write($"[coherence] kabuk penceresi {Marshal.GetLastWin32Error()}");
            return;
        }
        shellMsg = RegisterWindowMessageW("SHELLHOOK");
        // The outcome is kept as text for ReportShellHook and the log.
        shellHookState = RegisterShellHookWindow(shellHwnd)
            ? $"kabuk kancasi kayitli (pencere 0x{shellHwnd.ToInt64():x}, ileti 0x{shellMsg:x})"
            : $"RegisterShellHookWindow HATA {Marshal.GetLastWin32Error()}";
        Log.Write("[coherence] " + shellHookState);
    }

    private static void ReportShellHook()
        => send?.Invoke(Proto.Status("coherence", $"{shellHookState}, {shellHookCount} kabuk iletisi"));

    private static bool ShellHook(uint m, nint w, nint l)
    {
        // Unclaimed messages return false and go on to default processing.
        if (shellMsg == 0 || m != shellMsg) return false;
        var code = (int)w;
        var h = l.ToInt64();
        // Every shell message is counted, active or not, for the status report.
        shellHookCount++;
        // A flash is logged and reported once per window until the window is activated.
        if (code == 32774 /*HSHELL_FLASH*/ && !flashing.Contains(h))
        {
            Log.Write($"[coherence] HSHELL_FLASH {h} (acik={active})");
            if (active) send?.Invoke(Proto.Status("coherence", $"HSHELL_FLASH pencere {h}"));
        }
        // While inactive, shell messages are claimed but change nothing.
        if (!active || h == 0) return true;
        PlacementShell(code, l);
        // HSHELL_FLASH (32774) starts a flash for the host, and activation (4, or 32772 for rude
        // activation) ends one.
        if (code == 32774)
        {
            if (flashing.Add(h))
                send?.Invoke(Proto.CohFlash(h, true));
        }
        else if ((code == 4 || code == 32772) && flashing.Remove(h))
            send?.Invoke(Proto.CohFlash(h, false));
        return true;
    }

    private static void ReportBlockers()
    {
        // The secure-desktop check comes first. The lock-screen check is used only when that one
        // finds nothing.
        if (OnSecureDesktop())
            send?.Invoke(Proto.CohFail("secure-desktop", "giris masaustu Default degil (UAC/kilit)"));
        else if (OnLockScreen())
            send?.Invoke(Proto.CohFail("secure-desktop", "kilit ekrani (LockApp on planda)"));
        var mem = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        // Less than 128 MB (0x0800_0000 bytes) of free physical memory is reported. The shift by
        // 20 turns bytes into MB.
        if (GlobalMemoryStatusEx(ref mem) && mem.ullAvailPhys < 0x0800_0000)
            send?.Invoke(Proto.CohFail("low-memory", $"bos bellek {mem.ullAvailPhys >> 20} MB"));
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX d);

    /// <summary>
    /// Layout of MEMORYSTATUSEX. dwLength must be set before the call.
    /// </summary>
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
                     ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    /// On plandaki pencere LockApp surecine aitse kilit ekrani acik sayilir.
    private static bool OnLockScreen()
    {
        try
        {
            // Any failure, including a process that has already exited, counts as no lock screen.
            GetWindowThreadProcessId(GetForegroundWindow(), out var pid);
            if (pid == 0) return false;
            using var p = Process.GetProcessById((int)pid);
            return p.ProcessName.Equals("LockApp", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// Giris masaustu acilamiyorsa ya da adi Default degilse guvenli masaustu (UAC/kilit) acik sayilir.
    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseDesktop(nint h);
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern unsafe bool GetUserObjectInformationW(nint h, int what, char* buf, int len, out int needed);

    private static unsafe bool OnSecureDesktop()
    {
        // An input desktop that cannot be opened, which happens while a secure desktop is active,
        // counts as secure.
        var d = OpenInputDesktop(0, false, /*DESKTOP_READOBJECTS*/ 0x1);
        if (d == 0) return true;
        try
        {
            var b = new char[64];
            // The buffer size is passed in bytes, 128 for 64 chars. A failed name query counts as
            // not secure.
            fixed (char* p = b)
                if (GetUserObjectInformationW(d, 2 /*UOI_NAME*/, p, b.Length * 2, out _))
                    return !new string(p).Equals("Default", StringComparison.OrdinalIgnoreCase);
            return false;
        }
        finally { CloseDesktop(d); }
    }

    /// Pencerenin ait oldugu uygulamayi yeniden baslatarak yeni bir pencere acar.
    private static unsafe void NewWindow(AgentMsg a)
    {
        // Ignores a missing or zero id and windows that no longer exist.
        if (a.Id is not { } v || v == 0) return;
        var h = (nint)v;
        if (!IsWindow(h)) return;
        GetWindowThreadProcessId(h, out var pid);
        string? exe = null;
        var ph = OpenProcess(0x1000 /*PROCESS_QUERY_LIMITED_INFORMATION*/, false, pid);
        if (ph != 0)
        {
            var buf = new char[1024];
            var n = (uint)buf.Length;
            fixed (char* pb = buf)
                if (QueryFullProcessImageNameW(ph, 0, pb, ref n))
                    exe = new string(buf, 0, (int)n);
            CloseHandle(ph);
        }
        if (exe is null)
        {
            Log.Write($"[coherence] yeni pencere: surec yolu yok ({pid})");
            return;
        }
        try
        {
            // Starts the same executable again through the shell, without arguments. The returned
            // process object is disposed at once.
            using var proc = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
            Log.Write($"[coherence] yeni pencere: {Path.GetFileName(exe)}");
        }
        catch (Exception e) { Log.Write($"[coherence] yeni pencere: {e.Message}"); }
    }

    /// <summary>
    /// True while frame attributes should be applied to windows during snapshots.
    /// </summary>
    private static bool framesOn;

    /// <summary>
    /// Set once both DWM attributes return E_INVALIDARG. After that no window gets frame attributes
    /// for the rest of the process.
    /// </summary>
    private static bool framesUnsupported;

    /// Mac gorunumu: pencere kenar/koseleri, tema ve DWM golgesi.
    private static void ApplyLook(bool apply)
    {
        // Frames and theme come first, and the shadow step below may return early on a failed
        // call.
        ApplyFrames(apply);
        ApplyTheme(apply);
        if (apply)
        {
            int sd = 0;
            if (!SystemParametersInfoW(0x1024 /*SPI_GETDROPSHADOW*/, 0, ref sd, 0))
            { Log.Write($"[coherence] SPI_GETDROPSHADOW {Marshal.GetLastWin32Error()}"); return; }
            // The original shadow setting is saved only once, in memory and in the registry.
            if (savedDropShadow < 0)
            {
                savedDropShadow = sd != 0 ? 1 : 0;
                SaveLook(savedDropShadow);
            }
            // pvParam 0 turns shadows off, and flag 2 broadcasts the change. Nothing is set when
            // shadows are already off.
            if (sd != 0 && !SystemParametersInfoW(0x1025 /*SPI_SETDROPSHADOW*/, 0, 0, 2))
                { Log.Write($"[coherence] SPI_SETDROPSHADOW {Marshal.GetLastWin32Error()}"); return; }
            if (sd != 0) 
                Log.Write("[coherence] DWM pencere golgeleri kapatildi (Mac golgesi kullaniliyor)");
        }
        else if (savedDropShadow >= 0)
        {
            // Shadows are turned back on only if they were on originally.
            if (savedDropShadow == 1)
                SystemParametersInfoW(0x1025 /*SPI_SETDROPSHADOW*/, 0, 1, 2);
            savedDropShadow = -1;
            SaveLook(null);
        }
    }

    /// <summary>
    /// Writes or deletes one DWORD under the coherence key. Registry errors are swallowed.
    /// </summary>
    private static void SaveLook(int? v, string name = "DropShadow")
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(LookKey);
            if (v is { } x) k!.SetValue(name, x, RegistryValueKind.DWord);
            else k?.DeleteValue(name, false);
        }
        catch { }
    }

    private static void ApplyFrames(bool apply)
    {
        // Repeated calls with the same value change nothing.
        if (apply == framesOn) return;
        framesOn = apply;
        // Turning on only sets the flag and records FrameLook. LookWindow then applies the
        // attributes window by window during snapshots.
        if (apply)
        {
            if (!framesUnsupported)
                SaveLook(1, "FrameLook");
            return;
        }
        var n = 0;
        // Only windows that still exist are reset. Every entry is dropped afterwards.
        foreach (var k in framed.Keys)
            if (IsWindow(k)) { ResetFrame(k); n++; }
        framed.Clear();
        SaveLook(null, "FrameLook");
        if (n > 0) Log.Write($"[coherence] {n} pencerenin kenar/kosesi varsayilana dondu");
    }

    private static void LookWindow(nint h, string dbg, RECT wr)
    {
        if (!framesOn || framesUnsupported)
            return;
        var now = Environment.TickCount64;
        // A known window gets the attributes again when its rect changed, or when the next timed
        // reapply is due.
        if (framed.TryGetValue(h, out var st))
        {
            var moved = st.Sent.left != wr.left || st.Sent.top != wr.top
                        || st.Sent.right != wr.right || st.Sent.bottom != wr.bottom;
            // Delays count from the first apply, because When is never updated. At 600 ms the
            // first reapply runs, and the next is due at 2000 ms.
            var due = st.Boots < FrameReapplyMs.Length && now - st.When >= FrameReapplyMs[st.Boots];
            if (!moved && !due) return;
            SetFrameAttrs(h);
            framed[h] = (st.When, due ? st.Boots + 1 : st.Boots, wr);
            return;
        }
        // Past 1024 entries, dead windows are pruned before a new one is added.
        if (framed.Count >= 1024)
            foreach (var o in new List<nint>(framed.Keys))
                if (!IsWindow(o)) framed.Remove(o);
        var (hr1, hr2) = SetFrameAttrs(h);
        // 0x80070057 is E_INVALIDARG. Both attributes failing with it marks the feature
        // unsupported.
        if (hr1 == unchecked((int)0x80070057) && hr2 == unchecked((int)0x80070057))
        {
            // E_INVALIDARG: bu Windows surumunde kenar/kose ozniteligi yok.
            framesUnsupported = true;
            SaveLook(null, "FrameLook");
            Log.Write($"[coherence] DWM kenar/kose ozniteligi yok ({hr1:X}/{hr2:X})");
            return;
        }
        framed[h] = (now, 0, wr);
        // The rest is debug output: window rect, extended frame, client rect and up to 6 visible
        // children.
        GetWindowRect(h, out var fr);
        var cl = "?";
        if (GetClientRect(h, out var cr))
        {
            FPOINT pt = default;
            if (ClientToScreen(h, ref pt))
                cl = $"{cr.left + pt.x},{cr.top + pt.y} {cr.right - cr.left}x{cr.bottom - cr.top}";
        }
        var kids = new List<string>();
        for (var c = GetWindow(h, 5 /*GW_CHILD*/); c != 0 && kids.Count < 6;
             c = GetWindow(c, 2 /*GW_HWNDNEXT*/))
        {
            if (IsWindowVisible(c) && GetWindowRect(c, out var cr2))
                kids.Add($"{ClassOf(c)}@{cr2.left},{cr2.top} {cr2.right - cr2.left}x{cr2.bottom - cr2.top}");
        }
        Log.Write($"[coherence] kenar {h.ToInt64():X} {dbg}: hr={hr1:X}/{hr2:X} " +
                  $"pencere={fr.left},{fr.top} {fr.right - fr.left}x{fr.bottom - fr.top} " +
                  $"efb={wr.left},{wr.top} {wr.right - wr.left}x{wr.bottom - wr.top} istemci={cl} " +
                  $"alt=[{string.Join("; ", kids)}]");
    }

    /// Koseler yuvarlanmaz, DWM kenar rengi kapatilir.
    private static (int Hr1, int Hr2) SetFrameAttrs(nint h)
    {
        // DWMWCP_DONOTROUND turns off rounded corners, and DWMWA_COLOR_NONE removes the accent
        // border.
        int corners = 1;            // DWMWCP_DONOTROUND
        uint border = 0xFFFFFFFE;   // DWMWA_COLOR_NONE
        return (DwmSetWindowAttribute(h, 33 /*DWMWA_WINDOW_CORNER_PREFERENCE*/, ref corners, 4),
                DwmSetWindowAttribute(h, 34 /*DWMWA_BORDER_COLOR*/, ref border, 4));
    }

    private static void ResetFrame(nint h)
    {
        // DWMWCP_DEFAULT and DWMWA_COLOR_DEFAULT return the window to the system look.
        int corners = 0;                   // DWMWCP_DEFAULT
        uint border = 0xFFFFFFFF;          // DWMWA_COLOR_DEFAULT
        DwmSetWindowAttribute(h, 33 /*DWMWA_WINDOW_CORNER_PREFERENCE*/, ref corners, 4);
        DwmSetWindowAttribute(h, 34 /*DWMWA_BORDER_COLOR*/, ref border, 4);
    }

    private static void ApplyTheme(bool apply)
    {
        try
        {
            // The theme is applied only while active and only when the host sent Dark. An absent
            // Dark leaves the theme alone.
            if (apply && active && config.Dark is { } dk)
            {
                using var k = Registry.CurrentUser.CreateSubKey(ThemeKey);
                // When both values already match, nothing is saved or broadcast.
                if (k?.GetValue("AppsUseLightTheme") is int cur0 && cur0 == (dk ? 0 : 1) &&
                    k.GetValue("SystemUsesLightTheme") is int cur1 && cur1 == (dk ? 0 : 1))
                    return; // zaten istenen tema
                if (savedTheme < 0)
                {
                    var a = k!.GetValue("AppsUseLightTheme") is int x && x != 0 ? 1 : 0;
                    var s = k.GetValue("SystemUsesLightTheme") is int y && y != 0 ? 1 : 0;
                    // Bit 1 means apps were light, bit 2 system was light, bit 4 the apps value
                    // existed, and bit 8 the system value existed. For example, Apps=1 with System
                    // absent saves 5.
                    savedTheme = a | (s << 1)
                        | (k.GetValue("AppsUseLightTheme") is int ? 4 : 0)
                        | (k.GetValue("SystemUsesLightTheme") is int ? 8 : 0);
                    SaveLook(savedTheme, "Theme");
                }
                var v = dk ? 0 : 1;
                k!.SetValue("AppsUseLightTheme", v, RegistryValueKind.DWord);
                k.SetValue("SystemUsesLightTheme", v, RegistryValueKind.DWord);
                BroadcastTheme();
                Log.Write("[coherence] tema Mac'i izliyor: " + (dk ? "koyu" : "acik"));
            }
            else if (!apply && savedTheme >= 0)
            {
                using var k = Registry.CurrentUser.CreateSubKey(ThemeKey);
                var s = savedTheme;
                // A saved 5 sets AppsUseLightTheme back to 1 and deletes SystemUsesLightTheme,
                // because bit 8 is clear.
                if ((s & 4) != 0) k!.SetValue("AppsUseLightTheme", s & 1, RegistryValueKind.DWord);
                else k?.DeleteValue("AppsUseLightTheme", false);
                if ((s & 8) != 0) k!.SetValue("SystemUsesLightTheme", (s >> 1) & 1, RegistryValueKind.DWord);
                else k?.DeleteValue("SystemUsesLightTheme", false);
                savedTheme = -1;
                SaveLook(null, "Theme");
                BroadcastTheme();
                Log.Write("[coherence] tema geri yuklendi");
            }
        }
        catch (Exception e) { Log.Write("[coherence] tema: " + e.Message); }
    }

    private static void BroadcastTheme()
    {
        // The string is kept in unmanaged memory for the broadcast and freed afterwards.
        var p = Marshal.StringToHGlobalUni("ImmersiveColorSet");
        try
        {
            // Broadcasts WM_SETTINGCHANGE with "ImmersiveColorSet". A hung window is skipped after
            // 200 ms.
            SendMessageTimeoutW(0xFFFF /*HWND_BROADCAST*/, 0x001A /*WM_SETTINGCHANGE*/, 0, p,
                                2 /*SMTO_ABORTIFHUNG*/, 200, out _);
        }
        finally { Marshal.FreeHGlobal(p); }
    }

    /// Kabuk iletileri: etkinlesen pencereler sirasi tutulur, yeni pencereler yerlesime alinir.
    private static void PlacementShell(int code, nint h)
    {
        var k = h.ToInt64();
        // Keeps the most-recent-first activation list at 8 entries, moving an existing entry to
        // the front.
        if (code == 4 /*HSHELL_WINDOWACTIVATED*/ || code == 32772 /*HSHELL_RUDEAPPACTIVATED*/)
        {
            placeActive.Remove(k);
            placeActive.Insert(0, k);
            if (placeActive.Count > 8) placeActive.RemoveAt(8);
        }
        else if (code == 1 /*HSHELL_WINDOWCREATED*/)
        {
            // A handle reported as created again is ignored, so each window is placed at most
            // once.
            if (!placeSeen.Add(k)) return;
            if (placeSeen.Count > 512)
                placeSeen.RemoveWhere(x => !IsWindow((nint)x));
            // A window created while the left button is down is never placed.
            if ((PlacementNative.GetAsyncKeyState(1 /*VK_LBUTTON*/) & 0x8000) != 0)
            {
                Log.Write($"[coherence] yerlesim {k:X} atla: fare basili");
                return;
            }
            placePending[k] = (Environment.TickCount64, 0);
            TryPlace(h, k);
        }
    }

    /// Yerlesim bekleyenler yoklama zamanlayicisinda yeniden denenir.
    private static void PlacementTick()
    {
        // With the left button held, every pending placement is dropped, not deferred.
        if (placePending.Count == 0) return;
        if ((PlacementNative.GetAsyncKeyState(1 /*VK_LBUTTON*/) & 0x8000) != 0)
        {
            placePending.Clear();
            return;
        }
        var now = Environment.TickCount64;
        foreach (var k in placePending.Keys.ToList())
        {
            var start = placePending[k].Start;
            // Each window is retried for at most 3 s after creation, and dropped once it no longer
            // exists.
            if (now - start > 3000 || !IsWindow((nint)k))
                placePending.Remove(k);
            else
                TryPlace((nint)k, k);
        }
    }

    private static void TryPlace(nint h, long id)
    {
        try
        {
            if (!PlacementCandidate(h, out var skip))
            {
                // An invisible window stays pending, since it may be shown later. Every other
                // reason drops it.
                if (skip != "gorunmez") placePending.Remove(id);
                return;
            }
            if (PlaceNewWindow(h))
            {
                // The entry exists, because both callers make or keep it before calling. A window
                // is placed up to 3 times while pending and then dropped.
                ref var tries = ref CollectionsMarshal.GetValueRefOrNullRef(placePending, id).Tries;
                if (++tries >= 3) placePending.Remove(id);
            }
        }
        catch (Exception e)
        {
            // A failure drops the window from placement for good.
            placePending.Remove(id);
            Log.Write($"[coherence] yerlesim {id:X}: {e.Message}");
        }
    }

    private static CoherencePlacement.PRect PR(RECT r) => new(r.left, r.top, r.right, r.bottom);

    /// Pencereyi tercih edilen ekrana yerlestirir.
    private static bool PlaceNewWindow(nint h)
    {
        var id = h.ToInt64();
        // ParseScr splits the host list into full and work rects. With no screens, the primary
        // screen and its work area stand in.
        var (screens, work) = CoherencePlacement.ParseScr(config.Scr);
        if (screens.Length == 0)
        {
            var lw = GetSystemMetrics(0 /*SM_CXSCREEN*/);
            var lh = GetSystemMetrics(1 /*SM_CYSCREEN*/);
            if (lw <= 0 || lh <= 0) return false;
            RECT lwa;
            if (appliedWorkArea is { } hwa) lwa = hwa;
            else if (GetWorkArea(out var wa)) lwa = wa;
            else lwa = new RECT { right = lw, bottom = lh };
            screens = [new CoherencePlacement.PRect(0, 0, lw, lh)];
            work = [PR(lwa)];
        }
        var pr = PR(VisibleRect(h));
        CoherencePlacement.PRect? busy = null;
        // The most recently activated other window that is visible and not minimized counts as the
        // busy one.
        foreach (var k in placeActive)
        {
            var other = (nint)k;
            if (k == id || !IsWindow(other) || !IsWindowVisible(other)
                || IsIconic(other)) continue;
            busy = PR(VisibleRect(other));
            break;
        }
        var cur = PlacementNative.GetCursorPos(out var pt) ? (pt.x, pt.y) : ((int, int)?)null;
        // The preferred screen is chosen from the busy window and the mouse position, either of
        // which may be unknown.
        var pri = CoherencePlacement.PickScreen(screens, busy, cur);
        // The window's own earlier placement and placements of dead windows are removed, so only
        // live neighbours are passed to Decide.
        placeRecent.RemoveAll(p => p.Id == id || !IsWindow((nint)p.Id));
        var d = CoherencePlacement.Decide(pr, screens, work, pri,
                                          placeRecent.Select(p => p.Rect).ToList());
        // Null from Decide means the window stays where it is, and the attempt does not count as a
        // placement.
        if (d is not { } dv) return false;
        var (q, dscr, how) = dv;
        Move(h, q.L, q.T, q.W, q.H);
        placeRecent.Add((id, q));
        // Only the 16 most recent placements are kept.
        if (placeRecent.Count > 16) placeRecent.RemoveAt(0);
        var msg = $"yerlesim {id:X} {pr} -> {q} ekran {dscr} ({how}; tercih {pri}: " +
                  $"etkin {busy?.ToString() ?? "-"}, fare {(cur is { } c ? $"{c.Item1},{c.Item2}" : "-")})";
        Log.Write("[coherence] " + msg);
        send?.Invoke(Proto.Status("coherence", msg));
        return true;
    }

    /// Yerlesime aday: gorunur, sahipsiz, baslikli ya da kenarli ust pencere.
    private static bool PlacementCandidate(nint h, out string skip)
    {
        skip = "";
        if (!IsWindow(h) || !IsWindowVisible(h)) { skip = "gorunmez"; return false; }
        if (IsZoomed(h) || IsIconic(h)) { skip = "buyutulmus/simge"; return false; }
        if (GetWindow(h, 4 /*GW_OWNER*/) != 0) { skip = "sahipli"; return false; }
        if (GetAncestor(h, 2 /*GA_ROOT*/) != h) { skip = "alt pencere"; return false; }
        var style = GetWindowLongPtrW(h, -16 /*GWL_STYLE*/).ToInt64();
        var ex = GetWindowLongPtrW(h, -20 /*GWL_EXSTYLE*/).ToInt64();
        if ((style & 0x40000000L /*WS_CHILD*/) != 0) { skip = "WS_CHILD"; return false; }
        // A window without a full caption and without a sizing border looks like a popup, so it is
        // skipped.
        if ((style & 0x00C00000L /*WS_CAPTION*/) != 0x00C00000L && (style & 0x00040000L /*WS_THICKFRAME*/) == 0) { skip = "baslik/kenar yok (acilir)"; return false; }
        if ((ex & 0x80L /*WS_EX_TOOLWINDOW*/) != 0 || (ex & 0x08000000L /*WS_EX_NOACTIVATE*/) != 0) { skip = "arac penceresi"; return false; }
        GetWindowThreadProcessId(h, out var pid);
        // Windows of this process are never placed.
        if ((int)pid == Environment.ProcessId) { skip = "kendi"; return false; }
        var cl = new char[64];
        int n;
        unsafe { fixed (char* p = cl) n = GetClassNameW(h, p, cl.Length); }
        var cls = new string(cl, 0, Math.Max(0, n));
        if (cls == "Shell_TrayWnd" || cls == "Shell_SecondaryTrayWnd" || cls == "Progman" || cls == "WorkerW")
        { skip = cls; return false; }
        return true;
    }

    /// <summary>
    /// Point filled by ClientToScreen. FgPoint below has the same layout and is passed by value to
    /// WindowFromPoint.
    /// </summary>
    private struct FPOINT
    {
        public int x;
        public int y;
    }

    private struct FgPoint
    {
        public int x;
        public int y;
    }

    /// <summary>
    /// Layout of GUITHREADINFO. cbSize must be set before GetGUIThreadInfo.
    /// </summary>
    private struct GUITHREADINFO
    {
        public uint cbSize;
        public uint flags;
        public nint hwndActive;
        public nint hwndFocus;
        public nint hwndCapture;
        public nint hwndMenuOwner;
        public nint hwndMoveSize;
        public nint hwndCaret;
        public RECT rcCaret;
    }

    /// <summary>
    /// Layout of KBDLLHOOKSTRUCT as the low-level hook passes it in lParam. dwExtraInfo carries
    /// KeyMarker on synthetic events.
    /// </summary>
    private struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public nint dwExtraInfo;
    }

    /// <summary>
    /// Layout of MONITORINFO. rcWork excludes the taskbar and any work area set through
    /// SPI_SETWORKAREA.
    /// </summary>
    private struct MaxMonInfo
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    /// <summary>
    /// Layout of WINDOWPLACEMENT. rcNormalPosition is the restored rect that PreScreen reads.
    /// </summary>
    private struct MaxPlacement
    {
        public int length;
        public int flags;
        public int showCmd;
        public int minX;
        public int minY;
        public int maxX;
        public int maxY;
        public RECT rcNormalPosition;
    }

    /// <summary>
    /// Cursor and key-state imports used by placement and clamping.
    /// </summary>
    private static class PlacementNative
    {
        [DllImport("user32.dll")]
        public static extern bool GetCursorPos(out POINT p);
        [DllImport("user32.dll")]
        public static extern short GetAsyncKeyState(int vk);

        public struct POINT
        {
            public int x;
            public int y;
        }
    }

    /// <summary>
    /// Layout of the Win32 RECT. right and bottom are exclusive, so width is right - left.
    /// </summary>
    public struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }
}

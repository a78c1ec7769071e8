/*
 * Runs the helper in the user session. Run creates a message-only window, starts the pipe and
 * profile threads and the feature components, then pumps messages. PipeLoop connects to the
 * service's named pipe, reads frames and routes each message by type. Clipboard, display and
 * effect requests are queued and signalled to the window with private posted messages, so they are
 * handled on the window thread; profile requests go to ProfileLoop. Outgoing frames from every
 * thread go through SendPipe, which writes under pipeGate to whatever connection PipeLoop
 * currently holds.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace VmctlAgent;
using static Native;

static class UserHelper
{
    /// <summary>
    /// Set in Run before any thread starts; the pipe thread posts to it.
    /// </summary>
    static IntPtr hwnd;
    static string? synced;               // son eşitlenen pano anahtarı (döngü yok)
    /// <summary>
    /// Current connection, or null while disconnected; SendPipe then writes nothing and the frame
    /// is lost.
    /// </summary>
    static NamedPipeClientStream? pipe;
    /// <summary>
    /// Guards both writes and the swap of pipe, so a frame is never written to a stream being
    /// replaced or disposed.
    /// </summary>
    static readonly object pipeGate = new();
    static readonly ConcurrentQueue<AgentMsg> inClip = new();   // ana bilgisayardan gelen pano iletileri
    static readonly ConcurrentQueue<(int, int, int?)> inDisplay = new();  // istenen kip + dpi (genişlik, yükseklik, dpi)
    static int pendingFx = -1;            // son istenen efekt (-1 yok, 0 tam, 1 indir)
    /// <summary>
    /// Filled by the pipe thread and drained only by ProfileLoop, which blocks on it.
    /// </summary>
    static readonly BlockingCollection<AgentMsg> inProfile = new();  // profil iş parçacığının kuyruğu

    // `user` kipi: yalnız iletiler için pencere kurulur, kanal ve profil iş parçacıkları ile
    // bileşenler başlatılır; bu iş parçacığı ileti döngüsünde kalır.
    public static unsafe void Run()
    {
        var inst = GetModuleHandleW(null);
        // The open-mac tool finds this window by Apps.MsgClass under HWND_MESSAGE.
        // RegisterClassExW copies the name, so the pinned string is enough.
        fixed (char* cls = Apps.MsgClass)
        {
            var wc = new WNDCLASSEXW
            {
                cbSize = (uint)sizeof(WNDCLASSEXW),
                lpfnWndProc = (nint)(delegate* unmanaged<IntPtr, uint, IntPtr, IntPtr, IntPtr>)&WndProc,
                hInstance = inst,
                lpszClassName = (nint)cls
            };
            RegisterClassExW(ref wc);
        }
        // HWND_MESSAGE makes a message-only window that is never shown and only receives posted
        // and sent messages.
        hwnd = CreateWindowExW(0, Apps.MsgClass, Apps.MsgClass, 0, 0, 0, 0, 0, HWND_MESSAGE, 0, inst, 0);
        if (hwnd == IntPtr.Zero)
        {
            Log.Write($"[yardimci] pencere olusturulamadi ({Marshal.GetLastWin32Error()})");
            return;
        }
        AddClipboardFormatListener(hwnd);
        CursorSync.Init(hwnd, SendPipe);
        // PipeLoop posts to hwnd, so the threads start only once it is set.
        new Thread(PipeLoop) { IsBackground = true, Name = "pipe" }.Start();
        new Thread(ProfileLoop) { IsBackground = true, Name = "profile" }.Start();
        Coherence.Start(SendPipe);
        Apps.Start(SendPipe);
        UrlSchemes.Start(SendPipe);
        Integrations.Start(SendPipe);
        DisplayTopology.Start(SendPipe);
        RunExe.Start(SendPipe);
        // The loop ends when GetMessageW returns 0 for WM_QUIT or -1 on error, and then Run
        // returns.
        while (GetMessageW(out var msg, 0, 0, 0) > 0)
        {
            TranslateMessage(ref msg);
            DispatchMessageW(ref msg);
        }
    }

    /// <summary>
    /// Runs on the Run thread through DispatchMessageW. Because it is called from native code,
    /// exceptions are logged here and the message then falls through to DefWindowProcW.
    /// </summary>
    [UnmanagedCallersOnly]
    static IntPtr WndProc(IntPtr h, uint m, IntPtr w, IntPtr l)
    {
        try
        {
            switch (m)
            {
                case WM_CLIPBOARDUPDATE:
                    OnLocalClipboard();
                    return IntPtr.Zero;
                case 0x8001:    // konuk panosu
                    while (inClip.TryDequeue(out var incoming)) OnHostClipboard(incoming);
                    return IntPtr.Zero;
                case 0x8020:    // imleç kipi
                    CursorSync.OnModeMessage();
                    return IntPtr.Zero;
                case 0x8002:    // ekran kipi
                    while (inDisplay.TryDequeue(out var d))
                    {
                        Display.Apply(d.Item1, d.Item2);
                        DisplayDpi.Apply(d.Item3);
                    }
                    return IntPtr.Zero;
                case 0x8003:    // görsel efektler
                    {
                        // Taking and resetting in one step means several posts before handling
                        // apply only the latest value; later posts see -1 and do nothing.
                        var effects = Interlocked.Exchange(ref pendingFx, -1);
                        if (effects >= 0) GuestEffects.Apply(effects == 1);
                        return IntPtr.Zero;
                    }
                case WM_COPYDATA:
                    {
                        // Komşu süreçten (open-mac) yol gelir, ana bilgisayarda açılır.
                        var path = Apps.FromCopyData(l);
                        if (path != null)
                        {
                            Apps.OpenOnMac(path);
                            // A non-zero result tells the sending process the path was accepted;
                            // otherwise DefWindowProcW answers.
                            return new IntPtr(1);
                        }
                        break;
                    }
            }
        }
        catch (Exception e) { Log.Write("[yardimci] " + e.Message); }
        return DefWindowProcW(h, m, w, l);
    }

    // Paylaşılan profil istekleri: kuyrukta biriken ara istekler atlanır,
    // yalnız sonuncusu uygulanır ve durum servise bildirilir.
    static void ProfileLoop()
    {
        try { Log.Write("[profil] acilis denetimi: " + SharedProfile.LogonCheck(45)); }
        catch (Exception exception) { Log.Write("[profil] acilis: " + exception.Message); }
        bool pinned = false;
        foreach (var first in inProfile.GetConsumingEnumerable())
        {
            var message = first;
            while (inProfile.TryTake(out var next)) message = next;  // aradakiler atlanır
            string status;
            try
            {
                // A missing Enabled counts as off. The status, or the error text, is both logged
                // and sent back to the service.
                status = SharedProfile.Apply(message.Enabled ?? false, message.Share,
                    message.Folders, 45);
            }
            catch (Exception e) { status = "hata: " + e.Message; }
            Log.Write($"[profil] {(message.Enabled == true ? "acik" : "kapali")} [{string.Join(",", message.Folders ?? [])}]: {status}");
            SendPipe(Proto.ShareProfileStatus(status));
            // pinned is local to this loop, so pinning runs at most once per ProfileLoop run, on
            // the first enabled request.
            if (!pinned && message.Enabled == true)
            {
                // Hızlı Erişim sabitlemesi bir kez yapılır.
                pinned = true;
                SharedProfile.PinQuickAccessOnce();
            }
        }
    }

    static void OnLocalClipboard()
    {
        var content = ClipboardWin.Read(hwnd);
        // Empty or unreadable content is not sent.
        if (content == null || content.IsEmpty) return;
        var key = content.Key();
        if (key == synced) return;          // bizim verdiğimiz değer döndü (echo)
        // Both clipboard directions run on the window thread, so synced needs no lock.
        synced = key;
        SendPipe(Proto.Encode(content.ToMsg()));
    }

    static void OnHostClipboard(AgentMsg msg)
    {
        var content = ClipContent.FromMsg(msg).Limited();
        if (content.IsEmpty) return;
        var key = content.Key();
        if (key == synced) return;
        // synced is set before the write, so the WM_CLIPBOARDUPDATE that this write raises sees an
        // equal key and is not sent back.
        synced = key;
        if (!ClipboardWin.Write(hwnd, content)) Log.Write("[pano] yazilamadi");
    }

    static void SendPipe(byte[] frame)
    {
        lock (pipeGate)
        {
            // Failures are logged rather than thrown, so senders on any thread carry on.
            try { pipe?.Write(frame); pipe?.Flush(); }
            catch (Exception e) { Log.Write("[pipe] yazma: " + e.Message); }
        }
    }

    // Kanal CreateFileW ile eşzamansız açılır; kulp NamedPipeClientStream'e devredilir.
    static NamedPipeClientStream? ConnectPipe(out int lastError)
    {
        // Opened for read plus write-data access with no sharing. On failure it returns null with
        // the Win32 error, which PipeLoop uses to choose its retry delay.
        var handle = CreateFileW(@"\\.\pipe\vmctl-agent",
            GENERIC_READ | 0x00100002u /* SYNCHRONIZE | FILE_WRITE_DATA */, 0, IntPtr.Zero, OPEN_EXISTING,
            FILE_FLAG_OVERLAPPED, IntPtr.Zero);
        if (handle.IsInvalid)
        {
            lastError = Marshal.GetLastWin32Error();
            handle.Dispose();
            return null;
        }
        lastError = 0;
        // Ownership of the OS handle moves to a SafePipeHandle and the original wrapper is marked
        // invalid, so the handle is closed once, by the stream or by safe.Dispose below.
        var safe = new Microsoft.Win32.SafeHandles.SafePipeHandle(handle.DangerousGetHandle(), true);
        handle.SetHandleAsInvalid();
        // isAsync is true to match the overlapped open, and isConnected is true because
        // CreateFileW already connected.
        try { return new NamedPipeClientStream(System.IO.Pipes.PipeDirection.InOut, true, true, safe); }
        catch (Exception e)
        {
            // -1 marks a stream failure, kept apart from Win32 codes.
            lastError = -1;
            Log.Write("[pipe] akis olusturulamadi: " + e.Message);
            safe.Dispose();
            return null;
        }
    }

    static void PipeLoop()
    {
        int lastError = 0;
        while (true)
        {
            NamedPipeClientStream? conn = ConnectPipe(out int errno);
            if (conn == null)
            {
                // Aynı hata art arda günlüğe yazılmaz.
                if (errno != lastError) Log.Write($"[pipe] baglanilamadi ({errno}), yeniden denenecek");
                lastError = errno;
                // Error 231 retries after 200 ms; any other error after 3 s.
                Thread.Sleep(errno == 231 ? 200 : 3000);
                continue;
            }
            lastError = 0;
            Log.Write("[pipe] servise baglandi");
            // Published under the lock so SendPipe starts writing to the new connection.
            lock (pipeGate) pipe = conn;
            try
            {
                while (true)
                {
                    // A null frame ends this connection; frames that fail to decode are skipped.
                    var frame = Proto.ReadFrame(conn.Read);
                    if (frame == null) break;
                    var msg = Proto.Decode(frame);
                    if (msg == null) continue;
                    if (msg.Type == "clipboard")
                    {
                        inClip.Enqueue(msg);
                        PostMessageW(hwnd, 0x8001, IntPtr.Zero, IntPtr.Zero);
                    }
                    else if (msg.Type == "share-profile")
                        inProfile.Add(msg);
                    else if (msg.Type == "cursor-mode")
                        CursorSync.RequestMode(msg.Host == true);
                    else if (msg.Type is "coherence" or "window-cmd" or "coh-config" or "coh-new-window")
                        Coherence.Post(msg);
                    else if (msg.Type is "apps-request" or "app-icon-request" or "launch")
                        Apps.Post(msg);
                    else if (msg.Type == "run-exe")
                        RunExe.Post(msg);
                    else if (msg.Type is "url-schemes-request" or "open-url")
                        UrlSchemes.Post(msg);
                    else if (msg.Type is "notify-subscribe" or "notify-activate" or "tray-subscribe" or "tray-click")
                        Integrations.Post(msg);
                    else if (msg.Type == "display" && msg.Width is > 0 and <= int.MaxValue
                        && msg.Height is > 0 and <= int.MaxValue)
                    {
                        inDisplay.Enqueue(((int)msg.Width.Value, (int)msg.Height.Value,
                            msg.Dpi is >= 100 and <= 500 ? (int)msg.Dpi.Value : null));
                        PostMessageW(hwnd, 0x8002, IntPtr.Zero, IntPtr.Zero);
                    }
                    else if (msg.Type == "guest-effects")
                    {
                        // Only the latest request is kept: 1 when Reduce is true, 0 otherwise.
                        Interlocked.Exchange(ref pendingFx, msg.Reduce == true ? 1 : 0);
                        PostMessageW(hwnd, 0x8003, IntPtr.Zero, IntPtr.Zero);
                    }
                }
            }
            catch (Exception e)
            {
                // Tür, HRESULT ve yığının ilk satırı günlüğe düşer.
                Log.Write($"[pipe] okuma: {e.GetType().Name} 0x{e.HResult:X8} {e.Message} @ {e.StackTrace?.Split('\n').FirstOrDefault()?.Trim()}");
            }
            // pipe is cleared before conn is disposed, so no write reaches a closed stream. The
            // cursor is then released and coherence turned off as if the host had asked.
            lock (pipeGate) pipe = null;
            CursorSync.RequestMode(false);          // hizmet gitti: imleci bırak
            Coherence.Post(new AgentMsg { Type = "coherence", Enabled = false });
            Integrations.Stop();
            conn.Dispose();
            Log.Write("[pipe] baglanti koptu");
            Thread.Sleep(2000);
        }
    }
}

using System.IO.Pipes;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace VmctlAgent;
using static Native;

/// <summary>Ana bilgisayardan gelen bir iletinin gideceği yer.</summary>
internal enum HostKind { None, Helper, Time, TimeZone, UpdateAck }

/// <summary>
/// Windows hizmeti "vmctl-agent": ana bilgisayarın virtio seri portunu açar, kullanıcı
/// oturumlarındaki yardımcılara "vmctl-agent" adlı kanalı sunar ve iletileri aralarında taşır.
/// Saat, saat dilimi ve güncelleme yanıtı iletilerini kendisi karşılar.
/// </summary>
static class AgentService
{
    const string Name = "vmctl-agent";
    /// <summary>Protokol sürümü: selamlamanın "version" alanı.</summary>
    public const long ProtocolVersion = 1;
    /// <summary>Port yolu HKLM\Software\vmctl altındaki "Port" değerinden okunur; yoksa bu kullanılır.</summary>
    public const string DefaultPortPath = @"\\.\Global\vmctl-agent";
    const string SettingsKey = @"Software\vmctl";

    /// <summary>
    /// The host types the user-session helper handles (UserHelper.PipeLoop); these are passed on
    /// to the connected helpers unchanged. The comparison is ordinal, as in PipeLoop.
    /// </summary>
    internal static readonly HashSet<string> HelperTypes = new(StringComparer.Ordinal)
    {
        "clipboard", "share-profile", "cursor-mode",
        "coherence", "window-cmd", "coh-config", "coh-new-window",
        "apps-request", "app-icon-request", "launch", "run-exe",
        "url-schemes-request", "open-url",
        "notify-subscribe", "notify-activate", "tray-subscribe", "tray-click",
        "display", "guest-effects",
    };

    static nint statusHandle;
    static readonly ManualResetEventSlim stopping = new();
    /// <summary>
    /// volatile, because the control handler cancels it and pipe threads write to it while the
    /// port thread swaps it. OverlappedFile.Write holds its own lock for the whole frame, so
    /// writers on several threads never interleave.
    /// </summary>
    static volatile OverlappedFile? port;
    static readonly List<NamedPipeServerStream> helpers = new();

    public static unsafe int Run()
    {
        fixed (char* name = Name)
        {
            // The table ends with an all-zero entry.
            var table = stackalloc SERVICE_TABLE_ENTRYW[2];
            table[0] = new SERVICE_TABLE_ENTRYW { name = (nint)name, proc = (nint)(delegate* unmanaged<uint, nint*, void>)&ServiceMain };
            table[1] = default;
            // Blocks until the service reports SERVICE_STOPPED.
            if (!StartServiceCtrlDispatcherW(table))
            {
                // 1063 = hizmet denetim yöneticisi dışından (konsoldan) başlatıldı.
                Log.Write($"[servis] denetim dagiticisina baglanilamadi ({Marshal.GetLastWin32Error()})");
                return 1;
            }
        }
        return 0;
    }

    [UnmanagedCallersOnly]
    static unsafe void ServiceMain(uint argc, nint* argv)
    {
        // An exception must not leave an UnmanagedCallersOnly method.
        try
        {
            statusHandle = RegisterServiceCtrlHandlerExW(Name, (nint)(delegate* unmanaged<uint, uint, nint, nint, uint>)&Control, 0);
            if (statusHandle == 0)
            {
                Log.Write($"[servis] denetim isleyicisi kaydedilemedi ({Marshal.GetLastWin32Error()})");
                return;
            }
            Report(4 /*SERVICE_RUNNING*/);
            Log.Write("[servis] calisiyor");
            new Thread(PipeLoop) { IsBackground = true, Name = "pipe-server" }.Start();
            new Thread(() => UpdateWatch.Run(stopping, SendHost)) { IsBackground = true, Name = "update-watch" }.Start();
            PortLoop();
        }
        catch (Exception e) { Log.Write("[servis] " + e.Message); }
    }

    [UnmanagedCallersOnly]
    static uint Control(uint control, uint eventType, nint data, nint context)
    {
        try
        {
            switch (control)
            {
                case 1: /*SERVICE_CONTROL_STOP*/
                case 5: /*SERVICE_CONTROL_SHUTDOWN*/
                    Log.Write(control == 1 ? "[servis] durduruluyor" : "[servis] kapanis");
                    stopping.Set();
                    port?.Cancel();
                    // After this report the dispatcher returns in Run and the process ends.
                    Report(1 /*SERVICE_STOPPED*/);
                    return 0;
                case 4: /*SERVICE_CONTROL_INTERROGATE*/
                    return 0;
            }
        }
        catch (Exception e) { Log.Write("[servis] denetim: " + e.Message); }
        return 120; // ERROR_CALL_NOT_IMPLEMENTED
    }

    static void Report(uint state)
    {
        var status = new SERVICE_STATUS
        {
            type = 0x10 /*SERVICE_WIN32_OWN_PROCESS*/,
            state = state,
            // Only a running service takes stop and shutdown requests.
            accepted = state == 4 ? 0x1u | 0x4u /*ACCEPT_STOP | ACCEPT_SHUTDOWN*/ : 0,
        };
        if (!SetServiceStatus(statusHandle, ref status))
            Log.Write($"[servis] durum {state} bildirilemedi ({Marshal.GetLastWin32Error()})");
    }

    // ---------------- Ana bilgisayar portu ----------------

    static string PortPath()
    {
        using var key = Registry.LocalMachine.OpenSubKey(SettingsKey);
        return key?.GetValue("Port") is string { Length: > 0 } path ? path : DefaultPortPath;
    }

    /// <summary>
    /// Portu açar ve çerçeveleri okur; port kapanınca (cihaz gitti ya da okuma hatası) yeniden
    /// açar. Hizmet durana kadar döner.
    /// </summary>
    static void PortLoop()
    {
        int lastError = 0;
        while (!stopping.IsSet)
        {
            string path = PortPath();
            var opened = OverlappedFile.Open(path, out int errno);
            if (opened == null)
            {
                // Aynı hata art arda günlüğe yazılmaz.
                if (errno != lastError) Log.Write($"[port] {path} acilamadi ({errno}), yeniden denenecek");
                lastError = errno;
                stopping.Wait(3000);
                continue;
            }
            lastError = 0;
            port = opened;
            Log.Write("[port] acildi: " + path);
            SendHello();
            try
            {
                while (true)
                {
                    var frame = Proto.ReadFrame(opened.Read);
                    if (frame == null) break;
                    var msg = Proto.Decode(frame);
                    if (msg == null) continue;
                    OnHost(msg, frame);
                }
            }
            catch (Exception e) { Log.Write($"[port] okuma: {e.GetType().Name} {e.Message}"); }
            port = null;
            opened.Dispose();
            Log.Write("[port] kapandi");
            stopping.Wait(1000);
        }
    }

    /// <summary>Çerçeveyi ana bilgisayara yollar; port kapalıysa çerçeve atılır, kuyruğa alınmaz.</summary>
    static void SendHost(byte[] frame)
    {
        try { port?.Write(frame); }
        catch (Exception e) { Log.Write("[port] yazma: " + e.Message); }
    }

    /// <summary>
    /// Yönlendirme kuralı: yardımcının işlediği türler yardımcılara gider; saat, saat dilimi ve
    /// güncelleme yanıtını hizmet karşılar; gerisi bırakılır.
    /// </summary>
    internal static HostKind Route(string? type) => type switch
    {
        null => HostKind.None,
        "time" => HostKind.Time,
        "timezone" => HostKind.TimeZone,
        "update-ack" => HostKind.UpdateAck,
        _ => HelperTypes.Contains(type) ? HostKind.Helper : HostKind.None,
    };

    static void OnHost(AgentMsg msg, byte[] json)
    {
        // One failing message is logged and reading goes on with the next one.
        try
        {
            switch (Route(msg.Type))
            {
                case HostKind.Helper:
                    SendHelpers(Proto.Frame(json));
                    break;
                case HostKind.Time:
                    if (msg.UnixMs is long ms) SetTime(ms);
                    break;
                case HostKind.TimeZone:
                    {
                        int privilege = EnablePrivilege("SeTimeZonePrivilege");
                        if (privilege != 0) Log.Write($"[saat dilimi] ayricalik alinamadi ({privilege})");
                        if (msg.Tz is { Length: > 0 } tz) TimeZoneSync.Apply(tz);
                        if (msg.RtcUtc is bool rtcUtc) TimeZoneSync.SetRealTimeIsUniversal(rtcUtc);
                        break;
                    }
                case HostKind.UpdateAck:
                    UpdateWatch.HandleAck(msg);
                    break;
                default:
                    Log.Write("[port] bilinmeyen ileti: " + msg.Type);
                    break;
            }
        }
        catch (Exception e) { Log.Write($"[port] {msg.Type}: {e.Message}"); }
    }

    static void SetTime(long unixMs)
    {
        var t = DateTimeOffset.FromUnixTimeMilliseconds(unixMs).UtcDateTime;
        var st = new SYSTEMTIME
        {
            wYear = (ushort)t.Year, wMonth = (ushort)t.Month, wDayOfWeek = (ushort)t.DayOfWeek, wDay = (ushort)t.Day,
            wHour = (ushort)t.Hour, wMinute = (ushort)t.Minute, wSecond = (ushort)t.Second, wMilliseconds = (ushort)t.Millisecond,
        };
        int privilege = EnablePrivilege("SeSystemtimePrivilege");
        double drift = (t - DateTime.UtcNow).TotalMilliseconds;
        bool ok = SetSystemTime(ref st);
        int error = ok ? 0 : Marshal.GetLastWin32Error();
        Log.Write($"[saat] host saati {t:yyyy-MM-dd HH:mm:ss.fff} UTC (fark {drift:F0} ms): {(ok ? "ayarlandi" : $"HATA {error} (ayricalik {privilege})")}");
    }

    // ---------------- Selamlama ----------------

    static void SendHello()
    {
        int count;
        lock (helpers) count = helpers.Count;
        SendHost(Proto.Encode(Hello(count)));
    }

    /// <summary>Ana bilgisayara selamlama: sürümler, makine adı, IPv4, Windows sürümü, GPU ve bağlı yardımcı sayısı.</summary>
    internal static AgentMsg Hello(int clients) => new()
    {
        Type = "hello",
        Version = ProtocolVersion,
        Agent = typeof(AgentService).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion,
        Hostname = Dns.GetHostName(),
        Ip = FirstIPv4(),
        OsVersion = RuntimeInformation.OSDescription,
        Gpu = Gpu(),
        Clients = clients,
    };

    /// <summary>Çalışan, geri döngü olmayan ilk arabirimin ilk IPv4 adresi; yoksa null.</summary>
    static string? FirstIPv4()
    {
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (var address in ni.GetIPProperties().UnicastAddresses)
                if (address.Address.AddressFamily == AddressFamily.InterNetwork) return address.Address.ToString();
        }
        return null;
    }

    /// <summary>
    /// The display adapters' driver descriptions, comma separated. They come from the display class
    /// key because session 0 has no display driver to ask; any failure gives null, so the greeting
    /// still goes out.
    /// </summary>
    static string? Gpu()
    {
        try
        {
            using var cls = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            if (cls == null) return null;
            var names = new List<string>();
            foreach (var sub in cls.GetSubKeyNames())
            {
                // Yalnız 0000, 0001 ... aygıt anahtarları; "Properties" atlanır.
                if (!int.TryParse(sub, out _)) continue;
                using var device = cls.OpenSubKey(sub);
                if (device?.GetValue("DriverDesc") is string { Length: > 0 } desc && !names.Contains(desc)) names.Add(desc);
            }
            return names.Count > 0 ? string.Join(", ", names) : null;
        }
        catch (Exception e)
        {
            Log.Write("[servis] GPU okunamadi: " + e.Message);
            return null;
        }
    }

    // ---------------- Yardımcı kanalı ----------------

    /// <summary>
    /// SYSTEM gets full control; the interactive user gets what the helper asks for (GENERIC_READ |
    /// SYNCHRONIZE | FILE_WRITE_DATA). No new-instance right is given, so only the service can add
    /// instances of the pipe.
    /// </summary>
    static PipeSecurity PipeAcl()
    {
        var acl = new PipeSecurity();
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
            PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize, AccessControlType.Allow));
        return acl;
    }

    /// <summary>
    /// A new instance is created after each connection, so several helpers can be connected, each
    /// read on its own thread. Between a connection and the next instance the pipe is busy (231),
    /// which the helper retries after 200 ms.
    /// </summary>
    static void PipeLoop()
    {
        var acl = PipeAcl();
        while (!stopping.IsSet)
        {
            NamedPipeServerStream server;
            try
            {
                server = NamedPipeServerStreamAcl.Create(Name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, acl);
            }
            catch (Exception e)
            {
                Log.Write("[pipe] kanal olusturulamadi: " + e.Message);
                stopping.Wait(3000);
                continue;
            }
            try { server.WaitForConnection(); }
            catch (Exception e)
            {
                Log.Write("[pipe] baglanti beklenemedi: " + e.Message);
                server.Dispose();
                continue;
            }
            new Thread(() => Serve(server)) { IsBackground = true, Name = "pipe-client" }.Start();
        }
    }

    /// <summary>Bir yardımcının her çerçevesi ana bilgisayara gider; bağlanış ve ayrılış selamlamayı yeniler.</summary>
    static void Serve(NamedPipeServerStream conn)
    {
        lock (helpers) helpers.Add(conn);
        Log.Write("[pipe] yardimci baglandi");
        SendHello();
        try
        {
            while (true)
            {
                var frame = Proto.ReadFrame(conn.Read);
                if (frame == null) break;
                SendHost(Proto.Frame(frame));
            }
        }
        catch (Exception e) { Log.Write($"[pipe] okuma: {e.GetType().Name} {e.Message}"); }
        lock (helpers) helpers.Remove(conn);
        conn.Dispose();
        Log.Write("[pipe] yardimci ayrildi");
        SendHello();
    }

    /// <summary>Çerçeveyi bağlı her yardımcıya yazar; yardımcı yoksa çerçeve atılır.</summary>
    static void SendHelpers(byte[] frame)
    {
        NamedPipeServerStream[] targets;
        lock (helpers) targets = helpers.ToArray();
        foreach (var c in targets)
        {
            // Only the port thread writes to the pipes, so writes need no lock of their own.
            try { c.Write(frame); c.Flush(); }
            catch (Exception e) { Log.Write("[pipe] yazma: " + e.Message); }
        }
    }
}

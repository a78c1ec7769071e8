using System.Buffers.Binary;
using System.Text.Json;

namespace VmctlAgent;

/// <summary>
/// Host ile (seri port) ve yardımcı ile (adlandırılmış kanal) aynı çerçeve: 4 bayt küçük-sonlu
/// (little-endian) uzunluk, ardından o kadar baytlık UTF-8 JSON (AgentJsonContext ile AgentMsg).
/// Bir pano iletisi 4 MiB metin ve base64'te 5 MiB PNG taşıyabilir; JSON '<' gibi karakterleri ve
/// ASCII dışını altı baytlık \uXXXX yazdığından metin 24 MiB'a çıkar, bu yüzden en büyük çerçeve 32 MiB.
/// </summary>
internal static class Proto
{
    public const int MaxFrame = 32 * 1024 * 1024;

    /// <summary>
    /// Bir çerçevenin gövdesini okur. Akış biterse (başta ya da çerçeve ortasında) ya da uzunluk
    /// 0 veya MaxFrame'den büyükse null döner: akış artık hizasız olduğundan bağlantı bırakılır.
    /// </summary>
    public static byte[]? ReadFrame(Func<byte[], int, int, int> read)
    {
        var head = new byte[4];
        if (!ReadExactly(read, head)) return null;
        var len = BinaryPrimitives.ReadInt32LittleEndian(head);
        if (len <= 0 || len > MaxFrame)
        {
            Log.Write($"[proto] gecersiz cerceve uzunlugu {len}");
            return null;
        }
        var body = new byte[len];
        return ReadExactly(read, body) ? body : null;
    }

    private static bool ReadExactly(Func<byte[], int, int, int> read, byte[] buf)
    {
        for (int at = 0; at < buf.Length;)
        {
            int n = read(buf, at, buf.Length - at);
            if (n <= 0) return false;
            at += n;
        }
        return true;
    }

    public static AgentMsg? Decode(byte[] json)
    {
        try { return JsonSerializer.Deserialize(json, AgentJsonContext.Default.AgentMsg); }
        catch (JsonException e)
        {
            Log.Write("[proto] bozuk JSON: " + e.Message);
            return null;
        }
    }

    public static byte[] Json(AgentMsg? m) => JsonSerializer.SerializeToUtf8Bytes(m, AgentJsonContext.Default.AgentMsg);

    public static byte[] Encode(AgentMsg m) => Frame(Json(m));

    /// <summary>Hazır JSON gövdesinin önüne uzunluğu koyar (aracı iletimde yeniden kodlamadan).</summary>
    public static byte[] Frame(byte[] json)
    {
        var frame = new byte[4 + json.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, json.Length);
        json.CopyTo(frame, 4);
        return frame;
    }

    public static byte[] Status(string what, string text) => Encode(new AgentMsg { Type = "status", Kind = what, Text = text });

    public static byte[] CohFlash(long id, bool on) => Encode(new AgentMsg { Type = "coh-flash", Id = id, Enabled = on });

    public static byte[] CohFail(string kind, string detail) => Encode(new AgentMsg { Type = "coh-fail", Kind = kind, Detail = detail });

    public static byte[] CohIcon(long id, byte[] png) => Encode(new AgentMsg { Type = "coh-icon", Id = id, Png = Convert.ToBase64String(png) });

    public static byte[] Windows(long seq, long screenW, long screenH, long? fg, WinInfo[] windows, long[]? tb, long[]? work, long? dpi)
        => Encode(WindowsMsg(seq, screenW, screenH, fg, windows, tb, work, dpi));

    /// <summary>Sıra numarası dışında Windows iletisinin aynısı: iletinin değişip değişmediğini söyler.</summary>
    public static byte[] WindowsKey(long screenW, long screenH, long? fg, WinInfo[] windows, long[]? tb, long[]? work, long? dpi)
        => Json(WindowsMsg(null, screenW, screenH, fg, windows, tb, work, dpi));

    private static AgentMsg WindowsMsg(long? seq, long screenW, long screenH, long? fg, WinInfo[] windows, long[]? tb, long[]? work, long? dpi)
        => new() { Type = "windows", Seq = seq, ScreenW = screenW, ScreenH = screenH, Fg = fg, Windows = windows, Tb = tb, Work = work, Dpi = dpi };

    public static byte[] Cursor(bool visible, byte[]? png, long hotX, long hotY, string? kind, byte[][]? frames, long frameMs)
        => Encode(new AgentMsg
        {
            Type = "cursor",
            Visible = visible,
            Png = png is null ? null : Convert.ToBase64String(png),
            HotX = hotX,
            HotY = hotY,
            Kind = kind,
            Frames = frames?.Select(Convert.ToBase64String).ToArray(),
            FrameMs = frames is null ? null : frameMs,
        });

    /// <summary>Masaüstü (x/y/width/height), gösterilen ekran (vx..vh, kind) ve birincil ekran (px..ph).</summary>
    public static byte[] Monitors(long x, long y, long w, long h, long vx, long vy, long vw, long vh, long count, string kind,
        long px, long py, long pw, long ph)
        => Encode(new AgentMsg
        {
            Type = "monitors", X = x, Y = y, Width = w, Height = h, Vx = vx, Vy = vy, Vw = vw, Vh = vh,
            Count = count, Kind = kind, Px = px, Py = py, Pw = pw, Ph = ph,
        });

    public static byte[] NotifyToast(long id, string app, string? aumid, string title, string body, string? png)
        => Encode(new AgentMsg { Type = "notify-toast", Id = id, App = app, Aumid = aumid, Title = title, Body = body, Png = png });

    public static byte[] TrayItems(long seq, TrayInfo[] items) => Encode(new AgentMsg { Type = "tray-items", Seq = seq, Items = items });

    public static byte[] UpdatePending(string phase, string detail, long seq)
        => Encode(new AgentMsg { Type = "update-pending", Phase = phase, Detail = detail, Seq = seq });

    /// <summary>Şema kayıtları .reg metni olarak; kırpılmadıysa "truncated" yazılmaz.</summary>
    public static byte[] UrlSchemes(long seq, string text, bool truncated)
        => Encode(new AgentMsg { Type = "url-schemes", Seq = seq, Text = text, Truncated = truncated ? true : null });

    public static byte[] OpenUrlStatus(long seq, string state, long? code, string reason)
        => Encode(new AgentMsg { Type = "open-url-status", Seq = seq, RunState = state, Code = code, Detail = reason });

    public static byte[] ShareProfileStatus(string status) => Encode(new AgentMsg { Type = "share-profile-status", Text = status });

    public static byte[] Apps(AppInfo[] apps) => Encode(new AgentMsg { Type = "apps", Apps = apps });

    public static byte[] AppIcon(string target, long size, byte[] png)
        => Encode(new AgentMsg { Type = "app-icon", Target = target, Size = size, Png = Convert.ToBase64String(png) });

    public static byte[] OpenOnHost(string path) => Encode(new AgentMsg { Type = "open-on-host", Path = path });
}

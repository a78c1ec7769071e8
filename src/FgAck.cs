// Öne getirme teslimatının ack ve tekrar politikası. Saf mantık: sınamalar ağ ve Win32
// olmadan `SelfTest` altında koşar.
using System.Globalization;
using System.Text;

namespace VmctlAgent;

internal static class FgAck
{
    /// <summary>Bekleme sonucu: "ok", "gone" ya da "timeout"; geçen süre ve deneme sayısı.</summary>
    public readonly record struct Outcome(string Result, double Ms, int Tries);

    /// <summary>Üstteyiz: hedefin kendisi ya da açılır (owned) penceresi ön planda; ön plan
    /// penceresi yoksa da üstte sayılır.</summary>
    public static bool OnTop(long hwnd, long fg, long own) => fg == 0 || fg == hwnd || own == hwnd;

    /// <summary>Tanısal ayrıntı. Sayılar kültürden bağımsız biçimlenir; via=... verilmişse
    /// en sona eklenir ve var olan id/r/ms/try çiftleri değişmez.</summary>
    public static string Detail(long hwnd, string r, double ms, int tries, string? via = null) =>
        string.Create(CultureInfo.InvariantCulture, $"id={hwnd} r={r} ms={ms:F1} try={tries}")
        + (string.IsNullOrEmpty(via) ? "" : " via=" + via);

    /// <summary>Bekçi: <paramref name="isFront"/> gelene, <paramref name="isAlive"/> düşene ya da
    /// <paramref name="capMs"/> dolana kadar bekler. Her <paramref name="retryMs"/> geçtiğinde
    /// <paramref name="tryFront"/> yeniden çağrılır; adımlar arasında
    /// <c>sleep(pollMs)</c> yapılır. Zaman <paramref name="tick"/>'ten alınır.</summary>
    public static Outcome Wait(Func<bool> isFront, Func<bool> isAlive, Action tryFront,
                               Func<double> tick, Action<int> sleep,
                               double capMs = 200, double retryMs = 50, int pollMs = 2)
    {
        var t0 = tick();
        // Counts the initial attempt, so Tries is 1 when no retry happened.
        var tries = 1;
        var retryAt = t0 + retryMs;
        while (true)
        {
            var now = tick();
            if (isFront()) return new Outcome("ok", now - t0, tries);
            if (!isAlive()) return new Outcome("gone", now - t0, tries);
            // The front and alive checks run before the cap, so a window arriving exactly at capMs
            // still counts as "ok".
            if (now - t0 >= capMs) return new Outcome("timeout", now - t0, tries);
            // After a retry the next one is due retryMs after that moment, not on a fixed grid;
            // with the defaults retries happen at 50, 100 and 150 ms.
            if (now >= retryAt) { tryFront(); tries++; retryAt = now + retryMs; }
            sleep(pollMs);
        }
    }

    public static int SelfTest()
    {
        var n = 0;
        var fail = 0;

        void Check(string name, object? got, object? want)
        {
            n++;
            var ok = Equals(got, want);
            if (!ok) fail++;
            Console.WriteLine($"{(ok ? "ok  " : "FAIL")} {name}: {got}{(ok ? "" : $" (beklenen {want})")}");
        }

        // Virtual clock starting at 1000 with sleep advancing it, so the run is deterministic and
        // independent of wall time.
        Outcome Seq(double fgAt, double goneAt = double.MaxValue, double cap = 200, double retry = 50)
        {
            var t = 1000d;
            var retries = 0;
            var r = Wait(() => t - 1000 >= fgAt, () => t - 1000 < goneAt, () => retries++, () => t, ms => t += ms, cap, retry, 2);
            // Every tryFront call must show up in Tries, which checks the counting step by step.
            Check($"tekrar sayısı ({fgAt}/{goneAt})", retries, r.Tries - 1);
            return r;
        }

        Check("zaten ön planda", Seq(0), new Outcome("ok", 0, 1));
        Check("8 ms'de öne geldi", Seq(8), new Outcome("ok", 8, 1));
        Check("60 ms: bir yeniden deneme", Seq(60), new Outcome("ok", 60, 2));
        Check("120 ms: iki yeniden deneme", Seq(120), new Outcome("ok", 120, 3));
        // With cap 200 and retry 50, retries at 50, 100 and 150 give Tries 4 before the check at
        // 200 ends the wait.
        Check("hiç gelmedi: üst sınır", Seq(1e9), new Outcome("timeout", 200, 4));
        // The window closing at 30 ms comes before the first retry at 50 ms, so Tries stays 1.
        Check("pencere kapandı", Seq(1e9, 30), new Outcome("gone", 30, 1));
        Check("kısa üst sınır", Seq(1e9, cap: 20), new Outcome("timeout", 20, 1));

        Check("ayrıntı biçimi", FgAck.Detail(131924, "ok", 12.34, 2), "id=131924 r=ok ms=12.3 try=2");
        // Okuyucu nokta bekler: ondalık virgüllü kültürde de aynı çıkmalı.
        var gecerli = Thread.CurrentThread.CurrentCulture;
        var virgullu = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        virgullu.NumberFormat.NumberDecimalSeparator = ",";
        // Switching to a culture that uses a decimal comma proves Detail does not follow the
        // current culture; the old culture is restored right after.
        Thread.CurrentThread.CurrentCulture = virgullu;
        Check("ayrıntı biçimi (ondalık virgül)", FgAck.Detail(7, "timeout", 200.0, 4), "id=7 r=timeout ms=200.0 try=4");
        Thread.CurrentThread.CurrentCulture = gecerli;
        // Sürüm uzlaşması: ack alanı okunur; eski host (alan yok) null bırakır.
        var ackli = Proto.Decode(Encoding.UTF8.GetBytes("""{"type":"window-cmd","id":5,"action":"focus","ack":true}"""));
        var ackli0 = Proto.Decode(Encoding.UTF8.GetBytes("""{"type":"window-cmd","id":5,"action":"focus"}"""));
        Check("ack alanı", ackli?.Ack, true);
        Check("ack yok (eski host)", ackli0?.Ack, null);
        // focus komutu isteğe bağlı bir x/y noktası taşıyabilir.
        var ackli2 = Proto.Decode(Encoding.UTF8.GetBytes("""{"type":"window-cmd","id":5,"action":"focus","ack":true,"x":2092,"y":728}"""));
        Check("focus noktası x", ackli2?.X, 2092L);
        Check("focus noktası y", ackli2?.Y, 728L);
        Check("ayrıntı via", FgAck.Detail(7, "ok", 3, 1, "key"), "id=7 r=ok ms=3.0 try=1 via=key");
        Check("ayrıntı via boş", FgAck.Detail(7, "ok", 3, 1, ""), "id=7 r=ok ms=3.0 try=1");
        Check("üstte: kök hedef", FgAck.OnTop(10, 10, 10), true);
        Check("üstte: hedefin açılır penceresi", FgAck.OnTop(10, 22, 10), true);
        Check("üstte değil: başka pencere örtüyor", FgAck.OnTop(10, 33, 33), false);
        // A zero foreground handle counts as on top even when the owner is zero too.
        Check("üstte: nokta boş", FgAck.OnTop(10, 0, 0), true);
        Console.WriteLine($"{n - fail}/{n} fgack");
        return fail != 0 ? 1 : 0;
    }
}

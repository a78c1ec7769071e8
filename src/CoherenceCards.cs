// Coherence'ın saydam kart penceresinin GERÇEK gövdesini UI Automation ile bulur.
//
// Sorgular ayrı bir arka plan iş parçacığında ("coherence-cards") koşar; sonuç pencere başına
// önbelleğe alınır. Dikdörtgen değişince sonuç düşer, bir saniyeden eskiyse yenilenir.
// Beş saniyedir sorulmayan pencereler önbellekten atılır.
// CUIAutomation8'e doğrudan CoCreateInstance ile erişilir.
using System.Runtime.InteropServices;

namespace VmctlAgent;

internal static partial class CoherenceCards
{
    /// <summary>
    /// Started lazily on the first Get call under gate, so only one worker thread ever exists.
    /// </summary>
    private static Thread? worker;
    private static bool loggedTree;

    /// <summary>
    /// Guards entries and worker; the worker never holds it while querying UI Automation.
    /// </summary>
    private static readonly object gate = new();
    private static readonly Dictionary<nint, Entry> entries = new();
    private static readonly AutoResetEvent wake = new(false);

    [DllImport("ole32.dll")]
    private static extern int CoInitializeEx(nint reserved, uint coInit);

    [DllImport("ole32.dll")]
    private static extern int CoCreateInstance(ref Guid clsid, nint outer, uint context, ref Guid iid, out nint obj);

    [DllImport("oleaut32.dll")]
    private static extern void SysFreeString(nint bstr);

    [DllImport("user32.dll")]
    private static extern nint SetThreadDpiAwarenessContext(nint context);

    /// <summary>Önbellekteki kartları verir (henüz yoksa null) ve gerekirse arka plan sorgusunu uyandırır.</summary>
    public static long[]? Get(nint hwnd, int left, int top, int right, int bottom)
    {
        var rect = (left, top, right, bottom);
        var now = Environment.TickCount64;
        var kick = false;
        long[]? cards = null;
        lock (gate)
        {
            if (!entries.TryGetValue(hwnd, out var entry))
            {
                entry = new Entry { Rect = rect };
                entries[hwnd] = entry;
                kick = true;
            }
            entry.SeenAt = now;
            // A moved or resized window makes cached cards worthless, so they are cleared and a
            // new query is requested.
            if (entry.Rect != rect)
            {
                entry.Rect = rect;
                entry.Have = false;
                entry.Cards = null;
                kick = true;
            }
            else if (entry.Have)
            {
                cards = entry.Cards;
                // Cached cards are still returned while a refresh is requested once they are 1000
                // ms or older.
                if (now - entry.QueriedAt >= 1000) kick = true;
            }
            // A lone entry is never evicted, even when idle; with two or more, windows unseen for
            // over 5000 ms are dropped.
            if (entries.Count > 1)
            {
                foreach (var stale in entries.Where(kv => now - kv.Value.SeenAt > 5000).Select(kv => kv.Key).ToList())
                    entries.Remove(stale);
            }
            if (worker == null)
            {
                worker = new Thread(Loop) { IsBackground = true, Name = "coherence-cards" };
                worker.Start();
            }
        }
        // Signalled outside the lock; the worker also wakes every 1000 ms on its own.
        if (kick) wake.Set();
        return cards;
    }

    private static void Loop()
    {
        try
        {
            // DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2
            SetThreadDpiAwarenessContext(-4);
        }
        catch
        {
        }
        // The result is ignored; a failed init shows up as a failed CoCreateInstance below.
        CoInitializeEx(0, 0);
        var clsid = new Guid("ff48dba4-60ef-4201-aa87-54103eef594e");
        var iid = new Guid("30cbe57d-d9d0-452a-ab13-7ac5ac4825ee");
        var hr = CoCreateInstance(ref clsid, 0, 1, ref iid, out var uia);
        // Without UI Automation the worker exits, Have never becomes true and Get keeps returning
        // null.
        if (hr != 0 || uia == 0)
        {
            Log.Write($"[coherence] kartlar: UIA yok (0x{hr:x8}); yığılmış bildirimler tek kart");
            return;
        }
        while (true)
        {
            // A timeout and a signal both lead to the same scan, so a missed Set costs at most one
            // second.
            wake.WaitOne(1000);
            var now = Environment.TickCount64;
            List<(nint Hwnd, (int, int, int, int) Rect)> due;
            lock (gate)
            {
                // Snapshot taken under the lock so the slow queries run without blocking Get.
                due = entries
                    .Where(kv => !kv.Value.Have || now - kv.Value.QueriedAt >= 1000)
                    .Select(kv => (kv.Key, kv.Value.Rect))
                    .ToList();
            }
            foreach (var (hwnd, rect) in due)
            {
                long[]? cards = null;
                try
                {
                    cards = Query(uia, hwnd, rect);
                }
                catch (Exception ex)
                {
                    Log.Write("[coherence] kartlar: UIA hatası: " + ex.Message);
                }
                lock (gate)
                {
                    // Dropped if the window was evicted or its rect changed during the query, so a
                    // stale result never overwrites a newer request.
                    if (entries.TryGetValue(hwnd, out var entry) && entry.Rect == rect)
                    {
                        entry.Cards = cards;
                        entry.Have = true;
                        entry.QueriedAt = Environment.TickCount64;
                    }
                }
            }
        }
    }

    /// <summary>COM nesnesinin sanal tablosundaki <paramref name="slot"/> numaralı yöntem.</summary>
    private static unsafe nint VT(nint obj, int slot) => ((nint*)*(nint*)obj)[slot];

    private sealed class Entry
    {
        public (int, int, int, int) Rect;
        public long[]? Cards;
        public long QueriedAt;
        public bool Have;
        public long SeenAt;
    }

    private struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }
}

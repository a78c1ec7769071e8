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
    /// The one query thread. Get creates it lazily while holding gate and never clears it, so at
    /// most one thread is ever started.
    /// </summary>
    private static Thread? worker;
    /// <summary>
    /// Set after the first query that reaches the element loop, so the descendant structure is
    /// written to the log once per process rather than once per query.
    /// </summary>
    private static bool loggedTree;

    /// <summary>
    /// Guards entries and worker. Get runs on the caller's thread and Loop on the worker, and both
    /// read and write entries only under this lock.
    /// </summary>
    private static readonly object gate = new();
    private static readonly Dictionary<nint, Entry> entries = new();
    /// <summary>
    /// Auto-reset, so several Set calls before the worker wakes cause only one pass. The worker
    /// also wakes by itself every second.
    /// </summary>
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
        // Tuple equality compares all four edges, so any move or resize counts as a change.
        var rect = (left, top, right, bottom);
        var now = Environment.TickCount64;
        var kick = false;
        long[]? cards = null;
        lock (gate)
        {
            // A new window starts with Have false, so this call returns null and wakes the worker
            // for a first query.
            if (!entries.TryGetValue(hwnd, out var entry))
            {
                entry = new Entry { Rect = rect };
                entries[hwnd] = entry;
                kick = true;
            }
            // Updating SeenAt on every call keeps this window out of the five-second eviction
            // below.
            entry.SeenAt = now;
            // Old card rectangles belong to the old bounds, so they are dropped. The caller gets
            // null until the worker has queried again with the new rect.
            if (entry.Rect != rect)
            {
                entry.Rect = rect;
                entry.Have = false;
                entry.Cards = null;
                kick = true;
            }
            else if (entry.Have)
            {
                // A cached result is returned even when it is stale; the refresh happens in the
                // background, so Get never waits on UIA. Example: with QueriedAt 2000 and now
                // 3100, the cards are returned and kick is set.
                cards = entry.Cards;
                if (now - entry.QueriedAt >= 1000) kick = true;
            }
            // With one entry, that entry is the one just touched, so the scan is skipped. ToList
            // collects the keys first because the dictionary cannot change while it is being
            // enumerated.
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
        // Signalled after the lock is released, so the woken worker does not immediately block on
        // gate.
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
        // The flag 0 is COINIT_MULTITHREADED. The UIA object created next is used only from this
        // thread.
        CoInitializeEx(0, 0);
        var clsid = new Guid("ff48dba4-60ef-4201-aa87-54103eef594e");
        var iid = new Guid("30cbe57d-d9d0-452a-ab13-7ac5ac4825ee");
        // Context 1 is CLSCTX_INPROC_SERVER. The interface pointer is kept for the whole life of
        // the loop and is not released.
        var hr = CoCreateInstance(ref clsid, 0, 1, ref iid, out var uia);
        // If creation fails, the thread ends and entries keep Have false, so Get keeps returning
        // null for them.
        if (hr != 0 || uia == 0)
        {
            Log.Write($"[coherence] kartlar: UIA yok (0x{hr:x8}); yığılmış bildirimler tek kart");
            return;
        }
        while (true)
        {
            wake.WaitOne(1000);
            var now = Environment.TickCount64;
            List<(nint Hwnd, (int, int, int, int) Rect)> due;
            lock (gate)
            {
                // The due windows are copied while holding the lock, so the slow UIA calls run
                // without holding gate and Get stays responsive.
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
                    // An exception leaves cards null. That null is still stored below with Have
                    // true, so the window is not queried again for another second.
                    cards = Query(uia, hwnd, rect);
                }
                catch (Exception ex)
                {
                    Log.Write("[coherence] kartlar: UIA hatası: " + ex.Message);
                }
                lock (gate)
                {
                    // The result is thrown away if the window was evicted or its rect changed
                    // during the query, because it was computed for bounds that no longer apply.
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

    /// <summary>
    /// Pencerenin UIA ağacındaki bildirim kartlarının (FlexibleToastView) dikdörtgenleri; ilk sorguda ağaç bir kez
    /// günlüğe yazılır. Kart dizisi PickCards kurallarına uymazsa null.
    /// </summary>
    private static unsafe long[]? Query(nint uia, nint hwnd, (int, int, int, int) rect)
    {
        // All three pointers start at zero so the finally block releases only the ones actually
        // obtained.
        nint root = 0, cond = 0, all = 0;
        try
        {
            // IUIAutomation::ElementFromHandle (6), CreateTrueCondition (21).
            if (((delegate* unmanaged[Stdcall]<nint, nint, nint*, int>)VT(uia, 6))(uia, hwnd, &root) != 0 || root == 0)
                return null;
            if (((delegate* unmanaged[Stdcall]<nint, nint*, int>)VT(uia, 21))(uia, &cond) != 0 || cond == 0)
                return null;
            // IUIAutomationElement::FindAll (6) with TreeScope_Descendants (4): one flat list serves both
            // the card search and the tree log.
            if (((delegate* unmanaged[Stdcall]<nint, int, nint, nint*, int>)VT(root, 6))(root, 4, cond, &all) != 0 || all == 0)
                return null;
            // If get_Length fails, n stays 0 and the element loop does nothing.
            int n = 0;
            // IUIAutomationElementArray::get_Length (3), GetElement (4).
            ((delegate* unmanaged[Stdcall]<nint, int*, int>)VT(all, 3))(all, &n);
            // Each candidate is converted from edges to (x, y, width, height).
            var cands = new List<(int, int, int, int)>();
            // Only structure goes to the log (type, class, automation id, rect); names hold notification text.
            var tree = loggedTree ? null : new List<string>();
            for (int i = 0; i < n; i++)
            {
                nint el = 0;
                if (((delegate* unmanaged[Stdcall]<nint, int, nint*, int>)VT(all, 4))(all, i, &el) != 0 || el == 0)
                    continue;
                try
                {
                    var cls = Str(el, 30); // get_CurrentClassName
                    RECT r;
                    // get_CurrentBoundingRectangle (43); a failed call leaves no candidate.
                    if (((delegate* unmanaged[Stdcall]<nint, RECT*, int>)VT(el, 43))(el, &r) != 0) continue;
                    // Her bildirim kartı bir FlexibleToastView öğesidir.
                    if (cls == "FlexibleToastView")
                        cands.Add((r.left, r.top, r.right - r.left, r.bottom - r.top));
                    // The log keeps at most 64 elements, while the count written below is the full
                    // n.
                    if (tree is not null && tree.Count < 64)
                    {
                        int type = 0;
                        ((delegate* unmanaged[Stdcall]<nint, int*, int>)VT(el, 21))(el, &type); // get_CurrentControlType
                        tree.Add($"{type} {cls}#{Str(el, 29)} {r.left},{r.top} {r.right - r.left}x{r.bottom - r.top}"); // get_CurrentAutomationId
                    }
                }
                finally { Release(el); }
            }
            if (tree is not null)
            {
                loggedTree = true;
                Log.Write($"[coherence] kartlar: UIA ağacı {hwnd:X} ({n} öğe): {string.Join("; ", tree)}");
            }
            var (left, top, right, bottom) = rect;
            return CoherencePopups.PickCards(cands, left, top, right, bottom);
        }
        finally
        {
            // Released in the reverse order of acquisition.
            Release(all);
            Release(cond);
            Release(root);
        }
    }

    /// <summary>BSTR döndüren özellik okuyucusu; BSTR SysFreeString ile bırakılır, hata boş metin verir.</summary>
    private static unsafe string Str(nint obj, int slot)
    {
        nint b = 0;
        // A failed call and a null BSTR both give an empty string, and in neither case is there
        // anything to free.
        if (((delegate* unmanaged[Stdcall]<nint, nint*, int>)VT(obj, slot))(obj, &b) != 0 || b == 0) return "";
        try { return Marshal.PtrToStringBSTR(b); }
        finally { SysFreeString(b); }
    }

    /// <summary>IUnknown::Release (2); boş işaretçi atlanır.</summary>
    private static unsafe void Release(nint obj)
    {
        // Slot 2 of every COM vtable is IUnknown::Release.
        if (obj != 0) ((delegate* unmanaged[Stdcall]<nint, uint>)VT(obj, 2))(obj);
    }

    /// <summary>COM nesnesinin sanal tablosundaki <paramref name="slot"/> numaralı yöntem.</summary>
    private static unsafe nint VT(nint obj, int slot) => ((nint*)*(nint*)obj)[slot];

    private sealed class Entry
    {
        /// <summary>
        /// The bounds the cached cards were computed for, compared against the rect of each Get
        /// call.
        /// </summary>
        public (int, int, int, int) Rect;
        /// <summary>
        /// Null before the first result, after a failed query, or when PickCards rejects the
        /// candidates.
        /// </summary>
        public long[]? Cards;
        /// <summary>
        /// Tick count of the last stored result; it drives the one-second refresh.
        /// </summary>
        public long QueriedAt;
        /// <summary>
        /// Tells "queried and got null" apart from "not queried yet".
        /// </summary>
        public bool Have;
        /// <summary>
        /// Tick of the last Get for this window; entries older than five seconds are evicted.
        /// </summary>
        public long SeenAt;
    }

    /// <summary>
    /// Same layout as Win32 RECT, four ints in this order, filled by UIA through a pointer.
    /// </summary>
    private struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }
}

/*
 * Holds the window snap decisions, with no state of its own. Decide measures an anchor rectangle
 * against a list of element rectangles one axis at a time through Classify. The first element that
 * matches an allowed snap shape has that shape rebuilt on a target screen through Place. Key
 * starts from the per-window state the caller passes in and returns the next state, so the caller
 * must store that result and pass it back on the next press for undo and screen hops to work.
 * Neighbor and the half helpers serve Key, and SelfTest runs fixed cases through both paths.
 */
namespace VmctlAgent;

using static VmctlAgent.CoherencePlacement;

// Snap interpretation. MDI reports the arrangement per control
// message; the agent owns Win+Arrow and decides.
internal static class CoherenceSnap
{
    /// <summary>
    /// Slack in pixels for every edge comparison in Near: a difference of exactly 2 still matches
    /// and 3 does not, as the self-test cases at both values show.
    /// </summary>
    private const int Tolerance = 2;

    /// <summary>Which extreme of a screen the MDI window aligned to: an
    ///  axis spans fully, toward its start, toward its end, or freely
    ///  (elbow room left, or the element only overlapped the screen).</summary>
    private enum Span
    {
        /// <summary>
        /// Any shape Classify does not recognize ends up here, and Place then keeps the window's
        /// own length for it.
        /// </summary>
        Free,
        Full,
        /// <summary>
        /// Low ends at the reference's integer midpoint, and Place cuts the target screen at a
        /// midpoint computed the same way, so a half always maps to a half.
        /// </summary>
        Low,
        High,
    }

    /// <summary>Two coordinates within tolerance of each other.</summary>
    private static bool Near(int a, int b)
        => Math.Abs(a - b) <= Tolerance;

    /// <summary>
    /// Compares one axis of the window with one axis of a reference rectangle; Decide passes an
    /// element here, not a screen. Full is tested first, so a window matching both edges is never
    /// called a half. Example: a window from 0 to 1800 against 0 to 3600 starts at 0 and ends at
    /// the midpoint 1800, giving Low.
    /// </summary>
    private static Span Classify(int winStart, int winEnd, int scrStart, int scrEnd)
    {
        // Start plus half the length rather than (start + end) / 2, which keeps the sum from
        // overflowing; 0 to 2154 gives 1077.
        int mid = scrStart + (scrEnd - scrStart) / 2;
        bool atStart = Near(winStart, scrStart);
        bool atEnd = Near(winEnd, scrEnd);
        if (atStart && atEnd)
            return Span.Full;
        if (atStart && Near(winEnd, mid))
            return Span.Low;
        if (Near(winStart, mid) && atEnd)
            return Span.High;
        return Span.Free;
    }

    /// <summary>Window extent along a span, inside the screen.</summary>
    private static (int Start, int End) Place(Span s, int winStart, int winEnd, int scrStart, int scrEnd)
    {
        // Same midpoint formula as Classify, now applied to the target screen: for 1800 to 3600,
        // Low gives 1800 to 2700 and High gives 2700 to 3600.
        int mid = scrStart + (scrEnd - scrStart) / 2;
        switch (s)
        {
            case Span.Full:
                return (scrStart, scrEnd);
            case Span.Low:
                return (scrStart, mid);
            case Span.High:
                return (mid, scrEnd);
            default:
                // Free keeps the window's length, capped at the screen's, then clamps the start so
                // the whole length fits. A window from 1500 to 2500 on a 1800 to 3600 screen is
                // pushed to 1800 to 2800, and one 3594 long becomes 1800 to 3600. The cap keeps
                // scrEnd - size at or above scrStart, as Math.Clamp requires.
                int size = Math.Min(winEnd - winStart, scrEnd - scrStart);
                int start = Math.Clamp(winStart, scrStart, scrEnd - size);
                return (start, start + size);
        }
    }

    /// <summary>Classifies an MDI element arrangement into the snap the
    ///  control message meant and places it on the target screen. Only a
    ///  vertical maximize counts unless the agent maximized the element.</summary>
    public static (Kind Kind, PRect Target) Decide(PRect anchor, bool cohMax,
        bool agentMax, PRect[] elements, PRect screen)
    {
        // A target screen without area cannot be placed into, so the anchor comes back unchanged
        // with None.
        if (screen.W <= 0 || screen.H <= 0)
            return (Kind.None, anchor);
        // With cohMax set, the elements and agentMax are not looked at; the result is the whole
        // target screen, whatever shape the anchor has.
        if (cohMax)
            return (Kind.Max, screen);
        // Elements are tried in array order; the first one yielding an allowed kind decides and
        // later ones are never examined.
        foreach (PRect e in elements)
        {
            if (e.W <= 0 || e.H <= 0)
                continue;
            // Both axes are measured against the element, not the target screen; the screen only
            // enters later, in Place.
            Span horiz = Classify(anchor.L, anchor.R, e.L, e.R);
            Span vert = Classify(anchor.T, anchor.B, e.T, e.B);
            Kind kind;
            // The order of tests matters. Full height is handled first, then any remaining Free
            // axis rules the element out. Every other mix of Full, Low and High, such as full
            // width with the top half, becomes Quarter.
            if (horiz == Span.Full && vert == Span.Full)
                kind = Kind.Max;
            else if (vert == Span.Full && horiz == Span.Low)
                kind = Kind.Left;
            else if (vert == Span.Full && horiz == Span.High)
                kind = Kind.Right;
            else if (vert == Span.Full && horiz == Span.Free)
                kind = Kind.VertMax;
            else if (horiz == Span.Free || vert == Span.Free)
                continue;
            else
                kind = Kind.Quarter;
            // Without agentMax only VertMax gets through. An anchor shaped as a right half with
            // agentMax false therefore falls through every element, and Decide returns None.
            if (!agentMax && kind != Kind.VertMax)
                continue;
            // Each axis is rebuilt from its span alone. An anchor from 0 to 1800 by 0 to 2154,
            // classed Left against a 0 to 3600 by 0 to 2154 element, lands at 1800 to 2700 by 50
            // to 2086 on a screen spanning 1800 to 3600 by 50 to 2086.
            var (xs, xe) = Place(horiz, anchor.L, anchor.R, screen.L, screen.R);
            var (ys, ye) = Place(vert, anchor.T, anchor.B, screen.T, screen.B);
            return (kind, new PRect(xs, ys, xe, ye));
        }
        // Reached when no element matched an allowed kind, which also covers an empty element
        // array.
        return (Kind.None, anchor);
    }

    /// <summary>The half of a width Windows gives Win+Left. Left:
    ///  floor, Right: ceiling.</summary>
    private static PRect LeftHalf(PRect r) => new(r.L, r.T, r.L + r.W / 2, r.B);

    /// <summary>
    /// Both halves cut at r.L + r.W / 2, so they meet without gap or overlap; the self-test expects
    /// a 1801-wide screen at 0 to give a right half starting at 900 and 901 wide.
    /// </summary>
    private static PRect RightHalf(PRect r) => new(r.L + r.W / 2, r.T, r.R, r.B);

    /// <summary>The screen vertically overlapping the one at index whose
    ///  middle lies past it in the direction, the nearest one; the first
    ///  wins ties. -1 when none.</summary>
    public static int Neighbor(PRect[] screens, int index, int dir)
    {
        // Stays -1 when no screen qualifies. A later candidate replaces pick only when strictly
        // nearer, so the earliest of equally near screens wins.
        int pick = -1;
        // Centers are compared as L + R, twice the center, which avoids halving and rounding; long
        // keeps the sum of two large ints from overflowing.
        long anchor = (long)screens[index].L + screens[index].R;
        for (int i = 0; i < screens.Length; i++)
        {
            // Skips the screen itself, screens without width, and screens whose T to B range
            // shares no band with this one, touching edges included.
            if (i == index || screens[i].W <= 0
                || Math.Min(screens[i].B, screens[index].B) <= Math.Max(screens[i].T, screens[index].T))
                continue;
            long c = (long)screens[i].L + screens[i].R;
            // Only screens whose center lies strictly on the requested side qualify: a smaller L +
            // R for dir < 0, otherwise a larger one, so dir 0 counts as rightward.
            if (dir < 0 ? c >= anchor : c <= anchor)
                continue;
            if (pick >= 0)
            {
                long pc = (long)screens[pick].L + screens[pick].R;
                // Nearer means a larger center going left and a smaller one going right. With
                // three 1200-wide screens from 0, going left from the middle (L + R 3600) leaves
                // only the first (1200).
                if (!(dir < 0 ? c > pc : c < pc))
                    continue;
            }
            pick = i;
        }
        return pick;
    }

    /// <summary>Decides a Win+Arrow key for a window on the given screens:
    ///  the action, the agent's new state, the target and the screen index.</summary>
    public static (KeyAct Act, KeyState State, PRect Target, int Screen) Key(KeyCmd cmd,
        KeyState state, PRect window, bool cohMax, PRect[] screens)
    {
        // With no screens, Windows handles the key and the index is -1.
        if (screens.Length == 0)
            return (KeyAct.Pass, state, window, -1);
        // A negative result means ScreenOf found no screen for the window, and the nearest-center
        // search below picks one instead.
        int idx = ScreenOf(screens, window);
        if (idx < 0)
        {
            // Outside every screen: the one whose center is nearest.
            long best = long.MaxValue;
            for (int i = 0; i < screens.Length; i++)
            {
                // Center-to-center offsets, taken from halved sums of edges. A strip from 2000 to
                // 2400 lying outside both self-test screens is 500 from the right one's x center
                // 2700 and 1300 from the left one's 900, so it goes right.
                long dx = ((long)screens[i].L + screens[i].R - window.L - window.R) / 2;
                long dy = ((long)screens[i].T + screens[i].B - window.T - window.B) / 2;
                // Strict < keeps the earlier screen when distances are equal.
                if (dx * dx + dy * dy < best)
                {
                    best = dx * dx + dy * dy;
                    idx = i;
                }
            }
        }
        PRect scr = screens[idx];
        // A degenerate screen has no halves to place into, so Windows handles the key.
        if (scr.W <= 0 || scr.H <= 0)
            return (KeyAct.Pass, state, window, idx);
        if (cmd == KeyCmd.VertMax)
        {
            // Vertical maximize is refused, yet the key is consumed, while the window is maximized
            // or the agent holds any state for it, half or vertical alike; the state comes back
            // unchanged.
            if (cohMax || state != KeyState.None)
                return (KeyAct.Ignore, state, window, idx);
            // Same width cap and clamp as the Free case in Place, at full screen height: a window
            // from 1500 to 2500 on a 1800 to 3600 screen becomes 1800 to 2800.
            int width = Math.Min(window.W, scr.W);
            int x = Math.Clamp(window.L, scr.L, scr.R - width);
            return (KeyAct.Place, KeyState.VertMax, new PRect(x, scr.T, x + width, scr.B), idx);
        }
        if (cmd == KeyCmd.Down)
        {
            // Win+Down belongs to the agent only when it has set a state, and Windows gets it
            // otherwise. Restore clears the state and leaves the target as the window itself.
            if (state == KeyState.None)
                return (KeyAct.Pass, state, window, idx);
            return (KeyAct.Restore, KeyState.None, window, idx);
        }
        bool left = cmd == KeyCmd.Left;
        KeyState toward = left ? KeyState.Left : KeyState.Right;
        KeyState away = left ? KeyState.Right : KeyState.Left;
        // Pressing the opposite direction from a half undoes it instead of snapping to the other
        // side: a right half plus Win+Left gives Restore.
        if (state == away)
            return (KeyAct.Restore, KeyState.None, window, idx);
        // A second press toward the same side hops to the neighbouring screen and lands on its
        // facing half, so the state flips to away. A left half on screen 2 plus Win+Left becomes
        // the right half of screen 1 with state Right. At the outermost screen there is no
        // neighbour, so the key is swallowed and the state kept.
        if (state == toward)
        {
            int next = Neighbor(screens, idx, left ? -1 : 1);
            if (next < 0)
                return (KeyAct.Ignore, state, window, idx);
            return (KeyAct.Place, away, left ? RightHalf(screens[next]) : LeftHalf(screens[next]), next);
        }
        // From None or VertMax the window takes the half of its current screen toward the key.
        // cohMax plays no part here, so a maximized window goes straight to a half.
        return (KeyAct.Place, toward, left ? LeftHalf(scr) : RightHalf(scr), idx);
    }

    /// <summary>--selftest-snap: checks the snap decisions against known
    ///  arrangements. 0 when all pass, 1 otherwise.</summary>
    public static int SelfTest()
    {
        // Local shorthand so the cases below read as x, y, width and height, passed straight to
        // PRect.Xywh.
        static PRect Xywh(int x, int y, int w, int h) => PRect.Xywh(x, y, w, h);

        // n counts every Check call and fail counts the mismatches; the exit code rests on fail
        // alone.
        int n = 0, fail = 0;
        // The dev device's monitors: left (0, 50, 1800, 2036),
        // right (1800, 50, 3600, 2086).
        PRect monL = Xywh(0, 50, 1800, 2036);
        // monL and monR sit side by side in the same vertical band. full spans both, while full2
        // and full3 start at y 0 and serve as elements.
        PRect monR = Xywh(1800, 50, 1800, 2036);
        PRect full = Xywh(0, 50, 3600, 2036);
        PRect full2 = Xywh(0, 0, 3600, 2154);
        PRect full3 = Xywh(0, 0, 3600, 2250);
        // The default element list for DecideText. full2 comes first, so it decides any anchor
        // matching it before full or full3 are tried.
        PRect[] mons = new[] { full2, full, full3 };
        void Check(string name, object got, object want)
        {
            n++;
            // Actual and expected values are both strings here, so Equals compares text, including
            // the rectangle's string form.
            bool ok = Equals(got, want);
            if (!ok)
                fail++;
            // Prints one line per case; a failing line also shows the expected text after the
            // actual one.
            Console.WriteLine($"{(ok ? "ok  " : "FAIL")} {name}: {got}{(ok ? "" : $" (beklenen {want})")}");
        }
        string DecideText(PRect anchor, bool coh, bool agent, PRect screen, PRect[] screens)
        {
            // An empty screens argument selects the shared mons list as elements; the screen
            // argument is the target handed to Decide.
            var (kind, target) = Decide(anchor, coh, agent,
                screens.Length > 0 ? screens : mons, screen);
            return $"{kind} {target}";
        }
        static string KeyText(KeyCmd cmd, KeyState state, PRect window, bool cohMax, PRect[] screens)
        {
            var (act, st, target, idx) = Key(cmd, state, window, cohMax, screens);
            // Only Place results include the target rectangle; other actions print act, state and
            // index alone.
            return act == KeyAct.Place ? $"{act} {st} {target} @{idx}" : $"{act} {st} @{idx}";
        }

        // Both maximize cases pass cohMax true, so the anchor's shape does not matter and the
        // expected target is the target screen itself.
        Check("büyütme ekran 2", DecideText(Xywh(0, 0, 3600, 2154), true,
            false, monR, Array.Empty<PRect>()), $"Max {monR}");
        Check("büyütme ekran 1", DecideText(Xywh(0, 50, 3600, 2036), true,
            false, monL, Array.Empty<PRect>()), $"Max {monL}");
        Check("Win+Sol ekran 2 (Gezgin alanı)", DecideText(Xywh(0, 0, 1800, 2154), false,
            true, monR, Array.Empty<PRect>()), $"Left {Xywh(1800, 50, 900, 2036)}");
        Check("Win+Sağ ekran 2 (Gezgin alanı)", DecideText(Xywh(1800, 0, 1800, 2154), false,
            true, monR, Array.Empty<PRect>()), $"Right {Xywh(2700, 50, 900, 2036)}");
        Check("Win+Sol ekran 2 (ajan alanı)", DecideText(Xywh(0, 50, 1800, 2036), false,
            true, monR, Array.Empty<PRect>()), $"Left {Xywh(1800, 50, 900, 2036)}");
        Check("Win+Sağ ekran 2 (ajan alanı)", DecideText(Xywh(1800, 50, 1800, 2036), false,
            true, monR, Array.Empty<PRect>()), $"Right {Xywh(2700, 50, 900, 2036)}");
        Check("Win+Sol ekran 1", DecideText(Xywh(0, 50, 1800, 2036), false,
            true, monL, Array.Empty<PRect>()), $"Left {Xywh(0, 50, 900, 2036)}");
        Check("Win+Sağ ekran 1", DecideText(Xywh(1800, 50, 1800, 2036), false,
            true, monL, Array.Empty<PRect>()), $"Right {Xywh(900, 50, 900, 2036)}");
        // An anchor that is already a half of monR shows no half shape against the mons elements.
        // It matches full only as full height with a free width, so it is read as VertMax and
        // placed back where it was.
        Check("eşlenmiş sol yarı kararlı", DecideText(Xywh(1800, 50, 900, 2036), false,
            true, monR, Array.Empty<PRect>()), $"VertMax {Xywh(1800, 50, 900, 2036)}");
        Check("eşlenmiş sağ yarı kararlı", DecideText(Xywh(2700, 50, 900, 2036), false,
            true, monR, Array.Empty<PRect>()), $"VertMax {Xywh(2700, 50, 900, 2036)}");
        Check("ekran 1 sol yarı kararlı", DecideText(Xywh(0, 50, 900, 2036), false,
            true, monL, Array.Empty<PRect>()), $"VertMax {Xywh(0, 50, 900, 2036)}");
        Check("ekran 1 sağ yarı kararlı", DecideText(Xywh(900, 50, 900, 2036), false,
            true, monL, Array.Empty<PRect>()), $"VertMax {Xywh(900, 50, 900, 2036)}");
        Check("Win+Shift+Up ekran 2 (Gezgin)", DecideText(Xywh(2000, 0, 1000, 2154),
            false, false, monR, Array.Empty<PRect>()), $"VertMax {Xywh(2000, 50, 1000, 2036)}");
        Check("Win+Shift+Up ekran 2 (ajan)", DecideText(Xywh(2000, 50, 1000, 2036),
            false, true, monR, Array.Empty<PRect>()), $"VertMax {Xywh(2000, 50, 1000, 2036)}");
        Check("Win+Shift+Up taşan pencere ekrana itilir", DecideText(Xywh(1500, 0, 1000, 2154),
            false, true, monR, Array.Empty<PRect>()), $"VertMax {Xywh(1800, 50, 1000, 2036)}");
        Check("Win+Shift+Up geniş pencere ekran genişliğine", DecideText(Xywh(89, 0, 3594, 2154),
            false, true, monR, Array.Empty<PRect>()), $"VertMax {Xywh(1800, 50, 1800, 2036)}");
        // The quarter's height is half the screen's: the screen from 50 to 2086 splits at 1068.
        Check("sol üst çeyrek ekran 2", DecideText(Xywh(0, 0, 1800, 1077), false,
            true, monR, Array.Empty<PRect>()), $"Quarter {Xywh(1800, 50, 900, 1018)}");
        Check("sağ alt çeyrek ekran 2", DecideText(Xywh(1800, 1077, 1800, 1077), false,
            true, monR, Array.Empty<PRect>()), $"Quarter {Xywh(2700, 1068, 900, 1018)}");
        // With agentMax false, shapes that would be Left or Right are dropped, so a hand-placed
        // window stays as it is with None.
        Check("elle konmuş, ekran 1 alanı (sözde büyütme)", DecideText(monL, false,
            false, monL, Array.Empty<PRect>()), $"None {monL}");
        Check("elle konmuş sağ yarı", DecideText(Xywh(1800, 0, 1800, 2154), false,
            false, monR, Array.Empty<PRect>()), $"None {Xywh(1800, 0, 1800, 2154)}");
        Check("serbest pencere", DecideText(Xywh(2000, 300, 900, 700), false,
            true, monR, Array.Empty<PRect>()), $"None {Xywh(2000, 300, 900, 700)}");
        // Edges 1 or 2 px away from the element's still match, here as a left half at full height.
        Check("tolerans 2 px", DecideText(Xywh(1, -2, 1801, 2155), false,
            true, monR, Array.Empty<PRect>()), $"Left {Xywh(1800, 50, 900, 2036)}");
        // Starting 3 px off leaves both axes Free against every element, so nothing is decided.
        Check("tolerans dışı 3 px", DecideText(Xywh(3, 0, 1797, 1000), false,
            true, monR, Array.Empty<PRect>()), $"None {Xywh(3, 0, 1797, 1000)}");
        // Exact vertical full with free x spans as vertical maximize.
        Check("yalnız dikey tam, x serbest = dikey büyütme", DecideText(Xywh(3, 0, 1797, 2154),
            false, true, monR, Array.Empty<PRect>()), $"VertMax {Xywh(1800, 50, 1797, 2036)}");
        // A default target screen is expected to give None with the anchor unchanged.
        Check("geçersiz ekran", DecideText(Xywh(0, 0, 1800, 2154), false,
            true, default, Array.Empty<PRect>()), $"None {Xywh(0, 0, 1800, 2154)}");
        Check("tek ekran (ajan alanı) büyütme", DecideText(Xywh(0, 0, 3600, 2154), true, false, full, new[] { full }),
            $"Max {full}");

        // The key path: the screen found, the agent's state, the moves.
        var two = new[] { monL, monR };
        // split3 gives a middle screen with neighbours on both sides, used by the Neighbor cases
        // further down.
        var split3 = new[] { Xywh(0, 50, 1200, 2036), Xywh(1200, 50, 1200, 2036), Xywh(2400, 50, 1200, 2036) };
        var free1 = Xywh(300, 300, 1000, 700); // ajan alanında, ekran 1
        var free2 = Xywh(2000, 400, 1000, 700); // ekran 2
        Check("key Win+Sol ekran 1", KeyText(KeyCmd.Left, KeyState.None, free1, false, two),
            $"Place Left {Xywh(0, 50, 900, 2036)} @0");
        Check("key Win+Sağ ekran 1", KeyText(KeyCmd.Right, KeyState.None, free1, false, two),
            $"Place Right {Xywh(900, 50, 900, 2036)} @0");
        Check("key Win+Sol ekran 2", KeyText(KeyCmd.Left, KeyState.None, free2, false, two),
            $"Place Left {Xywh(1800, 50, 900, 2036)} @1");
        Check("key Win+Sağ ekran 2", KeyText(KeyCmd.Right, KeyState.None, free2, false, two),
            $"Place Right {Xywh(2700, 50, 900, 2036)} @1");
        // cohMax true with no state still yields a left half, because the half path in Key ignores
        // cohMax.
        Check("key büyütülmüş ekran 2 → sol yarı", KeyText(KeyCmd.Left, KeyState.None, monR, true, two),
            $"Place Left {Xywh(1800, 50, 900, 2036)} @1");
        Check("key sol yarı ekran 2 + Win+Sol → ekran 1 sağ yarı",
            KeyText(KeyCmd.Left, KeyState.Left, Xywh(1800, 50, 900, 2036), false, two),
            $"Place Right {Xywh(900, 50, 900, 2036)} @0");
        Check("key sağ yarı ekran 1 + Win+Sağ → ekran 2 sol yarı",
            KeyText(KeyCmd.Right, KeyState.Right, Xywh(900, 50, 900, 2036), false, two),
            $"Place Left {Xywh(1800, 50, 900, 2036)} @1");
        Check("key sol yarı ekran 1 + Win+Sol (en soldaki) yok say",
            KeyText(KeyCmd.Left, KeyState.Left, Xywh(0, 50, 900, 2036), false, two),
            $"Ignore Left @0");
        Check("key sağ yarı ekran 2 + Win+Sağ (en sağdaki) yok say",
            KeyText(KeyCmd.Right, KeyState.Right, Xywh(2700, 50, 900, 2036), false, two),
            $"Ignore Right @1");
        Check("key sağ yarı + Win+Sol → geri",
            KeyText(KeyCmd.Left, KeyState.Right, Xywh(900, 50, 900, 2036), false, two),
            $"Restore None @0");
        Check("key sol yarı + Win+Sağ → geri",
            KeyText(KeyCmd.Right, KeyState.Left, Xywh(1800, 50, 900, 2036), false, two),
            $"Restore None @1");
        Check("key Win+Shift+Up ekran 2", KeyText(KeyCmd.VertMax, KeyState.None, free2, false, two),
            $"Place VertMax {Xywh(2000, 50, 1000, 2036)} @1");
        Check("key Win+Shift+Up taşan pencere ekrana itilir",
            KeyText(KeyCmd.VertMax, KeyState.None, Xywh(1500, 400, 1000, 700), false, two),
            $"Place VertMax {Xywh(1800, 50, 1000, 2036)} @1");
        Check("key Win+Shift+Up büyütülmüşte yok say",
            KeyText(KeyCmd.VertMax, KeyState.None, monL, true, two),
            "Ignore None @0");
        Check("key Win+Shift+Up yarıda yok say",
            KeyText(KeyCmd.VertMax, KeyState.Left, Xywh(0, 50, 900, 2036), false, two),
            $"Ignore Left @0");
        Check("key dikey + Win+Sol → sol yarı",
            KeyText(KeyCmd.Left, KeyState.VertMax, Xywh(2000, 50, 1000, 2036), false, two),
            $"Place Left {Xywh(1800, 50, 900, 2036)} @1");
        Check("key Win+Down ajan yaslaması → geri",
            KeyText(KeyCmd.Down, KeyState.VertMax, Xywh(2000, 50, 1000, 2036), false, two),
            $"Restore None @1");
        Check("key Win+Down serbest → Windows",
            KeyText(KeyCmd.Down, KeyState.None, free1, false, two),
            $"Pass None @0");
        // Three screens: the neighbor rules.
        Check("key split3 orta ekran sol yarı + Win+Sol → ekran 1 sağ yarı",
            KeyText(KeyCmd.Left, KeyState.Left, Xywh(1200, 50, 600, 2036), false, split3),
            $"Place Right {Xywh(600, 50, 600, 2036)} @0");
        Check("key split3 orta ekran sağ yarı + Win+Sağ → ekran 3 sol yarı",
            KeyText(KeyCmd.Right, KeyState.Right, Xywh(1800, 50, 600, 2036), false, split3),
            $"Place Left {Xywh(2400, 50, 600, 2036)} @2");
        // The window straddles both screens, and screen 0 is the expected pick.
        Check("key iki ekrana taşan → çoğunluk ekranı",
            KeyText(KeyCmd.Right, KeyState.None, Xywh(1000, 300, 1000, 500), false, two),
            $"Place Right {Xywh(900, 50, 900, 2036)} @0");
        Check("key alan dışında (menü şeridi) → en yakın",
            KeyText(KeyCmd.Left, KeyState.None, Xywh(2000, 0, 400, 40), false, two),
            $"Place Left {Xywh(1800, 50, 900, 2036)} @1");
        Check("key tek ekran (coh screens off)",
            KeyText(KeyCmd.Left, KeyState.None, free1, false, new[] { full }),
            $"Place Left {Xywh(0, 50, 1800, 2036)} @0");
        Check("key tek ekran sol yarı + Win+Sol yok say",
            KeyText(KeyCmd.Left, KeyState.Left, Xywh(0, 50, 1800, 2036), false, new[] { full }),
            $"Ignore Left @0");
        // An odd screen width checks the floor split of the halves.
        Check("key tek ekran tek genişlik bölünür",
            KeyText(KeyCmd.Right, KeyState.None, free1, false,
                new[] { Xywh(0, 50, 1801, 2036) }),
            $"Place Right {Xywh(900, 50, 901, 2036)} @0");
        // No screens at all exercises the -1 index.
        Check("key ekran yok → Windows",
            KeyText(KeyCmd.Left, KeyState.None, free1, false, Array.Empty<PRect>()),
            $"Pass None @-1");
        Console.WriteLine($"selftest-snap: {n - fail}/{n} {(fail == 0 ? "ok" : "FAIL")}");
        // The exit code is 0 only when fail stayed zero.
        return fail == 0 ? 0 : 1;
    }

    /// <summary>Pass: Windows handles the key. Ignore: the key is
    ///  consumed and nothing moves. Place: move to the target.
    ///  Restore: the agent's state is dropped.</summary>
    public enum KeyAct { Pass, Ignore, Place, Restore }

    /// <summary>The command for the window. Down is Win+Down, which the
    ///  agent handles only when a state of its own is set.</summary>
    public enum KeyCmd { Left, Right, VertMax, Down }

    /// <summary>The agent's own per-window snap states.</summary>
    public enum KeyState { None, Left, Right, VertMax }

    /// <summary>The snap an arrangement was classified as.</summary>
    public enum Kind { None, Max, Left, Right, Quarter, VertMax }
}

/*
 * Checks how toasts and tray entries are trimmed and capped before sending, and how worker command
 * lines are parsed. ToastFromWorker takes an id, app name, app id, title and body, and returns
 * null when there is nothing to show. TrayDiff keeps static per-id state across calls, so pictures
 * go out again only when they change. Parse turns one text line into a Cmd or null.
 */
using Xunit;

namespace VmctlAgent.Tests;

public class IntegrationsTests
{
    [Fact]
    public void ToastFromWorker_CutsDropsEmptyAndMovesBodyToTitle()
    {
        // Title and body that are only whitespace, including a line break, give no toast at all.
        Assert.Null(Integrations.ToastFromWorker(1, "a", "", "  ", "\r\n "));

        // A body with no title is trimmed and moved into the title, leaving the body empty.
        var only = Integrations.ToastFromWorker(2, "a", "", "", " gövde ")!;
        Assert.Equal(("gövde", ""), (only.Title, only.Body));

        // \r\n is counted once: 998 + "\n" + "bc" is 1001 characters, cut to 1000.
        var m = Integrations.ToastFromWorker(3, new string('x', 200), "", new string('t', 300), new string('a', 998) + "\r\nbc")!;
        // Title is capped at 256 of its 300 characters.
        Assert.Equal(256, m.Title!.Length);
        Assert.Equal(new string('a', 998) + "\nb", m.Body);
        // The app name is capped at 128 of its 200 characters, and an empty app id comes back as
        // null.
        Assert.Equal(128, m.App!.Length);
        Assert.Null(m.Aumid);
        // A non-empty app id is passed through unchanged.
        Assert.Equal("App!Id", Integrations.ToastFromWorker(4, "a", "App!Id", "t", "")!.Aumid);
    }

    [Fact]
    public void TrayDiff_SkipsDuplicatesCapsAndResendsOnlyChangedPictures()
    {
        // TrayDiff's remembered state is shared by every caller, so it is reset here and again at
        // the end to keep other tests independent.
        Integrations.ResetTrayDiff();
        static TrayInfo T(long id, string? png, string tip = "") => new() { Id = id, Png = png, Tip = tip };

        // The second entry with id 1 is dropped and the first one wins; the 300-character tip of
        // id 2 is cut to 256.
        var first = Integrations.TrayDiff([T(1, "P"), T(1, "Q", "dup"), T(2, null, new string('t', 300))]);
        Assert.Equal(2, first.Length);
        Assert.Equal(("P", ""), (first[0].Png, first[0].Tip));
        Assert.Equal(256, first[1].Tip.Length);
        Assert.Null(first[1].Ovf);

        // Unchanged picture goes out as null, a changed one again.
        Assert.Null(Integrations.TrayDiff([T(1, "P")])[0].Png);
        Assert.Equal("R", Integrations.TrayDiff([T(1, "R")])[0].Png);

        // An id missing from one list sends its picture again when it comes back.
        Integrations.TrayDiff([T(2, null)]);
        Assert.Equal("R", Integrations.TrayDiff([T(1, "R")])[0].Png);

        // Seventy distinct ids go in and only 64 entries come out.
        Assert.Equal(64, Integrations.TrayDiff(Enumerable.Range(0, 70).Select(i => T(i, null)).ToList()).Length);
        Integrations.ResetTrayDiff();
    }

    [Fact]
    public void WorkerParse_ReadsEveryCommandAndRejectsOthers()
    {
        Assert.Equal(new NotifyWorker.Cmd("notify", true), NotifyWorker.Parse("notify on"));
        Assert.Equal(new NotifyWorker.Cmd("dismiss", false), NotifyWorker.Parse("dismiss off"));
        Assert.Equal(new NotifyWorker.Cmd("refresh"), NotifyWorker.Parse("tray refresh"));
        Assert.Equal(new NotifyWorker.Cmd("quit"), NotifyWorker.Parse("quit\r"));
        // The id here is larger than int.MaxValue, so click ids are read as 64-bit values.
        Assert.Equal(new NotifyWorker.Cmd("click", false, 8589934597, "double"), NotifyWorker.Parse("click 8589934597 double"));

        // Each of these has a missing, unknown or malformed word and must parse to null.
        foreach (var bad in new[] { "", "tray", "notify yes", "quit now", "click x left", "click 5 middle", "refresh" })
            Assert.Null(NotifyWorker.Parse(bad));
    }
}

/*
 * xUnit tests for the self-test dispatch in Program.Main, Proto framing and lenient JSON reading,
 * Png round trips (also through the clipboard DIB conversion), clipboard line-ending rules, and
 * app extension, target and start-list parsing.
 */
using System.Buffers.Binary;
using System.Text;
using Xunit;

namespace VmctlAgent.Tests;

/// <summary>
/// Each self-test mode must return 0 through Main; an unknown mode must give the usage code 2.
/// </summary>
public class SelfTestModeTests
{
    [Theory]
    [InlineData("--selftest-placement")]
    [InlineData("--selftest-popups")]
    [InlineData("--selftest-rate")]
    [InlineData("--selftest-snap")]
    [InlineData("--selftest-taskbar")]
    [InlineData("--selftest-monitors")]
    [InlineData("--selftest-dpi")]
    [InlineData("--selftest-fgack")]
    [InlineData("--selftest-frame")]
    [InlineData("--selftest-modes")]
    [InlineData("--selftest-update")]
    [InlineData("--selftest-urlschemes")]
    public void SelfTestModePasses(string mode) => Assert.Equal(0, Program.Main([mode]));

    [Fact]
    public void UnknownModeIsUsageError() => Assert.Equal(2, Program.Main(["--selftest-nothing"]));
}

public class ProtoTests
{
    static Func<byte[], int, int, int> Reader(byte[] data)
    {
        var s = new MemoryStream(data);
        // At most 3 bytes per call, so ReadFrame has to gather each part.
        return (buf, at, n) => s.Read(buf, at, Math.Min(n, 3));
    }

    [Fact]
    public void FrameRoundTripsAndEndsAtEndOfStream()
    {
        var frames = Proto.Encode(new AgentMsg { Type = "clipboard", Text = "şğü\n" })
            .Concat(Proto.Status("launch", "ok")).ToArray();
        var read = Reader(frames);
        // Each ReadFrame call consumes exactly one frame, so the second call starts aligned on the
        // next length prefix.
        var first = Proto.Decode(Proto.ReadFrame(read)!);
        var second = Proto.Decode(Proto.ReadFrame(read)!);
        Assert.Equal(("clipboard", "şğü\n"), (first?.Type, first?.Text));
        Assert.Equal(("status", "launch", "ok"), (second?.Type, second?.Kind, second?.Text));
        // A third call finds the stream at its end and gets null.
        Assert.Null(Proto.ReadFrame(read));
        // Both clipboard caps, with text that JSON writes as six bytes a character.
        var big = new ClipContent { Text = new string('<', 4 * 1024 * 1024), Png = new byte[5 * 1024 * 1024] }.Limited().ToMsg();
        // 4 MiB of '<' at six bytes each is 24 MiB, and base64 of 5 MiB is about 6.7 MiB, so the
        // frame stays under MaxFrame.
        Assert.Equal(big.Text, Proto.Decode(Proto.ReadFrame(new MemoryStream(Proto.Encode(big)).Read)!)?.Text);
    }

    [Fact]
    public void ShortOversizedAndBadFramesAreRefused()
    {
        var frame = Proto.Encode(new AgentMsg { Type = "clipboard" });
        // Missing the final body byte leaves the body incomplete; two bytes are not even a full
        // length prefix.
        Assert.Null(Proto.ReadFrame(Reader(frame[..^1])));
        Assert.Null(Proto.ReadFrame(Reader(frame[..2])));
        var huge = new byte[8];
        // A length one over MaxFrame is refused before any body is read.
        BinaryPrimitives.WriteInt32LittleEndian(huge, Proto.MaxFrame + 1);
        Assert.Null(Proto.ReadFrame(Reader(huge)));
        // Truncated JSON raises JsonException, which Decode turns into null.
        Assert.Null(Proto.Decode(Encoding.UTF8.GetBytes("{\"type\":")));
    }

    [Fact]
    public void LenientLongReadsNumbersAndNumericStringsOnly()
    {
        // Builds a window-cmd message whose id token is inserted raw, next to a valid x of -4.
        AgentMsg? M(string id) => Proto.Decode(Encoding.UTF8.GetBytes($$"""{"type":"window-cmd","id":{{id}},"x":-4}"""));
        Assert.Equal(42L, M("42")?.Id);
        Assert.Equal(42L, M("\" 42\"")?.Id);
        Assert.Equal(-4L, M("1")?.X);
        // Unusable id tokens still let the message decode: Id is null and X keeps -4, so one bad
        // field does not drop the message.
        foreach (var refused in new[] { "\"abc\"", "true", "null", "4.5", "[1]", "{\"a\":1}", "1e30" })
        {
            var m = M(refused);
            Assert.NotNull(m);
            Assert.Null(m.Id);
            Assert.Equal(-4L, m.X);
        }
        Assert.Contains("\"id\":7}", Encoding.UTF8.GetString(Proto.Json(new AgentMsg { Id = 7, Type = "x" })));
    }
}

public class CodecTests
{
    [Fact]
    public void PngRoundTripsThroughClipboardDib()
    {
        // A 3x2 image is 24 bytes; i*11 peaks at 253, so no value wraps.
        var rgba = new byte[3 * 2 * 4];
        for (var i = 0; i < rgba.Length; i++) rgba[i] = (byte)(i * 11);
        var back = Png.Decode(Png.Encode(rgba, 3, 2), out var w, out var h);
        Assert.Equal((3, 2), (w, h));
        Assert.Equal(rgba, back);
        var viaDib = ClipCodec.DibToRgba(ClipCodec.RgbaToDib(back!, w, h), out var dw, out var dh);
        Assert.Equal(rgba, Png.Decode(Png.Encode(viaDib!, dw, dh), out _, out _));
        Assert.Null(Png.Decode([1, 2, 3], out _, out _));
        // 40 bytes hold the 8-byte signature and the 25-byte IHDR chunk, but not the next chunk's
        // 8-byte header. With no IDAT data, inflating throws, so the result is null.
        Assert.Null(Png.Decode(Png.Encode(rgba, 3, 2)[..40], out _, out _));
    }

    [Fact]
    public void ClipTextEchoKeyIsStable()
    {
        Assert.Equal("a\nb\nc\n", ClipText.ToHost("a\r\nb\rc\n"));
        Assert.Equal("a\r\nb\r\nc", ClipText.ToWindows("a\r\nb\nc"));
        // Converting to Windows line endings and back must give the same host text as converting
        // directly.
        foreach (var x in new[] { "a\r\nb", "a\rb", "a\nb\r\n" })
            Assert.Equal(ClipText.ToHost(x), ClipText.ToHost(ClipText.ToWindows(x)));
    }
}

public class AppRuleTests
{
    [Fact]
    public void ExtensionsAreCleanedAndNormalized()
    {
        Assert.Equal("txt", AppExts.Clean(" .TXT"));
        Assert.Null(AppExts.Clean("*"));
        Assert.Null(AppExts.Clean("."));
        // Expected results: empty and wildcard entries are dropped, case and dots are removed,
        // duplicates merge and the output is sorted.
        Assert.Equal(new[] { "doc", "docx" }, AppExts.Normalize([".docx", ".DOC", "doc", "*.*", ""]));
    }

    [Fact]
    public void CommandMentionsTheExeAsFileName()
    {
        Assert.True(AppExts.CommandMentions("\"C:\\A\\b.exe\" \"%1\"", "b.exe"));
        Assert.True(AppExts.CommandMentions("b.exe %1", "B.EXE"));
        // The exe must match as a whole file name, ignoring case; "ab.exe" does not count as
        // "b.exe".
        Assert.False(AppExts.CommandMentions("C:\\A\\ab.exe %1", "b.exe"));
    }

    [Fact]
    public void TargetsSplitIntoExeOrPackage()
    {
        Assert.Equal((null, "Microsoft.WindowsCalculator_8wekyb3d8bbwe", "App"),
            AppExts.Split("shell:AppsFolder\\Microsoft.WindowsCalculator_8wekyb3d8bbwe!App"));
        Assert.Equal(("notepad++.exe", null, null), AppExts.Split("shell:AppsFolder\\{6D809377-6AF0-444B-8957-A3773F02200E}\\Notepad++\\notepad++.exe"));
        Assert.Equal((null, null, null), AppExts.Split("shell:AppsFolder\\Microsoft.Windows.Explorer"));
        // A package full name belongs to a family when its name and publisher id match, ignoring
        // case, version and architecture; a longer name fails.
        Assert.True(AppExts.FullNameInFamily("Microsoft.WindowsCalculator_11.2.0.0_x64__8wekyb3d8bbwe", "microsoft.windowscalculator_8wekyb3d8bbwe"));
        Assert.False(AppExts.FullNameInFamily("Microsoft.WindowsCalculatorPlus_1.0.0.0_x64__8wekyb3d8bbwe", "Microsoft.WindowsCalculator_8wekyb3d8bbwe"));
    }

    [Fact]
    public void StartAppsListIsFilteredDedupedAndSorted()
    {
        // "Z!APP" repeats "z!App" ignoring case, so only the first is kept. Uninstall entries,
        // URLs and blank names are dropped, and names sort ignoring case.
        var apps = Apps.Parse("""
            [{"Name":"Zeta","AppID":"z!App"},{"Name":"alpha","AppID":"a.exe"},{"Name":"Dup","AppID":"Z!APP"},
             {"Name":"Uninstall Foo","AppID":"u.exe"},{"Name":"Site","AppID":"https://x"},{"Name":" ","AppID":"b.exe"}]
            """);
        Assert.Equal(new[] { "alpha", "Zeta" }, apps.Select(a => a.Name));
        Assert.Equal("shell:AppsFolder\\z!App", apps[1].Target);
        Assert.Single(Apps.Parse("""{"Name":"One","AppID":"o.exe"}"""));
        // A single object (not an array) still parses; empty input yields an empty list.
        Assert.Empty(Apps.Parse(""));
    }
}

/*
 * Checks RunExe, which turns a run request into an executable and an argument string, then waits
 * for it and collects its output. Plan accepts a raw command line, a command with separate
 * arguments, or a shell name, and returns null with a reason when the request is invalid. Quote
 * follows CommandLineToArgvW escaping. WaitMs normalises the timeout, Keep appends to a capped
 * Sink, and StartInfo builds the process settings.
 */
using Xunit;

namespace VmctlAgent.Tests;

public class RunExeTests
{
    [Fact]
    public void CmdlineSplitsLikeCreateProcess()
    {
        // When a command line is given, the command argument is ignored: leading spaces are
        // skipped, the quoted first token is unquoted, and the rest is kept verbatim.
        Assert.Equal(("C:\\Program Files\\a b.exe", "-x \"y z\""), RunExe.Plan("  \"C:\\Program Files\\a b.exe\"  -x \"y z\"", "ignored.exe", null, null, out _));
        // A tab also ends the first token, and double spaces inside the arguments survive.
        Assert.Equal(("tool.exe", "a  b"), RunExe.Plan("tool.exe\t a  b", null, null, null, out _));
        // An unclosed quote runs to the end of the string, leaving no arguments.
        Assert.Equal(("unterminated", ""), RunExe.Split("\"unterminated"));
    }

    [Fact]
    public void CommandArgsAreQuotedOnlyWhenNeeded()
        => Assert.Equal(("C:\\a b\\x.exe", "plain \"two words\" \"\""), RunExe.Plan(null, "C:\\a b\\x.exe", ["plain", "two words", ""], null, out _));

    /// <summary>
    /// Backslashes are doubled only before a quote: a trailing backslash becomes two so it does not
    /// escape the closing quote, and two backslashes followed by a quote become four plus \".
    /// </summary>
    [Theory]
    [InlineData("say \"hi\"", "\"say \\\"hi\\\"\"")]
    [InlineData("C:\\dir with space\\", "\"C:\\dir with space\\\\\"")]
    [InlineData("a\\\\\"b", "\"a\\\\\\\\\\\"b\"")]
    public void QuoteEscapesForCommandLineToArgv(string arg, string quoted) => Assert.Equal(quoted, RunExe.Quote(arg));

    [Fact]
    public void ShellWrapsTheLine()
    {
        // Shell names match in any case, and cmd gets /s so the outer quotes around the whole line
        // are removed and the inner ones kept.
        Assert.Equal(("cmd.exe", "/d /s /c \"dir \"C:\\a b\"\""), RunExe.Plan(null, "dir", ["C:\\a b"], "CMD", out _));
        // PowerShell receives the line as one quoted argument, so its inner quotes are escaped
        // with backslashes.
        Assert.Equal(("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"Write-Output \\\"x\\\"\""),
            RunExe.Plan("Write-Output \"x\"", null, null, "powershell", out _));
    }

    [Fact]
    public void InvalidRequestsGiveAReason()
    {
        // A whitespace-only line counts as no command, even when arguments are supplied.
        Assert.Null(RunExe.Plan(" ", null, ["a"], null, out var why));
        Assert.Equal("komut yok", why);
        Assert.Null(RunExe.Plan("x", null, null, "bash", out why));
        Assert.Equal("bilinmeyen kabuk: bash", why);
    }

    [Fact]
    public void WaitDefaultsAndClamps()
    {
        // Null and zero both give the default, and a long above the int range is clamped to
        // int.MaxValue.
        Assert.Equal(RunExe.DefaultTimeoutMs, RunExe.WaitMs(null));
        Assert.Equal(RunExe.DefaultTimeoutMs, RunExe.WaitMs(0));
        Assert.Equal(1500, RunExe.WaitMs(1500));
        Assert.Equal(int.MaxValue, RunExe.WaitMs(long.MaxValue));
    }

    [Fact]
    public void OutputIsCappedAtTheLimit()
    {
        var s = new RunExe.Sink();
        // Three characters fit under the limit of 5; in the next call only "de" fits, so Cut is
        // set.
        RunExe.Keep(s, "abc", 5);
        Assert.False(s.Cut);
        RunExe.Keep(s, "defg", 5);
        Assert.True(s.Cut);
        Assert.Equal("abcde", s.Text.ToString());
    }

    [Fact]
    public void CapDoesNotSplitASurrogatePairAndStaysCut()
    {
        var s = new RunExe.Sink();
        // "ab" plus the emoji is four UTF-16 chars; the third slot would split the surrogate pair,
        // so the whole pair is dropped.
        RunExe.Keep(s, "ab\U0001F600", 3);
        // One char of room is left, but nothing after the cut may be appended.
        RunExe.Keep(s, "c", 3);
        Assert.Equal("ab", s.Text.ToString());
        Assert.True(s.Cut);
    }

    [Fact]
    public void StartInfoCapturesUnlessGame()
    {
        var exe = Path.Combine(Path.GetTempPath(), "oyun", "run.exe");
        // A normal run captures both streams, shows no window, does not use the shell, and leaves
        // the working directory empty.
        var run = RunExe.StartInfo(exe, "-a", null, false);
        Assert.True(run is { RedirectStandardOutput: true, RedirectStandardError: true, CreateNoWindow: true, UseShellExecute: false, WorkingDirectory: "" });
        // A game run captures nothing, shows its window, and defaults to the executable's folder.
        var game = RunExe.StartInfo(exe, "-a", null, true);
        Assert.True(game is { RedirectStandardOutput: false, RedirectStandardError: false, CreateNoWindow: false });
        Assert.Equal(Path.GetDirectoryName(exe), game.WorkingDirectory);
        // An explicit working directory overrides that default.
        Assert.Equal("D:\\w", RunExe.StartInfo(exe, "", "D:\\w", true).WorkingDirectory);
    }
}

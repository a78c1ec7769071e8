/*
 * Picks a run mode or a self-test from the first command-line argument and returns its exit code.
 * A missing or unrecognised argument prints usage to standard error and returns 2.
 */
namespace VmctlAgent;

static class Program
{
    internal static int Main(string[] args)
    {
        // With no arguments, mode is empty; that matches no case and falls through to the usage
        // message.
        var mode = args.Length > 0 ? args[0] : "";
        switch (mode)
        {
            case "open-mac": return Apps.OpenMacCommand(args);
            // This mode has no exit code of its own, so 0 is returned once UserHelper.Run returns.
            case "user": UserHelper.Run(); return 0;
            case "worker": return NotifyWorker.Run();
            case "service": return AgentService.Run();
            case "--selftest-placement": return CoherencePlacement.SelfTest();
            case "--selftest-popups": return CoherencePopups.SelfTest();
            case "--selftest-rate": return CoherenceRateGate.SelfTest();
            case "--selftest-snap": return CoherenceSnap.SelfTest();
            case "--selftest-taskbar": return CoherenceTaskbar.SelfTest();
            case "--selftest-monitors": return DisplayTopology.SelfTest();
            case "--selftest-dpi": return DpiMath.SelfTest();
            case "--selftest-fgack": return FgAck.SelfTest();
            case "--selftest-frame": return FrameCrop.SelfTest();
            case "--selftest-modes": return ModePick.SelfTest();
            case "--selftest-update": return UpdateWatchLogic.SelfTest();
            case "--selftest-urlschemes": return UrlSchemes.SelfTest();
            case "--fixture-reg": return UrlSchemes.FixtureReg();
        }
        Console.Error.WriteLine("kullanim: VmctlAgent service | user | worker | open-mac <yol> | --selftest-<placement|popups|rate|snap|taskbar|monitors|dpi|fgack|frame|modes|update|urlschemes> | --fixture-reg");
        return 2;
    }
}

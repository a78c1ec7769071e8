/*
 * Checks how AgentService routes incoming host message types and what its hello message reports.
 * Route matches exact lowercase type names: the helper set goes to Helper, three types get their
 * own kinds, and everything else, including null, gets None. Hello is compared with values read
 * from the test machine at run time.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Xunit;

namespace VmctlAgent.Tests;

public class ServiceTests
{
    // The host types UserHelper.PipeLoop handles.
    static readonly string[] PipeLoopTypes =
    [
        "clipboard", "share-profile", "cursor-mode", "coherence", "window-cmd", "coh-config", "coh-new-window",
        "apps-request", "app-icon-request", "launch", "run-exe", "url-schemes-request", "open-url",
        "notify-subscribe", "notify-activate", "tray-subscribe", "tray-click", "display", "guest-effects",
    ];

    [Fact]
    public void Route_SendsHelperTypesOnAndKeepsServiceTypes()
    {
        Assert.All(PipeLoopTypes, t => Assert.Equal(HostKind.Helper, AgentService.Route(t)));
        Assert.Equal(HostKind.Time, AgentService.Route("time"));
        Assert.Equal(HostKind.TimeZone, AgentService.Route("timezone"));
        Assert.Equal(HostKind.UpdateAck, AgentService.Route("update-ack"));
        // Unknown, missing, differently cased and service-sent types go nowhere.
        Assert.Equal(HostKind.None, AgentService.Route(null));
        Assert.Equal(HostKind.None, AgentService.Route("Clipboard"));
        Assert.Equal(HostKind.None, AgentService.Route("hello"));
        Assert.Equal(HostKind.None, AgentService.Route("update-pending"));
    }

    [Fact]
    public void Hello_CarriesVersionsMachineAndHelperCount()
    {
        // The helper count passed in comes back unchanged as Clients.
        var m = AgentService.Hello(2);
        Assert.Equal("hello", m.Type);
        Assert.Equal(2, m.Clients);
        Assert.Equal(AgentService.ProtocolVersion, m.Version);
        // The agent string is only checked for being non-empty.
        Assert.False(string.IsNullOrEmpty(m.Agent));
        Assert.Equal(Dns.GetHostName(), m.Hostname);
        Assert.Equal(RuntimeInformation.OSDescription, m.OsVersion);
        // Ip may be null; when it is set, it must be an IPv4 address that is not loopback.
        if (m.Ip != null)
        {
            var ip = IPAddress.Parse(m.Ip);
            Assert.Equal(AddressFamily.InterNetwork, ip.AddressFamily);
            Assert.False(IPAddress.IsLoopback(ip));
        }
    }
}

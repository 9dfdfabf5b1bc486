/*
 * Tests NetworkProcess using a capture session that blocks until disposed, while the test calls
 * the packet handler itself. Packets touching the selected adapter's address must be summed per
 * process into one batch, and a packet between two other hosts must be left out. The packet test
 * needs an up adapter chosen by automatic selection on the machine running it, since it reads that
 * adapter's first unicast address. The WLAN tests parse a well-formed event and reject truncated
 * XML, a missing SSID and an unparseable interface GUID.
 */
using System.Net;
using System.Net.NetworkInformation;
using OpenNetMeter.Models;
using OpenNetMeter.PlatformAbstractions;

namespace OpenNetMeter.Tests;

public class NetworkProcessTests
{
    /// <summary>A capture session that runs until disposed; the test calls the handler itself.</summary>
    private sealed class HeldSession : IKernelCaptureSession
    {
        private readonly ManualResetEventSlim disposed = new();
        /// <summary>
        /// Blocks the capture thread until Dispose sets the event, as a running session would.
        /// </summary>
        public void Process() => disposed.Wait();
        public void Dispose() => disposed.Set();
    }

    [Fact]
    public async Task Packets_on_the_adapter_reach_the_batch_summed_per_process_and_others_do_not()
    {
        PacketHandler? handler = null;
        // An empty pinned id selects the adapter automatically; the factory passes the handler out
        // to the test.
        using var capture = new NetworkProcess(h => { handler = h; return new HeldSession(); }, () => string.Empty);
        var batch = new TaskCompletionSource<IReadOnlyList<ProcessTraffic>>();
        // TrySetResult keeps the first batch and ignores any later one.
        capture.TrafficBatchObserved += (_, e) => batch.TrySetResult(e.Traffic);
        capture.Start();

        // Single throws when no adapter was selected, since the snapshot id is then empty.
        var adapter = NetworkInterface.GetAllNetworkInterfaces().Single(n => n.Id == capture.CurrentSnapshot.AdapterId);
        var local = adapter.GetIPProperties().UnicastAddresses.First().Address;
        var remote = IPAddress.Parse("198.51.100.7");
        // curl receives 100 and sends 40, merging into (100, 40); ssh receives 5.
        handler!(remote, local, 100, "curl", true);
        handler(local, remote, 40, "curl", false);
        handler(remote, local, 5, "ssh", true);
        // Neither address is the adapter's, so this packet never reaches the batch.
        handler(remote, IPAddress.Parse("198.51.100.8"), 999, "elsewhere", true);

        // The first batch comes about one second after Start; ten seconds bounds the wait.
        var traffic = await batch.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(
            [new ProcessTraffic("curl", 100, 40), new ProcessTraffic("ssh", 5, 0)],
            traffic.OrderBy(t => t.Name));
    }

    [Fact]
    public void TryReadWlanConnection_reads_the_interface_and_ssid_of_a_wlan_event()
    {
        const string xml = """
            <Event xmlns="http://schemas.microsoft.com/win/2004/08/events/event">
              <System><Provider Name="Microsoft-Windows-WLAN-AutoConfig" /><EventID>8001</EventID></System>
              <EventData>
                <Data Name="InterfaceGuid">{5C3E1B2A-7D44-4F0E-9A61-2B8C0D9E4F11}</Data>
                <Data Name="InterfaceDescription">Wireless Adapter</Data>
                <Data Name="ConnectionMode">Automatic connection with a profile</Data>
                <Data Name="SSID">Home Network</Data>
              </EventData>
            </Event>
            """;

        Assert.True(NetworkProcess.TryReadWlanConnection(xml, out var guid, out var ssid));
        Assert.Equal(Guid.Parse("5C3E1B2A-7D44-4F0E-9A61-2B8C0D9E4F11"), guid);
        Assert.Equal("Home Network", ssid);
    }

    [Theory]
    [InlineData("<Event><EventData><Data Name=\"InterfaceGuid\">")]
    [InlineData("<Event><EventData><Data Name=\"InterfaceGuid\">{5C3E1B2A-7D44-4F0E-9A61-2B8C0D9E4F11}</Data></EventData></Event>")]
    [InlineData("<Event><EventData><Data Name=\"InterfaceGuid\">not-a-guid</Data><Data Name=\"SSID\">Cafe</Data></EventData></Event>")]
    public void TryReadWlanConnection_refuses_malformed_or_incomplete_xml(string xml)
    {
        Assert.False(NetworkProcess.TryReadWlanConnection(xml, out _, out _));
    }
}

/*
 * Opens the kernel trace session with the TCP/IP keyword and forwards each of its eight TCP and
 * UDP, IPv4 and IPv6, send and receive events to the packet handler as source, destination, size,
 * process name and a receive flag. The constructor only subscribes; events flow while Process
 * runs, which blocks its calling thread until the session stops. NetworkProcess calls Process on
 * its own background thread and ends it through Dispose.
 */
using System.Runtime.Versioning;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;
using OpenNetMeter.Utilities;

namespace OpenNetMeter.Models;

/// <summary>
/// The Windows kernel trace session: TCP and UDP, IPv4 and IPv6, send and receive events are
/// handed to the packet handler while <see cref="Process"/> runs.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class EtwKernelCaptureSession : IKernelCaptureSession
{
    private readonly TraceEventSession session;

    public EtwKernelCaptureSession(PacketHandler handler)
    {
        session = new TraceEventSession(KernelTraceEventParser.KernelSessionName);
        session.EnableKernelProvider(KernelTraceEventParser.Keywords.NetworkTCPIP);
        StartupTiming.LogEtwEnabled();

        var kernel = session.Source.Kernel;
        // Receive events pass true and send events false; both addresses are handed on unchanged,
        // and NetworkProcess decides locality by checking either end against the adapter's
        // addresses.
        kernel.TcpIpRecv += d => handler(d.saddr, d.daddr, d.size, d.ProcessName, true);
        kernel.TcpIpSend += d => handler(d.saddr, d.daddr, d.size, d.ProcessName, false);
        kernel.TcpIpRecvIPV6 += d => handler(d.saddr, d.daddr, d.size, d.ProcessName, true);
        kernel.TcpIpSendIPV6 += d => handler(d.saddr, d.daddr, d.size, d.ProcessName, false);
        kernel.UdpIpRecv += d => handler(d.saddr, d.daddr, d.size, d.ProcessName, true);
        kernel.UdpIpSend += d => handler(d.saddr, d.daddr, d.size, d.ProcessName, false);
        kernel.UdpIpRecvIPV6 += d => handler(d.saddr, d.daddr, d.size, d.ProcessName, true);
        kernel.UdpIpSendIPV6 += d => handler(d.saddr, d.daddr, d.size, d.ProcessName, false);
    }

    public void Process() => session.Source.Process();

    public void Dispose() => session.Dispose();
}

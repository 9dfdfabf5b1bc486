using System;
using System.Net;

namespace OpenNetMeter.Models;

/// <summary>
/// per-packet callback; isRecv tells received from sent, size is the packet size.
/// </summary>
internal delegate void PacketHandler(IPAddress src, IPAddress dest, int size, string processName, bool isRecv);

/// <summary>
/// marks a kernel-level packet capture session that is live while processing.
/// </summary>
internal interface IKernelCaptureSession : IDisposable
{
    /// <summary>
    /// runs the capture; the session is live only while this is processing.
    /// </summary>
    void Process();
}

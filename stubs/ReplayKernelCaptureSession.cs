// Stand-in for the Windows kernel trace (ETW) off Windows, where no kernel session can run. It
// follows the text file named by the environment variable OPENNETMETER_PACKETS (the lines already
// there, then the lines appended while it runs) and hands each line
//   recv|send <bytes> <source address> <destination address> <process name>
// to the packet handler; other lines are skipped. Without the variable it idles until disposed.
using System.Net;

namespace OpenNetMeter.Models;

internal sealed class ReplayKernelCaptureSession(PacketHandler handler) : IKernelCaptureSession
{
    public const string PacketsVariable = "OPENNETMETER_PACKETS";
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(200);

    private readonly ManualResetEventSlim disposed = new();
    private readonly string? path = Environment.GetEnvironmentVariable(PacketsVariable);

    public void Process()
    {
        if (string.IsNullOrEmpty(path))
        {
            disposed.Wait();
            return;
        }

        StreamReader? reader = null;
        var buffer = string.Empty;
        try
        {
            while (!disposed.IsSet)
            {
                if (reader is null && File.Exists(path))
                    reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));

                if (reader is not null)
                {
                    buffer += reader.ReadToEnd();
                    int end;
                    while ((end = buffer.IndexOf('\n')) >= 0)
                    {
                        Replay(buffer[..end]);
                        buffer = buffer[(end + 1)..];
                    }
                }

                disposed.Wait(PollInterval);
            }
        }
        finally
        {
            reader?.Dispose();
        }
    }

    public void Dispose() => disposed.Set();

    private void Replay(string line)
    {
        var parts = line.Trim().Split(' ', 5, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 5
            && parts[0] is "recv" or "send"
            && int.TryParse(parts[1], out var size) && size >= 0
            && IPAddress.TryParse(parts[2], out var source)
            && IPAddress.TryParse(parts[3], out var destination)
            && parts[4].Trim() is { Length: > 0 } process)
        {
            handler(source, destination, size, process, parts[0] == "recv");
        }
    }
}

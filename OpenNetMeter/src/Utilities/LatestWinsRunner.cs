namespace OpenNetMeter.Utilities;

internal sealed class LatestWinsRunner
{
    private readonly Action work;
    private readonly object gate = new();

    private bool running;
    private bool rerun;
    private Task current = Task.CompletedTask;

    public LatestWinsRunner(Action work)
    {
        this.work = work;
    }

    /// <summary>
    /// Kicks off a run immediately if idle, otherwise flags one more pass
    /// once the in-flight run finishes. Never queues more than one extra.
    /// </summary>
    public void Request()
    {
        lock (gate)
        {
            if (running)
            {
                // Any number of requests during one pass collapse into a single extra pass.
                rerun = true;
                return;
            }

            running = true;
            current = Task.Run(Drain);
        }
    }

    public Task WhenIdle()
    {
        lock (gate) return current;
    }

    private void Drain()
    {
        while (true)
        {
            try
            {
                work();
            }
            catch
            {
                // a throwing pass must not stop the pending rerun
            }

            lock (gate)
            {
                // Checked under the same lock as Request, so a request arriving after work()
                // returns either sets rerun before this check or starts a fresh Drain; none is
                // lost.
                if (!rerun)
                {
                    running = false;
                    break;
                }

                rerun = false;
            }
        }
    }
}

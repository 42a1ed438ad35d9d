namespace ZenvaLix.Desktop;
/// <summary>
/// Waits for the spooler to let a queued pulse go, and fails loud when it does not,
/// because a pulse that is still queued can reach the printer later on its own.
/// </summary>
public static class SpoolerJobWait
{
    /// <summary>
    /// Polls <paramref name="jobState"/> until the job has left the queue (Gone). When the
    /// state cannot be read (Unknown) or <paramref name="timeout"/> elapsed with the job
    /// still queued, <paramref name="cancelJob"/> is asked once to cancel it and the wait
    /// fails, saying whether the cancel was accepted.
    /// </summary>
    public static void Run(
        Func<SpoolerJobState> jobState,
        Func<bool> cancelJob,
        TimeSpan timeout,
        TimeSpan pollEvery,
        Action<TimeSpan> sleep)
    {
        // Counts requested sleeps, not wall-clock time, so a slow GetJob makes the real wait
        // longer.
        var waited = TimeSpan.Zero;
        while (true)
        {
            // The state is read before the timeout is checked, so a job already gone at the
            // deadline still succeeds.
            var state = jobState();
            if (state == SpoolerJobState.Gone)
            {
                return;
            }

            if (state == SpoolerJobState.Unknown || waited >= timeout)
            {
                // Cancel is asked once only; its result decides the wording, and the wait always
                // throws afterwards.
                var cancelled = cancelJob();
                var reason = state == SpoolerJobState.Unknown
                    ? "Windows no pudo informar el estado del trabajo"
                    : $"La cola no entregó el trabajo en {timeout.TotalSeconds:0} s";
                throw new InvalidOperationException(cancelled
                    ? reason + " y se pidió cancelarlo para que no abra tarde."
                    : reason + " y Windows no permitió cancelarlo: el cajón PUEDE ABRIR TARDE. Revise la cola.");
            }

            // Sleep is injected so the loop can run in tests without real delays.
            sleep(pollEvery);
            waited += pollEvery;
        }
    }
}

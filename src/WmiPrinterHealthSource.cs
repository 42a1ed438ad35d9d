using System.Management;

namespace ZenvaLix.Desktop;

/// <summary>
/// Lee el estado de una cola (y de sus trabajos) por WMI y delega en el evaluador. Todo
/// error de lectura lleva a <see cref="PrinterHealth.Unknown"/>; si esto lanzara, el
/// pulso del cajón moriría con él y sin confirmación del operador nada se registraría.
/// </summary>
public sealed class WmiPrinterHealthSource : IPrinterHealthSource
{
    /// <summary>
    /// Runs the WMI queries off the caller's thread and takes the local time, matching the
    /// converted TimeSubmitted values.
    /// </summary>
    public Task<PrinterHealth> ReadAsync(string queue, CancellationToken cancellationToken = default)
        => Task.Run(() => PrinterHealthEvaluator.Evaluate(Read(queue), DateTime.Now), cancellationToken);

    private static PrinterSnapshot Read(string queue)
    {
        if (!OperatingSystem.IsWindows())
            return new PrinterSnapshot(queue, Readable: false, false, false, null,
                Array.Empty<PrintJobInfo>());
        try
        {
            // Backslashes and single quotes are escaped so the queue name stays inside the WQL
            // string literal.
            var escaped = queue.Replace("\\", "\\\\").Replace("'", "\\'");
            var found = false;
            var offline = false;
            int? errorState = null;
            using (var searcher = new ManagementObjectSearcher(
                "SELECT WorkOffline, DetectedErrorState FROM Win32_Printer WHERE Name = '" + escaped + "'"))
                foreach (ManagementBaseObject obj in searcher.Get())
                    using (obj)
                    {
                        // If several rows match, the values from the last row win.
                        found = true;
                        offline = obj["WorkOffline"] is bool b && b;
                        errorState = obj["DetectedErrorState"] is { } v ? Convert.ToInt32(v) : null;
                    }

            var jobs = new List<PrintJobInfo>();
            using (var searcher = new ManagementObjectSearcher(
                "SELECT Name, JobId, TimeSubmitted, Status FROM Win32_PrintJob"))
                foreach (ManagementBaseObject obj in searcher.Get())
                    using (obj)
                    {
                        // Win32_PrintJob names take the form "queue, id", so this filter keeps
                        // only the jobs of this queue, matched case-insensitively.
                        if (!(obj["Name"]?.ToString() ?? "").StartsWith(queue + ",", StringComparison.OrdinalIgnoreCase))
                            continue;
                        DateTime? submitted = null;
                        try
                        {
                            if (obj["TimeSubmitted"]?.ToString() is { Length: > 0 } t)
                                submitted = ManagementDateTimeConverter.ToDateTime(t);
                        }
                        catch (Exception ex) when (ex is ArgumentOutOfRangeException or FormatException or InvalidCastException)
                        {
                            // Un trabajo con la marca ilegible no deja de ocupar la cola;
                            // sin su antigüedad el detector lo tenía por ausente y no
                            // veía que hay un cajón parado detrás de él.
                        }
                        // A missing JobId becomes 0 and a missing status becomes empty, so the job
                        // still counts toward the queue.
                        jobs.Add(new PrintJobInfo(
                            Convert.ToInt32(obj["JobId"] ?? 0),
                            submitted,
                            obj["Status"]?.ToString() ?? ""));
                    }

            return new PrinterSnapshot(queue, true, found, offline, errorState, jobs);
        }
        catch
        {
            // Any failure yields an unreadable snapshot, which the evaluator turns into Unknown
            // instead of an exception.
            return new PrinterSnapshot(queue, Readable: false, false, false, null,
                Array.Empty<PrintJobInfo>());
        }
    }
}

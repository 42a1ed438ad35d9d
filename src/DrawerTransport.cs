using System.Runtime.InteropServices;

namespace ZenvaLix.Desktop;

/// <summary>
/// Carries a drawer command to its printer. Kept as an interface so the trigger can be
/// tested without touching a printer.
/// </summary>
public interface IDrawerTransport
{
    Task SendAsync(string target, byte[] command, CancellationToken cancellationToken = default);
}

/// <summary>
/// Sends the raw command either straight to a printer's port or through Windows' own
/// printer spooler.
/// </summary>
/// <remarks>
/// RAW via the spooler: WINSPOOL.DRV <c>OpenPrinter</c> / <c>StartDocPrinter</c> /
/// <c>StartPagePrinter</c> / <c>WritePrinter</c>. RAW hands the bytes to the printer
/// unchanged, without going through the driver's rendering.
/// <br/>A target starting with <c>tcp:</c> is sent directly over the network instead.
/// </remarks>
public sealed partial class DrawerTransport : IDrawerTransport
{
    /// <summary>
    /// Matched case-insensitively by IsDirect, so "TCP:" also selects the network path.
    /// </summary>
    private const string TcpPrefix = "tcp:";

    /// <summary>A printer that answers no connect should not hold the cashier's cursor.</summary>
    private static readonly TimeSpan TcpTimeout = TimeSpan.FromSeconds(4);

    /// <summary>
    /// How long the queue gets before the job is cancelled, so a printer that stalls does
    /// not open the cash drawer much later.
    /// </summary>
    private static readonly TimeSpan SpoolerTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// With a 5 s timeout and 250 ms polls the job is checked about 21 times before it is
    /// cancelled.
    /// </summary>
    private static readonly TimeSpan SpoolerPoll = TimeSpan.FromMilliseconds(250);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr handle);

    [DllImport("winspool.drv", EntryPoint = "GetJobW", SetLastError = true)]
    private static extern bool GetJob(
        IntPtr handle, int jobId, int level, IntPtr buffer, int size, out int needed);

    [DllImport("winspool.drv", EntryPoint = "SetJobW", SetLastError = true)]
    private static extern bool SetJob(IntPtr handle, int jobId, int level, IntPtr info, int command);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr handle, int level, [In] DocInfo info);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr handle, byte[] data, int count, out int written);

    /// <summary>
    /// Win32 ERROR_INVALID_PARAMETER; GetJob returns it for a job id the queue no longer holds.
    /// </summary>
    private const int ErrorInvalidParameter = 87;

    /// <summary>
    /// GetJob called without a buffer fails with this when the job exists, so it counts
    /// as the job still being in the queue.
    /// </summary>
    private const int ErrorInsufficientBuffer = 122;

    /// <summary>JOB_CONTROL_DELETE for <c>SetJob</c>.</summary>
    private const int JobControlDelete = 5;

    public static bool IsDirect(string? target) =>
        target is not null && target.StartsWith(TcpPrefix, StringComparison.OrdinalIgnoreCase);

    public async Task SendAsync(string target, byte[] command, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(target))
        {
            throw new PulseNotSentException("No hay impresora seleccionada.");
        }

        if (IsDirect(target))
        {
            var address = target[TcpPrefix.Length..].Trim();
            await SendTcpAsync(address, command, cancellationToken);
            return;
        }

        // The spooler's calls are synchronous, so this stays off the UI thread.
        await Task.Run(() => SendSpooler(target, command, cancellationToken), CancellationToken.None);
    }

    private static void SendSpooler(string queue, byte[] command, CancellationToken token)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PulseNotSentException("La cola de impresión solo está disponible en Windows.");
        }

        // A queue that cannot be opened has received nothing, so this counts as not sent.
        if (!OpenPrinter(queue, out var handle, IntPtr.Zero))
        {
            throw new PulseNotSentException(SpoolerError("abrir la cola"));
        }

        try
        {
            // Checked before StartDocPrinter so a revoked opening creates no job that could print
            // later.
            if (token.IsCancellationRequested)
            {
                // Revoked before the document was started: send nothing at all.
                throw new PulseNotSentException("La apertura automática se detuvo antes de enviarlo.");
            }

            // level 1 with a DOC_INFO_1 struct: document name, output file and data type.
            var jobId = StartDocPrinter(handle, 1, new DocInfo
            {
                DocName = "ZenvaLix",
                DataType = "RAW",
            });
            // StartDocPrinter returns the job id, and zero means no document was started.
            if (jobId == 0)
            {
                throw new PulseNotSentException(SpoolerError("iniciar el documento"));
            }

            // WriteAll either finishes the document or throws; the wait below runs only after a
            // complete write.
            SpoolerDocument.WriteAll(new NativeRawDocument(handle, jobId), command, token);
            SpoolerJobWait.Run(
                jobState: () => ReadJobState(handle, jobId),
                cancelJob: () => SetJob(handle, jobId, 0, IntPtr.Zero, JobControlDelete),
                timeout: SpoolerTimeout,
                pollEvery: SpoolerPoll,
                sleep: Thread.Sleep);
        }
        finally
        {
            // Runs on every path, including a failed wait, but only after SetJob has had its
            // chance on the open handle.
            ClosePrinter(handle);
        }
    }

    /// <summary>
    /// Asks whether the job is still in the queue. Only <c>ERROR_INVALID_PARAMETER</c>
    /// means the job left the queue; any other failure is reported as unknown rather
    /// than guessed.
    /// </summary>
    private static SpoolerJobState ReadJobState(IntPtr handle, int jobId)
    {
        // A null, zero-sized buffer asks only whether the job exists; its details are never read.
        if (GetJob(handle, jobId, 1, IntPtr.Zero, 0, out _))
        {
            return SpoolerJobState.Queued;
        }

        // Read right after GetJob, before any other call can overwrite the last error.
        var status = Marshal.GetLastWin32Error();
        return status switch
        {
            ErrorInvalidParameter => SpoolerJobState.Gone,
            ErrorInsufficientBuffer => SpoolerJobState.Queued,
            _ => SpoolerJobState.Unknown,
        };
    }

    private static string SpoolerError(string step)
    {
        // Must be the first call after the failed spooler call, or another error code is reported.
        var status = Marshal.GetLastWin32Error();
        return $"La cola de Windows no permitió {step}: {new System.ComponentModel.Win32Exception(status).Message} ({status}).";
    }

    /// <summary>
    /// Field order must match DOC_INFO_1: name, output file, data type.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo
    {
        public string DocName = null!;
        /// <summary>
        /// Left null so the output goes to the printer, not a file.
        /// </summary>
        public string? OutputFile;
        public string DataType = null!;
    }

    /// <summary>The native queue presented to the write loop, kept small so the calls stay obvious.</summary>
    private sealed class NativeRawDocument(IntPtr handle, int jobId) : IRawPrintDocument
    {
        private readonly IntPtr _handle = handle;
        private readonly int _jobId = jobId;

        public bool StartPage() => StartPagePrinter(_handle);

        public bool Write(byte[] data, out int written) => WritePrinter(_handle, data, data.Length, out written);

        public bool EndPage() => EndPagePrinter(_handle);

        public bool EndDocument() => EndDocPrinter(_handle);

        public bool Cancel() => SetJob(_handle, _jobId, 0, IntPtr.Zero, JobControlDelete);

        public string LastError(string step) => SpoolerError(step);
    }
}

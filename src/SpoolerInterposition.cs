using System.Drawing.Printing;

namespace ZenvaLix.Desktop;

/// <summary>
/// Whether a job is still in the spooler, with Unknown when that cannot be determined.
/// </summary>
public enum SpoolerJobState
{
    Gone,
    Queued,
    Unknown,
}

public interface IRawPrintDocument
{
    bool StartPage();
    /// <summary>
    /// Reports the bytes written through written, which may be fewer than data holds.
    /// </summary>
    bool Write(byte[] data, out int written);
    bool EndPage();
    bool EndDocument();
    bool Cancel();
    string LastError(string step);
}

public interface IDrawerTransport
{
    Task SendAsync(string target, byte[] command, CancellationToken cancellationToken = default);
}

public interface IPrinterHealthSource
{
    Task<PrinterHealth> ReadAsync(string queue, CancellationToken cancellationToken = default);
}

/// <summary>
/// Indeterminate means the pulse may or may not have reached the drawer, so it is neither Delivered
/// nor NotSent.
/// </summary>
public enum PulseOutcome
{
    Delivered,
    NotSent,
    Indeterminate,
}

public enum PulseAlertLevel
{
    Warning,
    Error,
}

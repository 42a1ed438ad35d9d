/*
 * Declares the printer health read contract and enums that grade a pulse's outcome and alert
 * level.
 */
using System.Drawing.Printing;

namespace ZenvaLix.Desktop;

public interface IPrinterHealthSource
{
    Task<PrinterHealth> ReadAsync(string queue, CancellationToken cancellationToken = default);
}

public enum PulseOutcome
{
    Delivered,
    NotSent,
    Indeterminate,
}

public enum PulseAlertLevel
{
    Info,
    Warning,
    Error,
}

namespace ZenvaLix.Desktop;

/// <summary>
/// Pushes a command through one RAW spooler document and cleans up after a failed call.
/// </summary>
/// <remarks>
/// When a call fails, the job is cancelled and the page and document still get ended, so
/// no open document is left behind. The error says whether the cancel was accepted,
/// because a job that could not be cancelled may still open the drawer later.
/// </remarks>
public static class SpoolerDocument
{
    /// <summary>
    /// The failure reported when <see cref="PulseGeneration.CancelPending"/> revoked the
    /// opening between the start of the page and the write.
    /// </summary>
    private const string RevokedBeforeWrite = "La apertura automática se detuvo antes de escribir.";

    /// <summary>
    /// Writes <paramref name="command"/> and always closes the document. A failure's own
    /// words are carried out as a <see cref="PulseNotSentException"/> or an
    /// <see cref="InvalidOperationException"/>.
    /// </summary>
    public static void WriteAll(IRawPrintDocument document, byte[] command, CancellationToken token = default)
    {
        // No page is open until StartPage succeeds; the document is already open because
        // StartDocPrinter ran before this call.
        var pageOpen = false;
        var documentOpen = true;

        string? failure;
        try
        {
            // The flags are set by reference, so a call that throws still leaves them showing what
            // is open.
            failure = CloseAndReport(document, command, token, ref pageOpen, ref documentOpen);
        }
        catch (Exception error)
        {
            failure = error.Message;
        }

        if (failure is null)
        {
            return;
        }

        // Best effort: a document the spooler already dropped refuses everything.
        var cancelled = false;
        // Compared by text, so this message must stay unique to the revoke check.
        var revokedInTime = failure == RevokedBeforeWrite;
        try
        {
            cancelled = document.Cancel();
        }
        catch (Exception)
        {
            // The queue went away mid-cleanup; the two blocks below still run.
        }

        try
        {
            if (pageOpen)
            {
                document.EndPage();
            }
        }
        catch (Exception)
        {
            // The spooler has already dropped this document; there is nothing more to send it.
        }

        try
        {
            if (documentOpen)
            {
                document.EndDocument();
            }
        }
        catch (Exception)
        {
            // The spooler has already ended the document on its own.
        }

        // Reported as not sent only when the revoke came before the write and the cancel was
        // accepted; any other failure may still print.
        throw revokedInTime && cancelled
            ? new PulseNotSentException(failure)
            : new InvalidOperationException(cancelled
                ? failure + " Se pidió cancelar el trabajo para que no abra tarde."
                : failure + " Windows no permitió cancelar el trabajo: el cajón PUEDE ABRIR TARDE. Revise la cola.");
    }

    /// <summary>
    /// Runs the document's calls: the result is null when every call returned true, and
    /// the spooler's own words when one did not. <paramref name="pageOpen"/> and
    /// <paramref name="documentOpen"/> are reported back through the reference flags so
    /// <see cref="WriteAll"/>'s cleanup can end what the write loop left open.
    /// </summary>
    private static string? CloseAndReport(IRawPrintDocument document, byte[] command, CancellationToken token, ref bool pageOpen, ref bool documentOpen)
    {
        // Nothing has been written yet, but the started document still gets cancelled and ended by
        // WriteAll.
        if (!document.StartPage())
        {
            return document.LastError("iniciar la página");
        }

        pageOpen = true;

        // Revoked between the start of the page and the write: write nothing.
        if (token.IsCancellationRequested)
        {
            return RevokedBeforeWrite;
        }

        if (!document.Write(command, out var written))
        {
            return document.LastError("escribir");
        }

        // A short write sends a partial command, which is treated as a failure rather than
        // retried.
        if (written != command.Length)
        {
            return "La cola no aceptó el comando completo.";
        }

        // Cleared before the call, so a failed EndPage is not ended a second time.
        pageOpen = false;
        if (!document.EndPage())
        {
            return document.LastError("cerrar la página");
        }

        // Cleared before the call for the same reason; EndDocument is never called twice.
        documentOpen = false;
        if (!document.EndDocument())
        {
            return document.LastError("cerrar el documento");
        }

        return null;
    }
}

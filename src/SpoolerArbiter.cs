namespace ZenvaLix.Desktop;
/// <summary>
/// What the spooler says about a submitted drawer job while it is being waited on.
/// </summary>
/// <remarks>
/// Only <see cref="Gone"/> ends the wait successfully. An unreadable job
/// (<see cref="Unknown"/>) is not taken as printed.
/// </remarks>
public enum SpoolerJobState
{
    /// <summary>
    /// The only state that ends the wait without an error.
    /// </summary>
    Gone,
    Queued,
    /// <summary>
    /// Treated like a timeout: the job is cancelled at once and the wait fails.
    /// </summary>
    Unknown,
}

/// <summary>
/// Hands out the cancellation token for pending drawer openings and revokes them all at once.
/// </summary>
public sealed class PulseGeneration
{
    /// <summary>
    /// Replaced, never reset, so a token once cancelled stays cancelled for whoever holds it.
    /// </summary>
    private CancellationTokenSource _current = new();

    /// <summary>The token of the current generation; it is cancelled when a new one starts.</summary>
    public CancellationToken Token => _current.Token;

    /// <summary>Cancels every opening that holds the current token and starts a new generation.</summary>
    public void CancelPending()
    {
        // The new source is installed before the old one is cancelled, so anything reading Token
        // during cancellation already gets the new generation.
        var previous = _current;
        _current = new();
        // The old source is not disposed here.
        previous.Cancel();
    }
}

/// <summary>
/// The calls on one RAW spooler document that the write loop makes, as an interface so
/// the loop can be tested without a printer.
/// </summary>
public interface IRawPrintDocument
{
    /// <summary>Starts a page on the queue.</summary>
    bool StartPage();

    /// <summary>Writes <paramref name="data"/> and reports how many bytes the queue took.</summary>
    bool Write(byte[] data, out int written);

    /// <summary>Ends the page.</summary>
    bool EndPage();

    /// <summary>Ends the document.</summary>
    bool EndDocument();

    /// <summary>Asks the spooler to delete the job.</summary>
    bool Cancel();

    /// <summary>The spooler's own words for a step that failed, read right after the call.</summary>
    string LastError(string step);
}

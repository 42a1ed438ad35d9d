namespace ZenvaLix.Desktop;

/// <summary>The drawer command was not sent to the printer at all.</summary>
public sealed class PulseNotSentException : InvalidOperationException
{
    /// <summary>
    /// Thrown only when nothing reached the printer, so callers can tell it apart from a plain
    /// InvalidOperationException, where a late opening is still possible.
    /// </summary>
    public PulseNotSentException(string message)
        : base(message)
    {
    }
}

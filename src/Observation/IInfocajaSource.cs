/*
 * Contract for a source that returns one observation batch per asynchronous read.
 */
namespace ZenvaLix.Desktop.Observation;

public interface IInfocajaSource
{
    string ModeLabel { get; }
    bool IsReadOnly { get; }
    Task<ReadBatch> ReadBatchAsync(CancellationToken cancellationToken);
}

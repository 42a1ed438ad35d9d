/*
 * Serves five fixed demo table snapshots, one more per read, after a first empty baseline batch,
 * with made-up timestamps spaced 1200 ms apart. The constructor builds the scenario list once.
 * ReadBatchAsync then advances the `_batches` and `_delivered` counters, which persist across
 * calls. After every scenario has been delivered, each later read returns the full list again.
 */
namespace ZenvaLix.Desktop.Observation;

/// <summary>Datos ficticios finitos. No usa SQL ni credenciales.</summary>
public sealed class DemoInfocajaSource : IInfocajaSource
{
    public DemoInfocajaSource()
    {
        // Materialized once, so every batch hands out the same snapshot instances, whose
        // timestamps were fixed at construction.
        _scenarios = BuildScenarios().ToArray();
    }

    public string ModeLabel => "Demostración";
    public bool IsReadOnly => true;
    /// <summary>
    /// Counts down from 5 to 0 as scenarios are delivered, and drives both branches in
    /// ReadBatchAsync.
    /// </summary>
    public int Remaining => _scenarios.Count - _delivered;

    public Task<ReadBatch> ReadBatchAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The counter rises on every call, including the baseline call. The first batch completes
        // 1200 ms after construction and the third at 3600 ms, each starting 100 ms earlier.
        var completed = _startedAt.AddMilliseconds(++_batches * 1200);
        var start = completed.AddMilliseconds(-100);
        // The first call returns an empty batch as a baseline before any scenario appears.
        if (!_baselineDelivered && Remaining > 0)
        {
            _baselineDelivered = true;
            return Task.FromResult(new ReadBatch(Array.Empty<MesaSnapshot>(), start, completed, true, Array.Empty<int>()));
        }
        if (Remaining == 0)
            return Task.FromResult(new ReadBatch(_scenarios, start, completed, true, Array.Empty<int>()));
        _delivered++;
        // Batches are cumulative: the third call, which is the second non-baseline call, returns
        // scenarios 1001 and 1002.
        var snapshots = _scenarios.Take(_delivered).ToArray();
        return Task.FromResult(new ReadBatch(snapshots, start, completed, true, Array.Empty<int>()));
    }

    private static IEnumerable<MesaSnapshot> BuildScenarios()
    {
        yield return Snapshot(1001, 1, 50, Payment(1, true, false, 50, 1));
        yield return Snapshot(1002, 2, 35, Payment(2, false, true, 35, 1));
        yield return Snapshot(1003, 3, 55, Payment(3, true, false, 20, 1), Payment(4, false, true, 35, 1));
        yield return Snapshot(1004, 4, 0m, Payment(5, true, false, -10, 1));
        yield return Snapshot(1005, 5, 40, Payment(6, true, false, 15, 1), Payment(7, true, false, 25, 2));
    }
    private static PaymentLine Payment(int id, bool cash, bool card, decimal amount, int? caja) =>
        new(id, cash ? 1 : 2, cash, card, amount, 0m, amount, 0m, caja, cash ? "Efectivo" : "Tarjeta");
    private static MesaSnapshot Snapshot(int id, int cheque, decimal total, params PaymentLine[] payments) =>
        new(id, cheque, 2, total, 1, DateTime.Now.AddMinutes(-10), DateTime.Now.AddMinutes(-2), payments);

    private readonly IReadOnlyList<MesaSnapshot> _scenarios;
    private readonly DateTime _startedAt = DateTime.Now;
    private int _delivered;
    private int _batches;
    private bool _baselineDelivered;
}

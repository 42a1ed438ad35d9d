using ZenvaLix.Desktop.Observation;

namespace ZenvaLix.Desktop.Tests;

public class ObservationTests : IDisposable
{
    private static readonly DateTime T0 = new(2024, 5, 1, 12, 0, 0);
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "zl-obs-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    private string StatePath => Path.Combine(_dir, "state.json");

    private static PaymentLine Cash(int id, decimal amount, int? caja = 1) => new(id, 1, true, false, amount, 0m, amount, 0m, caja, "Efectivo");
    private static PaymentLine Card(int id, decimal amount) => new(id, 2, false, true, amount, 0m, amount, 0m, 1, "Tarjeta");

    private static MesaSnapshot Mesa(int id, int status, params PaymentLine[] payments)
        => new(id, id, status, payments.Sum(p => p.Monto), 1, null, status == 2 ? T0 : null, payments);

    // A consistent batch whose read ends `at` seconds after T0 and took 100 ms.
    private static ReadBatch Batch(double at, params MesaSnapshot[] mesas)
        => new(mesas, T0.AddSeconds(at - 0.1), T0.AddSeconds(at), true, []);

    private static (int, ObservationKind)[] Kinds(IEnumerable<ObservationEvent> events) => events.Select(e => (e.IdMesa, e.Kind)).ToArray();

    [Fact]
    public async Task DemoJobReportsEachScenarioOnceThenStops()
    {
        var events = new List<ObservationEvent>();
        var five = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var runner = new ObservationRunner(new DemoInfocajaSource(), new ObservationDetector(null, 0, 0, 0d));
        runner.EventRecorded += e => { lock (events) { events.Add(e); if (events.Count == 5) five.TrySetResult(true); } };

        runner.Start(TimeSpan.FromMilliseconds(20));
        Assert.Same(five.Task, await Task.WhenAny(five.Task, Task.Delay(TimeSpan.FromSeconds(15))));
        // Let the loop repeat the full, unchanged set a few times: nothing new may be reported.
        await Task.Delay(150);
        await runner.StopAsync();

        Assert.Equal(ObservationState.Detenido, runner.State);
        lock (events)
        {
            Assert.Equal(new[] { ObservationKind.Efectivo, ObservationKind.Tarjeta, ObservationKind.Mixto, ObservationKind.Devolucion, ObservationKind.Ambiguo },
                events.Select(e => e.Kind).ToArray());
            Assert.Equal(new[] { 1001, 1002, 1003, 1004, 1005 }, events.Select(e => e.IdMesa).ToArray());
            Assert.All(events, e => { Assert.Equal("Demostración", e.Mode); Assert.False(e.PulseEligible); });
        }
    }

    [Fact]
    public void BillPaidWhileProgramWasDownIsOnlyRecordedAfterRestart()
    {
        var before = new ObservationDetector(StatePath);
        Assert.Empty(before.Process(Batch(0, Mesa(1, 1))));
        Assert.Equal("REFERENCIA_INICIAL", before.LastStatus);

        // Restart 60 s later; without the restart pass this would be reported (as a gap).
        var after = new ObservationDetector(StatePath);
        Assert.Empty(after.Process(Batch(60, Mesa(1, 2, Cash(1, 50)), Mesa(2, 2, Cash(2, 30)))));
        Assert.Equal("REFERENCIA_TRAS_REINICIO", after.LastStatus);
        Assert.Empty(after.Process(Batch(62, Mesa(1, 2, Cash(1, 50)), Mesa(2, 2, Cash(2, 30)))));
        Assert.Null(after.LastStatus);
    }

    [Fact]
    public void InconsistentReadQuarantinesTableEvenAcrossRestart()
    {
        var detector = new ObservationDetector(StatePath);
        detector.Process(Batch(0));

        var inconsistent = new ReadBatch([Mesa(5, 2, Cash(1, 50)), Mesa(6, 1)], T0.AddSeconds(1.9), T0.AddSeconds(2), false, [5], "lecturas distintas");
        var first = Assert.Single(detector.Process(inconsistent));
        Assert.Equal((5, ObservationKind.AmbiguoLectura, "lecturas distintas"), (first.IdMesa, first.Kind, first.Detail));
        Assert.Equal("AMBIGUO_LECTURA", detector.LastStatus);

        // A later change is still quarantine, never a new payment; table 6 (not listed) is observed normally.
        Assert.Equal(new[] { (5, ObservationKind.AmbiguoLectura), (6, ObservationKind.Efectivo) },
            Kinds(detector.Process(Batch(4, Mesa(5, 2, Cash(1, 60)), Mesa(6, 2, Cash(2, 20))))));
        Assert.Empty(detector.Process(Batch(6, Mesa(5, 2, Cash(1, 60)), Mesa(6, 2, Cash(2, 20)))));

        // After a restart the table returns to its first fingerprint: that AmbiguoLectura was
        // already reported (SeenKeys from the state file), and it is not read as a refund.
        var restarted = new ObservationDetector(StatePath);
        Assert.Empty(restarted.Process(Batch(60, Mesa(5, 2, Cash(1, 50)), Mesa(6, 2, Cash(2, 20)))));
        Assert.Empty(restarted.Process(Batch(62, Mesa(5, 2, Cash(1, 50)), Mesa(6, 2, Cash(2, 20)))));
    }

    [Fact]
    public void ChangesToPaidBillsAreReportedAsTheirOwnKinds()
    {
        var detector = new ObservationDetector();
        detector.Process(Batch(0, Mesa(1, 1), Mesa(2, 1), Mesa(3, 1), Mesa(4, 1)));
        var paid = new[] { Mesa(1, 2, Cash(1, 50)), Mesa(2, 2, Cash(2, 50)), Mesa(3, 2, Cash(3, 50)), Mesa(4, 2, Cash(4, 50)) };
        Assert.All(detector.Process(Batch(2, paid)), e => Assert.Equal(ObservationKind.Efectivo, e.Kind));

        // 1: cash drops; 2: reopened; 3: cancelled; 4: disappears.
        var changed = detector.Process(Batch(4, Mesa(1, 2, Cash(1, 30)), Mesa(2, 1, Cash(2, 50)), Mesa(3, 3, Cash(3, 50))));
        Assert.Equal(new[] { (1, ObservationKind.Devolucion), (2, ObservationKind.Reapertura), (3, ObservationKind.Cancelacion), (4, ObservationKind.CuentaDesaparecida) },
            Kinds(changed));
        Assert.Equal(50m, changed[3].CashNet);

        // Paying the reopened bill again is a reconfirmation, not a new payment; the missing bill is not reported twice.
        Assert.Equal(new[] { (2, ObservationKind.Reapertura) },
            Kinds(detector.Process(Batch(6, Mesa(1, 2, Cash(1, 30)), Mesa(2, 2, Cash(2, 50)), Mesa(3, 3, Cash(3, 50))))));
    }

    [Theory]
    [InlineData(10d, 2d, ObservationKind.ReferenciaTardia)]
    [InlineData(0d, 40d, ObservationKind.ObservadoConGap)]
    [InlineData(0d, 12d, ObservationKind.ObservadoConRetraso)]
    public void LateOrSettlingPaymentIsNotPlainCash(double settleSeconds, double paidAt, ObservationKind expected)
    {
        var detector = new ObservationDetector(null, 1, 0, settleSeconds) { DeclarePulseEligibility = true };
        detector.Process(Batch(0, Mesa(1, 1)));
        var evt = Assert.Single(detector.Process(Batch(paidAt, Mesa(1, 2, Cash(1, 50)))));
        Assert.Equal(expected, evt.Kind);
        Assert.False(evt.PulseEligible);
    }

    [Theory]
    [InlineData(1d, 7d)]     // the read itself took 6 s
    [InlineData(-2.1, -2d)]  // the database clock went back past the previous poll
    public void ClockJumpDiscardsTheWholeBatch(double start, double end)
    {
        var detector = new ObservationDetector();
        detector.Process(Batch(0, Mesa(1, 1)));
        var odd = new ReadBatch([Mesa(1, 2, Cash(1, 50))], T0.AddSeconds(start), T0.AddSeconds(end), true, []);
        Assert.Empty(detector.Process(odd));
        Assert.Equal("RELOJ_INESPERADO", detector.LastStatus);
        // Nothing was saved, so the payment is still new on the next good read.
        Assert.Equal(ObservationKind.Efectivo, Assert.Single(detector.Process(Batch(2, Mesa(1, 2, Cash(1, 50))))).Kind);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void PulseEligibilityNeedsASavedState(bool saveWorks)
    {
        var path = StatePath;
        if (!saveWorks)
        {
            // A regular file where the state folder should be: CreateDirectory fails.
            Directory.CreateDirectory(_dir);
            var blocker = Path.Combine(_dir, "blocker");
            File.WriteAllText(blocker, "");
            path = Path.Combine(blocker, "sub", "state.json");
        }
        var detector = new ObservationDetector(path, 1, 0, 0d) { DeclarePulseEligibility = true };
        detector.Process(Batch(0, Mesa(1, 1), Mesa(2, 1)));
        var events = detector.Process(Batch(2, Mesa(1, 2, Cash(1, 50)), Mesa(2, 2, Cash(2, 20), Card(3, 10))));

        Assert.Equal(new[] { (1, ObservationKind.Efectivo), (2, ObservationKind.Mixto) }, Kinds(events));
        Assert.All(events, e => Assert.Equal(saveWorks, e.PulseEligible));
        Assert.Equal(saveWorks ? null : ObservationDetector.StatePersistFailed, detector.LastStatus);
        Assert.Equal(saveWorks, File.Exists(path));
    }

    [Fact]
    public void ComparerFlagsTablesThatDifferBetweenReads()
    {
        var same = ObservationBatchComparer.Compare(
            [Mesa(1, 2, Cash(1, 50), Card(2, 10))], [Mesa(1, 2, Card(2, 10), Cash(1, 50))], T0, T0.AddSeconds(1));
        Assert.True(same.Consistent);
        Assert.Empty(same.InconsistentIds);
        Assert.Null(same.InconsistencyReason);

        IReadOnlyList<MesaSnapshot> first = [Mesa(3, 1), Mesa(2, 2, Cash(1, 50)), Mesa(1, 1)];
        IReadOnlyList<MesaSnapshot> second = [Mesa(4, 1), Mesa(3, 1), Mesa(2, 2, Cash(1, 40))];
        var diff = ObservationBatchComparer.Compare(first, second, T0, T0.AddSeconds(1));
        Assert.False(diff.Consistent);
        Assert.Equal(new[] { 1, 2, 4 }, diff.InconsistentIds);
        Assert.False(string.IsNullOrEmpty(diff.InconsistencyReason));
        Assert.Same(first, diff.FirstPass);
        Assert.Same(second, diff.Snapshots);
        Assert.Equal((T0, T0.AddSeconds(1)), (diff.DbTimeStart, diff.DbTimeEnd));
    }

    [Theory]
    [InlineData(2, 0, 2)]
    [InlineData(2, 3, 16)]
    [InlineData(2, 5, 60)]
    public void BackoffDoublesPerFailureUpTo60Seconds(int intervalSeconds, int failures, int expectedSeconds)
        => Assert.Equal(TimeSpan.FromSeconds(expectedSeconds), ObservationRunner.NextDelay(TimeSpan.FromSeconds(intervalSeconds), failures));
}

namespace ZenvaLix.Desktop;

/// <summary>What Windows reported of a queue; Readable false when it could not be read.</summary>
public sealed record PrinterSnapshot(
    string Queue,
    bool Readable,
    bool Found,
    bool WorkOffline,
    int? DetectedErrorState,
    IReadOnlyList<PrintJobInfo> Jobs);

/// <summary>A job in the queue; Submitted is null when its time could not be read.</summary>
public sealed record PrintJobInfo(int JobId, DateTime? Submitted, string Status);

/// <summary>
/// Interpreta un <see cref="PrinterSnapshot"/> sin tocar Windows, para que la lógica
/// sea testable y para que la tienda entienda “sin confirmación” como un hecho sobre
/// el reporte, no como un fallo: si Windows dice que funciona el cajón abre igual.
/// </summary>
public static class PrinterHealthEvaluator
{
    // Valores de DetectedErrorState de Win32_Printer.
    private const int NoPaper = 4;
    private const int DoorOpen = 7;
    private const int PaperJam = 8;
    private const int Offline = 9;

    /// <summary>Antigüedad a partir de la cual un trabajo en cola se considera atascado; el spooler suele retenerlos pocos segundos.</summary>
    public static readonly TimeSpan StuckAfter = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Takes the current time as a parameter so job age can be tested without the clock; a job
    /// submitted 31 seconds before now is stuck.
    /// </summary>
    public static PrinterHealth Evaluate(PrinterSnapshot snapshot, DateTime now)
    {
        if (!snapshot.Readable)
            return PrinterHealth.Unknown;
        // A missing queue is reported as known and blocked, so routing treats it like a queue that
        // cannot deliver.
        if (!snapshot.Found)
            return new PrinterHealth(true, true, new[] { $"Windows no encuentra la impresora {snapshot.Queue}." });

        var problems = new List<string>();
        var blocked = false;
        // Either the WorkOffline flag or the Offline error state alone is enough to block the
        // queue.
        if (snapshot.WorkOffline || snapshot.DetectedErrorState == Offline)
        {
            blocked = true;
            problems.Add("La impresora está sin conexión.");
        }

        // A job with no readable submit time counts as stuck, since its age cannot prove it will
        // clear; a status containing Error, Offline or Paused counts at any age.
        var stuck = snapshot.Jobs.Count(j => j.Submitted is not { } s
            || now - s > StuckAfter
            || j.Status.Contains("Error", StringComparison.OrdinalIgnoreCase)
            || j.Status.Contains("Offline", StringComparison.OrdinalIgnoreCase)
            || j.Status.Contains("Paused", StringComparison.OrdinalIgnoreCase));
        if (stuck > 0)
        {
            blocked = true;
            problems.Add($"Hay {stuck} impresión(es) atorada(s) en la cola.");
        }

        // These states only add a warning and never set the queue as blocked, because a drawer may
        // still open with no paper, an open cover or a jam.
        switch (snapshot.DetectedErrorState)
        {
            case NoPaper:
                problems.Add("La impresora reporta falta de papel; según el modelo, puede no abrir.");
                break;
            case DoorOpen:
                problems.Add("La impresora reporta la tapa abierta; según el modelo, puede no abrir.");
                break;
            case PaperJam:
                problems.Add("La impresora reporta papel atascado; según el modelo, puede no abrir.");
                break;
        }

        return new PrinterHealth(true, blocked, problems);
    }
}

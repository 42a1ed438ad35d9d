/*
 * Runs a background polling loop that reads a batch from the source and passes it to the detector.
 * Each returned event is raised to listeners, and the detector's last status becomes a state and
 * message for them. Transient errors retry with doubling delays capped at 60 seconds, while an
 * ObservationPermanentException ends the loop. Start launches the loop and StopAsync cancels and
 * awaits it. Helpers here also build log and detector-state file names and convert SQL column
 * values.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZenvaLix.Desktop.Observation;

/// <summary>Todas las excepciones permanentes de configuración: el runner detiene la observación sin abrir el cajón.</summary>
public sealed class ObservationPermanentException : Exception
{
    public ObservationPermanentException(string message, Exception? inner = null) : base(message, inner) { }
}

public static class ObservationLabels
{
    /// <summary>
    /// One log file per mode and calendar day. For example, real=true gives observations-real-
    /// followed by the yyyyMMdd date and .jsonl.
    /// </summary>
    public static string LogFileName(bool real, DateTime day) => $"observations-{(real ? "real" : "demo")}-{day:yyyyMMdd}.jsonl";

    /// <summary>Estado persistente separado por servidor y base.</summary>
    public static string DetectorStateFileName(string server, string database)
    {
        // Trimming and uppercasing make the same server and database map to the same file despite
        // differences in case or surrounding spaces.
        var raw = $"{server.Trim()}|{database.Trim()}".ToUpperInvariant();
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
        // Only the first 12 hex characters (48 bits) of the SHA-256 hash are kept, lowercased, to
        // form the name.
        return $"detector-state-real-{hash[..12].ToLowerInvariant()}.json";
    }

    public static string EventCount(bool real, int count, bool autoPulse = false) => real
        ? $"Eventos: {count}  ·  SQL de solo lectura, {(autoPulse ? "apertura automática activa" : "sin pulsos")}"
        : $"Eventos: {count}  ·  Demostración, sin conexión SQL ni pulsos";
}

/// <summary>Referencia persistente por mesa que usa el detector.</summary>
public sealed class DetectorReference
{
    public int IdMesa { get; set; }
    public int Status { get; set; }
    public decimal CashNet { get; set; }
    public DateTime? HoraPago { get; set; }
    public string Fingerprint { get; set; } = "";
    public DateTime FirstObservedAt { get; set; }
    public DateTime LastObservedAt { get; set; }
    public string State { get; set; } = "";
}

public sealed class DetectorState
{
    public bool Initialized { get; set; }
    public DateTime? LastPoll { get; set; }
    public DateTime? ReferenceAt { get; set; }
    /// <summary>
    /// Keyed by IdMesa, so each mesa has at most one reference.
    /// </summary>
    public Dictionary<int, DetectorReference> References { get; set; } = new();
    public HashSet<string> SeenKeys { get; set; } = new();
}

public sealed class ObservationRunner : IDisposable
{
    private readonly IInfocajaSource _source;
    private readonly ObservationDetector _detector;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public event Action<ObservationEvent>? EventRecorded;
    public event Action<string>? StatusChanged;
    public event Action<ObservationState, string>? StateChanged;
    /// <summary>
    /// Invoked again each time PulseNote is read, so every status message carries the current pulse
    /// text.
    /// </summary>
    public Func<string> PulseStatus { get; init; } = () => "Sin pulsos.";

    public ObservationRunner(IInfocajaSource source, ObservationDetector? detector = null)
    {
        _source = source;
        _detector = detector ?? new ObservationDetector();
    }

    private string PulseNote => PulseStatus();

    public string ModeLabel => _source.ModeLabel;
    public bool IsReadOnly => _source.IsReadOnly;
    public ObservationState State { get; private set; }

    public void Start(TimeSpan interval)
    {
        // A second Start while running is ignored, including a different interval.
        if (_cts is not null) return;
        _cts = new CancellationTokenSource();
        SetState(ObservationState.CreandoLineaBase, "Creando línea base. No se abre el cajón con cuentas existentes.");
        // The loop runs on the thread pool, so EventRecorded, StatusChanged and StateChanged are
        // raised from that thread, not the caller's.
        _loop = Task.Run(() => LoopAsync(interval, _cts.Token));
    }

    public async Task StopAsync()
    {
        // Calling this without a running loop still reports the stopped state.
        if (_cts is null) { SetState(ObservationState.Detenido, "Observación detenida."); return; }
        _cts.Cancel();
        if (_loop is not null) {
            // Awaiting the loop ensures no more events are raised after StopAsync returns. The
            // loop normally exits by break, so cancellation rarely surfaces here.
            try { await _loop; } catch (OperationCanceledException) { }
        }
        _cts.Dispose(); _cts = null; _loop = null;
        SetState(ObservationState.Detenido, "Observación detenida. " + PulseNote);
    }

    private const double MaxBackoffSeconds = 60;

    public static TimeSpan NextDelay(TimeSpan interval, int consecutiveFailures)
    {
        if (consecutiveFailures <= 0) return interval;
        // Example with a 5 s interval: 1 failure gives 10 s, 2 gives 20 s, 3 gives 40 s, and 4
        // gives 80 s capped to 60 s. Limiting the exponent to 10 keeps the product bounded.
        return TimeSpan.FromSeconds(Math.Min(interval.TotalSeconds * Math.Pow(2, Math.Min(consecutiveFailures, 10)), MaxBackoffSeconds));
    }

    private async Task LoopAsync(TimeSpan interval, CancellationToken token)
    {
        var failures = 0;
        while (!token.IsCancellationRequested) {
            try {
                var batch = await _source.ReadBatchAsync(token);
                foreach (var evt in _detector.Process(batch, _source.ModeLabel))
                    EventRecorded?.Invoke(evt);
                // Checks run in priority order, so a failed state save is reported even if another
                // status could also apply.
                if (_detector.LastStatus == ObservationDetector.StatePersistFailed)
                    SetState(ObservationState.EstadoNoGuardado, "No se pudo guardar el estado del agente en este equipo. Sigue leyendo, pero el cajón no abrirá solo.");
                else if (_detector.LastStatus == "AMBIGUO_LECTURA")
                    SetState(ObservationState.LecturaAmbigua, "Lectura ambigua en cuarentena. " + PulseNote);
                else if (_detector.LastStatus == "RELOJ_INESPERADO")
                    SetState(ObservationState.LecturaAmbigua, "Lectura lenta o reloj inesperado: se omitió este barrido. " + PulseNote);
                else if (_detector.LastStatus is "REFERENCIA_INICIAL" or "REFERENCIA_TRAS_REINICIO")
                    SetState(ObservationState.CreandoLineaBase, "Línea base creada. Observando en el siguiente ciclo. " + PulseNote);
                else SetState(ObservationState.Observando, "Observando en " + _source.ModeLabel + ". Solo lectura. " + PulseNote);
                // Resetting after a successful cycle brings the next delay back to the plain
                // interval.
                failures = 0;
            }
            catch (OperationCanceledException) { break; }
            catch (ObservationPermanentException exception) {
                // The loop ends without retrying, but _cts stays set, so Start does nothing until
                // StopAsync clears it.
                SetState(ObservationState.Detenido, "Detenido: " + exception.Message + ". No se reintenta para no bloquear el login. " + PulseNote);
                break;
            }
            catch (Exception exception) {
                // Any other exception counts as transient and raises the backoff for the next
                // delay.
                failures++;
                SetState(ObservationState.Desconectado, "Desconectado: " + exception.Message + " Se reintentará. " + PulseNote);
            }
            // The wait is cancellable too, so StopAsync does not have to wait out a long backoff.
            try { await Task.Delay(NextDelay(interval, failures), token); }
            catch (OperationCanceledException) { break; }
        }
    }

    private void SetState(ObservationState state, string message)
    {
        State = state;
        // Both events fire synchronously, StatusChanged first, on whichever thread called
        // SetState.
        StatusChanged?.Invoke(message);
        StateChanged?.Invoke(state, message);
    }

    /// <summary>
    /// Dispose cancels without awaiting the loop and sets State directly, raising no state events.
    /// </summary>
    public void Dispose() { _cts?.Cancel(); _cts?.Dispose(); _cts = null; State = ObservationState.Detenido; }
}

public static class SqlValue
{
    /// <summary>
    /// Null and DBNull map to defaults (0, null, false or empty text). Other values go through
    /// Convert, which throws if they cannot be converted.
    /// </summary>
    public static int ToInt(object? value) => value is null or DBNull ? 0 : Convert.ToInt32(value);
    public static int? ToNullableInt(object? value) => value is null or DBNull ? null : Convert.ToInt32(value);
    public static decimal ToDecimal(object? value) => value is null or DBNull ? 0m : Convert.ToDecimal(value);
    public static bool ToBool(object? value) => value is not null and not DBNull && Convert.ToBoolean(value);
    public static DateTime? ToNullableDateTime(object? value) => value is null or DBNull ? null : Convert.ToDateTime(value);
    public static string ToText(object? value) => value is null or DBNull ? "" : Convert.ToString(value) ?? "";
}

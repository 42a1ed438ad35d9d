using ZenvaLix.Desktop.Observation;

namespace ZenvaLix.Desktop;

/// <summary>Qué pasó con un pulso, de forma que la pantalla y el registro digan lo mismo.</summary>
public sealed record PulseResult(PulseOutcome Outcome, string Message)
{
    /// <summary>Entregado a la impresora: prueba de recepción local, no de apertura.</summary>
    public bool Sent => Outcome == PulseOutcome.Delivered;
}

/// <summary>
/// El secretario de la apertura. Único dueño del transporte y del registro: la vigilancia y el
/// botón de prueba de la pantalla pasan solo por aquí, así que el cooldown común y el rastro no
/// dependen de qué tecla se tocó.
/// <para>
/// Lo que garantiza: se decide la ruta con el estado vigente de la impresora; se respeta un
/// solo intento a la vez; dos pulsos seguidos no pasan (3 segundos); y queda un renglón en el
/// registro, abierto o no, para que al día siguiente se sepa si se intentó y qué se vio.
/// </para>
/// </summary>
public sealed class DrawerPulseService
{
    private const string CancelledMessage = "No se envió el pulso: la apertura automática se detuvo antes de enviarlo.";
    private const string AlreadyProcessedMessage = "Este cobro ya se procesó; no se envió otra vez.";

    private static readonly TimeSpan DefaultCooldown = TimeSpan.FromSeconds(3);

    // El estado de la impresora nunca bloquea el pulso más allá de un límite propio.
    private static readonly TimeSpan HealthTimeout = TimeSpan.FromSeconds(3);

    // Para el archivo de eventos procesados.
    private static readonly System.Text.Json.JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly IDrawerTransport _transport;
    private readonly string _directory; // %LOCALAPPDATA%\ZenvaLix por omisión
    private readonly TimeSpan _cooldown;
    private readonly IPrinterHealthSource? _health;
    private readonly Func<DateTime> _clock;

    // Un intento a la vez.
    private readonly SemaphoreSlim _gate = new(1, 1);
    private DateTime _lastSent = DateTime.MinValue;

    public DrawerPulseService(IDrawerTransport? transport = null, string? directory = null, TimeSpan? cooldown = null,
        Func<DateTime>? clock = null, IPrinterHealthSource? health = null)
    {
        _health = health;
        _transport = transport ?? new DrawerTransport();
        _directory = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenvaLix");
        _cooldown = cooldown ?? DefaultCooldown;
        _clock = clock ?? (() => DateTime.Now);
    }

    /// <summary>El botón «Probar apertura del cajón». No depende del interruptor AutoEnabled ni del modo real.</summary>
    public Task<PulseResult> SendManualAsync(PulseConfig config, CancellationToken token = default)
        => SendAsync("manual", config, null, null, token);

    /// <summary>
    /// Lo que llama la vigilancia: sólo lo que la <see cref="PulsePolicy"/> autoriza, de uno en
    /// uno y con su clave de evento para no repetirse tras un reinicio.
    /// </summary>
    public async Task<PulseResult?> HandleEventAsync(ObservationEvent evt, PulseConfig config, bool realMode, CancellationToken token = default)
    {
        var decision = PulsePolicy.Decide(evt, config, realMode);
        if (!decision.Send) return null;
        // The key joins table, kind and fingerprint; the same charge seen again after a restart
        // produces the same key and is caught by MarkProcessed.
        return await SendAsync("automatico", config, evt.IdMesa, $"{evt.IdMesa}|{evt.Kind}|{evt.Fingerprint}", token);
    }

    private async Task<PulseResult> SendAsync(string origin, PulseConfig config, int? idMesa, string? eventKey, CancellationToken token)
    {
        try
        {
            await _gate.WaitAsync(token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Cancelled while waiting for the gate: the gate was never taken, so this path must
            // return before the try whose finally releases it.
            return Finish(origin, config, idMesa, PulseOutcome.NotSent, CancelledMessage);
        }

        try
        {
            var command = config.Command;
            if (command is null)
                return new PulseResult(PulseOutcome.NotSent, "El comando no es válido; no se envió nada.");

            PrinterHealth health;
            try
            {
                health = _health is null || DrawerTransport.IsDirect(config.Target) // destino directo: no hay cola que mirar
                    ? PrinterHealth.NotApplicable
                    : await ReadHealthAsync(config.Target, token); // si no responde, Unknown en vez de inventar offline
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return Finish(origin, config, idMesa, PulseOutcome.NotSent, CancelledMessage);
            }
            if (token.IsCancellationRequested)
                return Finish(origin, config, idMesa, PulseOutcome.NotSent, CancelledMessage);

            // The last argument tells the route whether this is an automatic send; a manual test
            // passes a null key.
            var route = PulseRoute.Choose(config, health, eventKey is not null);
            var now = _clock();
            // The cooldown is shared by manual and automatic sends. Example: a pulse sent at
            // 10:00:00.0 blocks any other until 10:00:03.0 with the default 3 seconds.
            if (now - _lastSent < _cooldown)
                return Finish(origin, config, idMesa, PulseOutcome.NotSent,
                    "Omitido porque otra apertura salió hace menos de 3 segundos. Revise si el cajón sigue abierto.");
            if (route.Target is null)
                return Finish(origin, config, idMesa, PulseOutcome.NotSent, "No se envió el pulso: " + route.Reason);

            // The event is marked processed before the send, so a failed or indeterminate send is
            // not retried for the same key. If the log or the processed file cannot be written,
            // nothing is sent.
            try { if (eventKey is not null && !MarkProcessed(config.DestinationKey, eventKey)) return Finish(origin, config, idMesa, PulseOutcome.NotSent, AlreadyProcessedMessage); Audit(now, origin, config, idMesa, "intento por " + route.Target); }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { return new PulseResult(PulseOutcome.NotSent, "No se pudo escribir el registro de pulsos; no se envió nada."); }
            if (token.IsCancellationRequested) return Finish(origin, config, idMesa, PulseOutcome.NotSent, CancelledMessage);
            // This is set only after every refusal check, so refused or cancelled attempts do not
            // start the cooldown.
            _lastSent = now; // se reserva ANTES del envío: un envío que se cuelga no debe dar paso a un segundo pulso
            try
            {
                await _transport.SendAsync(route.Target, command, token);
            }
            catch (PulseNotSentException ex)
            {
                // The transport reports that nothing reached the printer, so the cashier may try
                // again.
                return Finish(origin, config, idMesa, PulseOutcome.NotSent, "No se envió el pulso: " + ex.Message);
            }
            catch (Exception ex)
            {
                // Any other failure may have happened after the bytes left, so it is reported as
                // indeterminate and not as not sent.
                return Finish(origin, config, idMesa, PulseOutcome.Indeterminate,
                    "Resultado indeterminado: el pulso pudo llegar o no. Revise el cajón y no lo repita sin revisar. " + ex.Message);
            }

            return Finish(origin, config, idMesa, PulseOutcome.Delivered,
                "Entregado a la impresora. Eso no prueba que el cajón se abrió: confírmelo a la vista.");
        }
        finally
        {
            // Released on every path after the gate was taken, including early returns and
            // exceptions.
            _gate.Release();
        }
    }

    private async Task<PrinterHealth> ReadHealthAsync(string target, CancellationToken token)
    {
        try
        {
            // WaitAsync ends the wait after HealthTimeout even when the source ignores the token;
            // the read itself may keep running.
            return await _health!.ReadAsync(target, token).WaitAsync(HealthTimeout, token);
        }
        // Sin respuesta a tiempo o con error: «no sé» es la respuesta, no un motivo para negar la apertura.
        catch (Exception ex) when (ex is not OperationCanceledException) { return PrinterHealth.Unknown; }
    }

    private PulseResult Finish(string origin, PulseConfig config, int? idMesa, PulseOutcome outcome, string message)
    {
        // A JSON serialization failure is not caught here and would reach the caller.
        try { Audit(_clock(), origin, config, idMesa, $"{outcome}: {message}"); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // El resultado del pulso es lo que importa: un renglón que no se pudo escribir no
            // cambia lo que se le dice al cajero.
        }
        return new PulseResult(outcome, message);
    }

    private void Audit(DateTime at, string origin, PulseConfig config, int? idMesa, string result)
    {
        Directory.CreateDirectory(_directory);
        // Each day goes to its own file, named from the event time. Example: 2 March 2025 gives
        // pulses-20250302.jsonl.
        var file = Path.Combine(_directory, $"pulses-{at:yyyyMMdd}.jsonl");
        var line = System.Text.Json.JsonSerializer.Serialize(new
        {
            at,
            origen = origin,
            destino = config.Target,
            protocolo = config.ProfileId,
            idMesa,
            resultado = result,
        });
        // Appending one JSON object per line keeps the earlier lines of the day intact.
        File.AppendAllText(file, line + Environment.NewLine);
    }

    /// <summary>
    /// Los eventos ya enviados a ese destino, para no repetir al reiniciar la aplicación.
    /// Devuelve <c>false</c> si ya estaba.
    /// </summary>
    private bool MarkProcessed(string destinationKey, string key)
    {
        // Without a destination there is no file to check, so this throws an IOException, which
        // the caller turns into not sending.
        if (string.IsNullOrEmpty(destinationKey))
            throw new IOException("Sin destino no se puede controlar duplicados.");
        Directory.CreateDirectory(_directory);
        // The first 12 hex characters of the SHA-256 of the destination name the file, so each
        // destination keeps its own set and no raw path goes into the file name.
        var destinationHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(destinationKey)))
            .Substring(0, 12).ToLowerInvariant();
        var file = Path.Combine(_directory, "pulses-processed-" + destinationHash + ".json");
        // The exclusive lock file serializes the read, add and write across processes; a second
        // instance fails to open it with an IOException.
        using (new FileStream(file + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            HashSet<string> processed = File.Exists(file)
                ? System.Text.Json.JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(file)) ?? []
                : [];
            if (!processed.Add(key)) return false;
            // The set is written to a temporary file, flushed to disk and then moved over the real
            // file, so a crash leaves either the old set or the new one and never a half-written
            // file.
            var tmp = file + ".tmp";
            using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(processed, Json));
                stream.Flush(true);
            }
            File.Move(tmp, file, overwrite: true);
            return true;
        }
    }
}

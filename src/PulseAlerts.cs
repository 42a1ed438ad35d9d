using ZenvaLix.Desktop.Observation;

namespace ZenvaLix.Desktop;

/// <summary>
/// Un aviso que el operador debe ver: Ctrl+P y la caja están abiertos y ve la ventana,
/// así que hay que contarle que el cajón no abrió o que no se le pudo revisar la salud de
/// la impresora. <c>Key</c> identifica el suceso para avisarlo una sola vez.
/// </summary>
public sealed record PulseAlert(string Key, PulseAlertLevel Level, string Title, string Message);

/// <summary>
/// Convierte la evaluación de un pulso automático, la salud de la impresora y el estado
/// del agente en avisos al operador. Distingue “el cajón no abrirá” de “no se pudo
/// revisar”.
/// </summary>
public static class PulseAlerts
{
    /// <summary>Una operación con pagos reales que no abrirá el cajón; <c>null</c> si no merece aviso.</summary>
    public static PulseAlert? ForEvent(ObservationEvent evt, PulseDecision decision, PulseResult? result)
    {
        // Sin pagos solo cuentan las ventas y las mixtas; una devolución nunca abre el
        // cajón ni se le cuenta.
        if (evt.CashNet <= 0 && evt.Kind is not (ObservationKind.Efectivo or ObservationKind.Mixto))
            return null;
        // Needed because a refund with a positive CashNet passes the first check.
        if (evt.Kind == ObservationKind.Devolucion)
            return null;

        // The key joins table, kind and fingerprint, as the pulse's event key does, so a later
        // payment on the same table gets its own notice.
        var key = $"cobro-{evt.IdMesa}|{evt.Kind}|{evt.Fingerprint}";
        if (result is null)
            return new PulseAlert(key, PulseAlertLevel.Warning,
                $"Cobro M-{evt.IdMesa}: el cajón no abrirá solo",
                "Motivo: " + decision.Reason + ". Ábralo a mano si corresponde.");

        // Only Delivered stays silent; Indeterminate and every other outcome alert as errors.
        return result.Outcome switch
        {
            PulseOutcome.Delivered => null,                    // feliz: nada que contar
            PulseOutcome.Indeterminate => new PulseAlert(key, PulseAlertLevel.Error,
                $"Cobro M-{evt.IdMesa}: no se sabe si abrió", result.Message),
            _ => new PulseAlert(key, PulseAlertLevel.Error,   // NotSent: no abrió
                $"Cobro M-{evt.IdMesa}: el cajón no abrió", result.Message),
        };
    }

    /// <summary>Salud de la impresora con problemas, con lo que los trabajos se quedarán atorados.</summary>
    public static PulseAlert? ForHealth(PrinterHealth health, string target)
    {
        // An unknown state gives no health notice here; the lack of a reading is reported through
        // the pulse route reason instead.
        if (!health.Known || health.Problems.Count == 0)
            return null;
        // El aviso de cola es una advertencia previa, no una pérdida confirmada del cajón;
        // si el cajón ya no abrió, lo dice el aviso del pulso con su resultado.
        return new PulseAlert("impresora-" + health.Summary,
            health.QueueBlocked ? PulseAlertLevel.Warning : PulseAlertLevel.Info,
            health.QueueBlocked ? target + ": el cajón puede no abrir" : "Revise " + target,
            health.Summary);
    }

    /// <summary>
    /// El agente dejó de leer o su estado no se pudo guardar; con Infocaja sin responder
    /// también dejan de quedar pulsos identificados.
    /// </summary>
    public static PulseAlert? ForObservation(ObservationState state, string message) => state switch
    {
        ObservationState.Detenido => new PulseAlert("lectura-detenida", PulseAlertLevel.Error,
            "El agente dejó de leer: el cajón no abrirá", message),
        ObservationState.Desconectado => new PulseAlert("lectura-desconectada", PulseAlertLevel.Error,
            "Sin conexión con Infocaja: el cajón no abrirá", message),
        ObservationState.EstadoNoGuardado => new PulseAlert("estado-no-guardado", PulseAlertLevel.Error,
            "No se pudo guardar el estado: el cajón no abrirá solo", message),
        _ => null,
    };
}

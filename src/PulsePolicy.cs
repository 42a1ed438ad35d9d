using ZenvaLix.Desktop.Observation;

namespace ZenvaLix.Desktop;

/// <summary>
/// La decisión de abrir el cajón, sin transporte ni disco. El resultado dice por qué, para que
/// quien lo use y el registro digan lo mismo sin tener que releer el código.
/// </summary>
public sealed record PulseDecision(bool Send, string Reason);

/// <summary>
/// Si un evento de cobro manda el pulso. Las reglas:
/// <list type="bullet">
/// <item>sólo con modo real y con el interruptor prendido, con caja y comando válidos, y sólo
/// con una prueba confirmada para esta impresora, comando, destino y caja;</item>
/// <item>sólo en un cobro o en uno mixto;</item>
/// <item>efectivo neto positivo, y todas las líneas en efectivo con monto positivo y de esta caja.</item>
/// </list>
/// Una línea sin caja registrada (<c>IdCajaQuePago == null</c>) no autoriza, igual que una de
/// otra caja.
/// </summary>
public static class PulsePolicy
{
    /// <param name="evt">El evento ya sintetizado.</param>
    /// <param name="config">El módulo de pulso de la unidad.</param>
    /// <param name="realMode">Hub en producción, no demostración (la compuerta del módulo).</param>
    public static PulseDecision Decide(ObservationEvent evt, PulseConfig config, bool realMode)
    {
        // Order matters only for the reason given: eligibility, mode, switch, command, till and
        // confirmation are checked before the event kind, so the first failing rule is the one
        // reported.
        if (!evt.PulseEligible) return new PulseDecision(false, "evento sin elegibilidad explícita");
        if (!realMode) return new PulseDecision(false, "modo demostración");
        if (!config.AutoEnabled) return new PulseDecision(false, "apertura automática apagada");
        if (config.Command is null) return new PulseDecision(false, "comando no válido");
        if (config.IdCaja <= 0) return new PulseDecision(false, "caja sin indicar");
        if (!config.Confirmed) return new PulseDecision(false, "sin prueba confirmada para esta impresora, comando, destino y caja");
        // Anything other than a charge or a mixed event stops here, whatever its cash amounts.
        if (evt.Kind is not (ObservationKind.Efectivo or ObservationKind.Mixto))
            return new PulseDecision(false, $"evento {evt.Kind}: no abre");
        if (evt.CashNet <= 0m) return new PulseDecision(false, "sin efectivo neto");

        var cash = evt.Payments.Where(p => p.EsEfectivo).ToList();
        // An empty cash list or any zero or negative cash line blocks the pulse, even when the net
        // cash is positive.
        if (cash.Count == 0 || cash.Any(p => p.Monto <= 0m))
            return new PulseDecision(false, "efectivo no claro");
        // A null till on a line never equals a positive IdCaja, so unattributed cash is refused
        // just like cash from another till.
        if (cash.Any(p => p.IdCajaQuePago != config.IdCaja))
            return new PulseDecision(false, $"efectivo de otra caja, no de la {config.IdCaja}");

        return new PulseDecision(true, "cobro en efectivo de esta caja");
    }
}

namespace ZenvaLix.Desktop;

/// <summary>Ruta de disparo para un pulso; <c>null</c> en <see cref="Target"/> significa que no hay ruta.</summary>
public sealed record PulseRouteChoice(string? Target, string? Reason);

/// <summary>
/// Qué ruta usar para el disparo y por qué. Cuando la cola no puede entregar y hay una
/// ruta directa confirmada para el modelo, el pulso se rutea por ella; si no, no hay ruta.
/// </summary>
public static class PulseRoute
{
    public static PulseRouteChoice Choose(PulseConfig config, PrinterHealth health, bool automatic = false)
    {
        // A target that is already direct never depends on the queue's health.
        if (DrawerTransport.IsDirect(config.Target))
            return new PulseRouteChoice(config.Target, Reason: null);

        // En el automático un estado desconocido no autoriza a tocar el cajón: el corte en
        // seco (COM4 borrado del sistema) liberó el puerto y Windows seguía "Received all
        // jobs", y la directa abrió el cajón sin cobro. El cajón queda como ruta manual.
        var blocked = !health.Known && automatic;

        // Una cola sin problemas reportados no decide nada: no sustituye una ruta directa
        // confirmada por hardware.
        if (!health.QueueBlocked && !blocked)
            return new PulseRouteChoice(config.Target, Reason: null);

        // A confirmed direct route replaces a queue that cannot deliver, or an unknown state in
        // automatic mode.
        if (config.DirectConfirmed)
            return new PulseRouteChoice(config.DirectTarget, Reason: null);

        // Reaching here means the queue is blocked or the health is unknown in automatic mode, and
        // no confirmed direct route exists, so no pulse is sent.
        var reason = blocked
            ? "no se pudo revisar el estado de la impresora."
            : "la cola no puede entregarlo: " + health.Summary;
        return new PulseRouteChoice(null, reason);
    }
}

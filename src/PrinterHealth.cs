namespace ZenvaLix.Desktop;

/// <summary>
/// Lo que Windows reporta de la impresora y si la cola la tiene detenida. Lo que
/// reporta Windows no siempre casa con lo que pasa en el papel (un cajón documentado como
/// no funcional en papel parcial o excepción puede abrir igual), así que la ruta
/// directa, cuando está confirmada para el modelo, gana sobre este reporte.
/// </summary>
public sealed record PrinterHealth(
    bool Known,
    bool QueueBlocked,
    IReadOnlyList<string> Problems)
{
    /// <summary>No se pudo leer el estado; no por eso la impresora está bien.</summary>
    public static readonly PrinterHealth Unknown = new(false, false, Array.Empty<string>());
    /// <summary>
    /// Known but with no problems and no blocked queue, so callers treat it as "nothing to report"
    /// rather than as an unreadable state.
    /// </summary>
    public static readonly PrinterHealth NotApplicable = new(true, false, Array.Empty<string>());

    /// <summary>
    /// Unknown is checked first so an unreadable state never reads as "no problems reported".
    /// </summary>
    public string Summary => !Known ? "Estado de la impresora desconocido."
        : Problems.Count == 0 ? "Sin problemas reportados por Windows."
        : string.Join(" ", Problems);
}

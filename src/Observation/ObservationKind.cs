/*
 * Lists thirteen observation categories; none has an explicit number, so each takes its
 * declaration position from zero.
 */
namespace ZenvaLix.Desktop.Observation;

public enum ObservationKind
{
    Efectivo,
    Tarjeta,
    Mixto,
    Devolucion,
    Ambiguo,
    AmbiguoLectura,
    Modificacion,
    Cancelacion,
    Reapertura,
    CuentaDesaparecida,
    ObservadoConGap,
    ObservadoConRetraso,
    ReferenciaTardia,
}

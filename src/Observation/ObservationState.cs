/*
 * Lists six observer states, numbered implicitly from zero in declaration order.
 */
namespace ZenvaLix.Desktop.Observation;

public enum ObservationState
{
    Detenido,
    CreandoLineaBase,
    Observando,
    Desconectado,
    LecturaAmbigua,
    EstadoNoGuardado,
}

namespace ZenvaLix.Desktop.Observation;

/// <summary>Metadatos de una observación de caja.</summary>
public sealed record ObservationEvent(
    DateTime ObservedAt,
    string Mode,
    int IdMesa,
    int NumCheque,
    ObservationKind Kind,
    decimal CashNet,
    decimal CardNet,
    int CashCajas,
    string Detail,
    IReadOnlyList<PaymentLine> Payments,
    bool PulseEligible = false,
    string Fingerprint = "");

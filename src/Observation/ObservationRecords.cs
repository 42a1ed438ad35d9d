namespace ZenvaLix.Desktop.Observation;

/// <summary>One row of Pagos joined with its FPagos flags.</summary>
public sealed record PaymentLine(
    int IdPago,
    int IdFPago,
    bool EsEfectivo,
    bool EsTarjeta,
    decimal Monto,
    decimal Propina,
    decimal MonedaOriginal,
    decimal CambioEnPesos,
    int? IdCajaQuePago,
    string NombreFPago);

/// <summary>One table of Mesas with its payments, as read in one pass.</summary>
public sealed record MesaSnapshot(
    int IdMesa,
    int NumCheque,
    int StatusMesa,
    decimal Total,
    int? IdCaja,
    DateTime? HoraCierre,
    DateTime? HoraPago,
    IReadOnlyList<PaymentLine> Payments);

/// <summary>
/// One poll: the second read, the database times around both reads, and the tables whose two
/// reads differed (FirstPass keeps the first read for them).
/// </summary>
public sealed record ReadBatch(
    IReadOnlyList<MesaSnapshot> Snapshots,
    DateTime DbTimeStart,
    DateTime DbTimeEnd,
    bool Consistent,
    IReadOnlyList<int> InconsistentIds,
    string? InconsistencyReason = null,
    IReadOnlyList<MesaSnapshot>? FirstPass = null);

/*
 * Compares two snapshot lists of mesas and builds a read batch from the second list. The batch is
 * marked consistent only when no mesa ID was added, removed, or changed in its payments, status or
 * payment time.
 */
namespace ZenvaLix.Desktop.Observation;

public static class ObservationBatchComparer
{
    public static ReadBatch Compare(IReadOnlyList<MesaSnapshot> first, IReadOnlyList<MesaSnapshot> second, DateTime dbTimeStart, DateTime dbTimeEnd)
    {
        // When an IdMesa appears more than once in a list, only its first snapshot is compared.
        var firstById = first.GroupBy(m => m.IdMesa).ToDictionary(g => g.Key, g => g.First());
        var secondById = second.GroupBy(m => m.IdMesa).ToDictionary(g => g.Key, g => g.First());
        // An ID counts as changed if it is present in just one list or if its fingerprints differ.
        // Sorting keeps the reported IDs in a stable order.
        var ids = firstById.Keys.Union(secondById.Keys).Where(id => !firstById.TryGetValue(id, out var a) || !secondById.TryGetValue(id, out var b) || Fingerprint(a) != Fingerprint(b)).OrderBy(id => id).ToArray();
        return new ReadBatch(second, dbTimeStart, dbTimeEnd, ids.Length == 0, ids, ids.Length == 0 ? null : "cambio observado entre la lectura de Mesas y Pagos", first);
    }

    public static string Fingerprint(MesaSnapshot mesa)
        => string.Join(";", mesa.Payments.OrderBy(p => p.IdPago).Select(p => $"{p.IdPago}:{p.IdFPago}:{p.EsEfectivo}:{p.EsTarjeta}:{p.Monto}:{p.Propina}:{p.MonedaOriginal}:{p.CambioEnPesos}:{p.IdCajaQuePago}"))
           + $"|{mesa.StatusMesa}|{mesa.HoraPago:o}";
}

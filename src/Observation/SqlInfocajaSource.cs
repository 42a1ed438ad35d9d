/*
 * Reads the Mesas table with its Pagos and FPagos rows over one connection. It takes the server
 * time, reads the full result twice, then takes the server time again. It passes both snapshot
 * lists and both timestamps to ObservationBatchComparer.Compare. SQL errors that SqlErrorPolicy
 * classes as permanent are rethrown as ObservationPermanentException. The constructor checks its
 * inputs and LocalServerPolicy before it builds a connection string.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace ZenvaLix.Desktop.Observation;

/// <summary>
/// Read-only boundary. Status/payment changes belong to POS/service code, never to an
/// observer.
/// </summary>
public sealed class SqlInfocajaSource : IInfocajaSource
{
    private readonly string _connectionString;
    private const int QueryTimeoutSeconds = 10;
    /// <summary>
    /// The LEFT JOINs keep a mesa with no payments as one row whose payment columns are null.
    /// ReadSnapshotsAsync reads columns by ordinal 0 to 16, so this column order must stay in step
    /// with it.
    /// </summary>
    private const string Query = """

SELECT m.IdMesa, m.NumCheque, m.StatusMesa, m.Total, m.IdCaja,
       m.HoraCierre, m.HoraPago,
       p.IdPago, p.IdFPago, f.EsEfectivo, f.EsTarjeta,
       p.Monto, p.Propina, p.MonedaOriginal, p.CambioEnPesos,
       p.IdCajaQuePago, f.NombreFPago
FROM dbo.Mesas m
LEFT JOIN dbo.Pagos p ON p.IdMesa = m.IdMesa
LEFT JOIN dbo.FPagos f ON f.IdFPago = p.IdFPago
WHERE m.StatusMesa IN (0, 1, 2, 3, 4, 5)
ORDER BY m.IdMesa, p.IdPago;
""";
    /// <summary>
    /// Runs once per connection before the reads. A lock wait longer than 2000 ms fails the
    /// statement instead of blocking, and the low deadlock priority makes this session the
    /// preferred victim.
    /// </summary>
    private const string SessionSetup = """

SET TRANSACTION ISOLATION LEVEL READ COMMITTED;
SET LOCK_TIMEOUT 2000;
SET DEADLOCK_PRIORITY LOW;
""";

    /// <summary>
    /// TOP (0) checks the same column list without returning rows. This only works while Query
    /// contains the exact text "SELECT m.IdMesa".
    /// </summary>
    public static string SchemaCheckQuery { get; } = Query.Replace("SELECT m.IdMesa", "SELECT TOP (0) m.IdMesa");

    public string ModeLabel => "Conexión real (solo lectura)";
    public bool IsReadOnly => true;

    /// <summary>
    /// The server is checked for blank before the locality policy, and every check throws before
    /// any connection string exists.
    /// </summary>
    public SqlInfocajaSource(string server, string database, string user, string password)
    {
        if (string.IsNullOrWhiteSpace(server)) throw new ArgumentException("Servidor requerido.", nameof(server));
        if (!LocalServerPolicy.IsLocal(server)) throw new InvalidOperationException("Solo se permiten servidores SQL de esta máquina o de la red privada.");
        if (string.IsNullOrWhiteSpace(database)) throw new ArgumentException("Base requerida.", nameof(database));
        if (string.IsNullOrWhiteSpace(user)) throw new ArgumentException("Usuario requerido.", nameof(user));
        if (string.IsNullOrWhiteSpace(password)) throw new ArgumentException("Contraseña requerida.", nameof(password));
        _connectionString = SqlConnectionFactory.ForSqlLogin(server, database, user, password, "ZenvaLix-Observation", QueryTimeoutSeconds);
    }

    public async Task<ReadBatch> ReadBatchAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync(cancellationToken);
            // Session settings must run before the reads so that both snapshot queries on this
            // connection use them.
            using (var setup = new SqlCommand(SessionSetup, conn) { CommandTimeout = QueryTimeoutSeconds }) await setup.ExecuteNonQueryAsync(cancellationToken);
            // The start and end server timestamps bracket both reads, so the comparer knows the
            // window in which they happened.
            var start = await GetTimeAsync(conn, cancellationToken);
            var first = await ReadSnapshotsAsync(conn, cancellationToken);
            var second = await ReadSnapshotsAsync(conn, cancellationToken);
            var end = await GetTimeAsync(conn, cancellationToken);
            return ObservationBatchComparer.Compare(first, second, start, end);
        }
        catch (SqlException ex) when (SqlErrorPolicy.IsPermanent(ex.Number))
        {
            throw new ObservationPermanentException(SqlErrorPolicy.Describe(ex.Number), ex);
        }
    }

    private static async Task<DateTime> GetTimeAsync(SqlConnection conn, CancellationToken token)
    {
        using var cmd = new SqlCommand("SELECT GETDATE();", conn) { CommandTimeout = QueryTimeoutSeconds };
        var result = await cmd.ExecuteScalarAsync(token);
        // A null scalar falls back to DateTime.MinValue.
        return (DateTime)(result ?? DateTime.MinValue);
    }

    private static async Task<IReadOnlyList<MesaSnapshot>> ReadSnapshotsAsync(SqlConnection conn, CancellationToken token)
    {
        // Groups rows by IdMesa. The tuple holds that mesa's fields from its first row plus a list
        // of its payments.
        var byMesa = new Dictionary<int, (int Sequence, int StatusMesa, decimal Total, int? IdCaja, DateTime? ClosedAt, DateTime? PaymentAt, List<PaymentLine> Payments)>();
        using var cmd = new SqlCommand(Query, conn);
        cmd.CommandTimeout = QueryTimeoutSeconds;
        using var reader = await cmd.ExecuteReaderAsync(token);
        while (await reader.ReadAsync(token))
        {
            var idMesa = SqlValue.ToInt(reader.GetValue(0));
            // Mesa fields come only from the first row seen for an IdMesa. Later rows only add
            // payments. For example, mesa 7 with two payments gives two rows: the first creates
            // the entry with payment 1, and the second appends payment 2.
            if (!byMesa.TryGetValue(idMesa, out var acc))
            {
                // The tuple is a value copy, but its List is shared by reference. So Payments.Add
                // on acc changes the list stored in the dictionary.
                acc = (SqlValue.ToInt(reader.GetValue(1)), SqlValue.ToInt(reader.GetValue(2)), SqlValue.ToDecimal(reader.GetValue(3)),
                    SqlValue.ToNullableInt(reader.GetValue(4)), SqlValue.ToNullableDateTime(reader.GetValue(5)), SqlValue.ToNullableDateTime(reader.GetValue(6)), []);
                byMesa[idMesa] = acc;
            }
            // A null IdPago means the join found no payment. The mesa is kept with an empty
            // payment list.
            if (!reader.IsDBNull(7))
            {
                acc.Payments.Add(new(SqlValue.ToInt(reader.GetValue(7)), SqlValue.ToInt(reader.GetValue(8)), SqlValue.ToBool(reader.GetValue(9)),
                    SqlValue.ToBool(reader.GetValue(10)), SqlValue.ToDecimal(reader.GetValue(11)), SqlValue.ToDecimal(reader.GetValue(12)),
                    SqlValue.ToDecimal(reader.GetValue(13)), SqlValue.ToDecimal(reader.GetValue(14)), SqlValue.ToNullableInt(reader.GetValue(15)),
                    SqlValue.ToText(reader.GetValue(16))));
            }
        }
        // Sequence comes from NumCheque. No sorting is applied here.
        return byMesa.Select(kv => new MesaSnapshot(kv.Key, kv.Value.Sequence, kv.Value.StatusMesa, kv.Value.Total, kv.Value.IdCaja, kv.Value.ClosedAt, kv.Value.PaymentAt, kv.Value.Payments)).ToList();
    }
}

using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace ZenvaLix.Desktop;

public sealed record PanelCredential(string Login, string Password, string Server, string Database, int? UnitId = null);
public sealed record ArcEnrollmentTarget(string Server, string Database, string MachineName);

// Un código canjeado a otro servidor/base no se usa, y una credencial guardada antes NO puede
// servir si este enrolamiento apunta a otro sitio o usuario.
public sealed record ArcEnrollmentResult(
    bool Ok, string Message, string? Login = null, string? Server = null, string? Database = null, int? UnitId = null);

public static class SqlEndpoint
{
    // localhost y el nombre de esta estación son el MISMO host visto de dos maneras: el panel autoriza a
    // "localhost" y el técnico suele escribir el nombre de la máquina. Comparar strings crudos hacía que
    // el canje sirviera y después la app rechazara la credencial por "servidor distinto".
    private static readonly string[] LoopbackAliases = [".", "(local)", "localhost", "127.0.0.1", "::1"];

    /// <summary>
    /// Blank or null on either side is never a match, even when both are blank.
    /// </summary>
    public static bool SameServer(string? a, string? b, string? machineName)
        => !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
           && Key(a, machineName) == Key(b, machineName);

    public static bool SameDatabase(string? a, string? b)
        => !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
           && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    // `HOST[\INSTANCIA][,PUERTO]`. Sin puerto y contra la instancia por defecto son el mismo destino:
    // SQL Server escucha el 1433 tanto implícitamente como en la instancia fija.
    private static string Key(string server, string? machineName)
    {
        var s = server.Trim();
        var port = "";
        var comma = s.LastIndexOf(',');
        // The comma is located before the backslash split so a port is separated from the
        // instance. "host\inst,1500" yields port "1500", instance "inst".
        if (comma >= 0) { port = s[(comma + 1)..].Trim(); s = s[..comma]; }
        var instance = "";
        var slash = s.IndexOf('\\');
        if (slash >= 0) { instance = s[(slash + 1)..].Trim(); s = s[..slash]; }
        var host = s.Trim();
        // Loopback aliases and this machine's own name collapse to one host token, so "localhost"
        // and the station name compare equal.
        if (LoopbackAliases.Contains(host, StringComparer.OrdinalIgnoreCase)
            || string.Equals(host, machineName?.Trim(), StringComparison.OrdinalIgnoreCase))
            host = "<esta-maquina>";
        if (string.Equals(instance, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase))
            instance = "";
        // Port 1433 is dropped only when no named instance remains. "localhost,1433" and
        // "PC\MSSQLSERVER" on machine PC both key to "<ESTA-MAQUINA>||".
        if (instance.Length == 0 && port == "1433") port = "";
        return $"{host}|{instance}|{port}".ToUpperInvariant();
    }
}

// Qué dice de un enrolamiento una credencial GUARDADA que ya no coincide con el destino que pide este
// enrolamiento (`null` si encaja).
public static class ArcEnrollmentBinding
{
    public static string? Mismatch(StoredCredential credential, string server, string database, string login, string machineName)
    {
        // All three of server, database and login must match. The login check trims only the
        // requested side, and ignores case.
        if (SqlEndpoint.SameServer(credential.Server, server, machineName)
            && SqlEndpoint.SameDatabase(credential.Database, database)
            && string.Equals(credential.Login, login.Trim(), StringComparison.OrdinalIgnoreCase))
            return null;
        return $"La credencial guardada es de {credential.Login} en {credential.Server} / {credential.Database}"
            + (credential.UnitId is null ? "" : $", unidad {credential.UnitId}") + ". "
            + "No se usará con otro destino.";
    }
}

public sealed class ArcPanelClient
{
    public static readonly Uri DefaultEndpoint = new("https://panel.example/api/cajon/credencial");
    private readonly HttpMessageHandler _handler;
    private readonly Uri _endpoint;

    public ArcPanelClient(HttpMessageHandler? handler = null, Uri? endpoint = null)
    {
        // Loopback endpoints may use plain HTTP; any other scheme must be HTTPS or construction
        // throws.
        _endpoint = endpoint ?? DefaultEndpoint;
        // El panel viaja por HTTPS o no se llama: una credencial no se espera por un canal claro.
        if (_endpoint.Scheme != Uri.UriSchemeHttps && !_endpoint.IsLoopback)
            throw new ArgumentException("El panel solo se contacta por HTTPS.", nameof(endpoint));
        // Redirects are not followed here, so a 3xx response reaches the check below instead of
        // resending the code elsewhere.
        _handler = handler ?? new HttpClientHandler { AllowAutoRedirect = false };
    }

    public async Task<(PanelCredential? Credential, string? Error)> RedeemAsync(
        string code, string machineName, CancellationToken cancellationToken = default)
    {
        // The handler is kept open because it belongs to this instance and is reused on every
        // redeem call.
        using var client = new HttpClient(_handler, disposeHandler: false)
        {
            Timeout = TimeSpan.FromSeconds(20),
        };
        using var response = await client.PostAsJsonAsync(
            _endpoint, new { codigo = code, maquina = machineName }, cancellationToken);

        if ((int)response.StatusCode is >= 300 and < 400)
            return (null, "El panel respondió con una redirección; no se envió el código a otro sitio.");

        RedeemResponse? body = null;
        // A body that is not valid JSON leaves body null, and the generic HTTP-status error is
        // reported instead.
        try { body = await response.Content.ReadFromJsonAsync<RedeemResponse>(cancellationToken); }
        catch (System.Text.Json.JsonException) { }

        // A credential is returned only on 200 with ok true, a non-blank login and a non-empty
        // password. A missing server or database becomes an empty string, which later fails the
        // endpoint comparison.
        if (response is { StatusCode: HttpStatusCode.OK } && body is { Ok: true }
                                                           && !string.IsNullOrWhiteSpace(body.Login) && !string.IsNullOrEmpty(body.Password))
        {
            return (new PanelCredential(
                body.Login!, body.Password!, body.Server ?? "", body.Database ?? "", body.UnitId), null);
        }

        return (null, string.IsNullOrWhiteSpace(body?.Error)
            ? $"El panel no entregó la credencial (HTTP {(int)response.StatusCode})."
            : body.Error);
    }

    private sealed record RedeemResponse(
        [property: JsonPropertyName("ok")] bool Ok,
        [property: JsonPropertyName("error")] string? Error,
        [property: JsonPropertyName("usuario")] string? Login,
        [property: JsonPropertyName("password")] string? Password,
        [property: JsonPropertyName("servidor")] string? Server,
        [property: JsonPropertyName("base_datos")] string? Database,
        [property: JsonPropertyName("unidad_id")] int? UnitId);
}

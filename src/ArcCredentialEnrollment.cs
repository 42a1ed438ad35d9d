namespace ZenvaLix.Desktop;

/// <summary>
/// Redeems a one-time code from the ARC panel and saves the credential only when it is for this
/// destination and it passed the connection probe.
/// </summary>
public sealed class ArcCredentialEnrollment(ArcPanelClient? panel = null, ProtectedCredentialStore? store = null)
{
    private readonly ArcPanelClient _panel = panel ?? new ArcPanelClient();
    private readonly ProtectedCredentialStore _store = store ?? new ProtectedCredentialStore();

    /// <param name="probe">Tests the credential; null when it passed, otherwise why not.</param>
    /// <param name="save">Keeps the credential; called only after the probe passed.</param>
    public async Task<ArcEnrollmentResult> EnrollAsync(
        string code,
        ArcEnrollmentTarget target,
        Func<PanelCredential, CancellationToken, Task<string?>> probe,
        Action<PanelCredential> save,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(code))
            return new ArcEnrollmentResult(false, "Escriba el código que muestra el panel.");

        PanelCredential? credential;
        string? error;
        try
        {
            (credential, error) = await _panel.RedeemAsync(code.Trim(), target.MachineName, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            return new ArcEnrollmentResult(false, "No se pudo contactar el panel: " + ex.Message);
        }
        if (credential is null)
            return new ArcEnrollmentResult(false, error ?? "El panel no entregó la credencial.");

        if (!SqlEndpoint.SameServer(credential.Server, target.Server, target.MachineName)
            || !SqlEndpoint.SameDatabase(credential.Database, target.Database))
            return new ArcEnrollmentResult(false,
                $"El código es para {credential.Server} / {credential.Database}, no para {target.Server} / {target.Database}. No se guardó nada.");

        var (state, saved) = _store.Read();
        if (state == StoredCredentialState.Usable
            && ArcEnrollmentBinding.Mismatch(saved!, credential.Server, credential.Database, credential.Login, target.MachineName) is { } mismatch)
            return new ArcEnrollmentResult(false, mismatch);

        var problem = await probe(credential, cancellationToken);
        if (problem is not null)
            return new ArcEnrollmentResult(false, "La credencial no pasó la prueba de conexión: " + problem + " No se guardó.");

        save(credential);
        return new ArcEnrollmentResult(true,
            $"Credencial de {credential.Login} guardada para {credential.Server} / {credential.Database}.",
            credential.Login, credential.Server, credential.Database, credential.UnitId);
    }
}

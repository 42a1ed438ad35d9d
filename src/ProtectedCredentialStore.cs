using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZenvaLix.Desktop;

/// <summary>The destination a saved credential belongs to; the password stays inside the store.</summary>
public sealed record StoredCredential(string Login, string Server, string Database, int? UnitId);

/// <summary>
/// One SQL credential protected with DPAPI for the current Windows user, in credential.bin beside
/// settings.json, or the path given. The password is handed out only for the destination and the
/// machine it was saved for.
/// </summary>
public sealed class ProtectedCredentialStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ZenvaLix.Desktop.Credential");
    private readonly string _path;

    public ProtectedCredentialStore() : this(Path.Combine(ArcSettingsStore.DefaultDirectory, "credential.bin")) { }

    public ProtectedCredentialStore(string path) => _path = path;

    public bool HasSaved => File.Exists(_path);

    public void Save(string password, string server, string database, string login)
        => Write(new Payload(login.Trim(), password, server.Trim(), database.Trim(), null, Environment.MachineName));

    /// <summary>Saves a credential the ARC panel issued, with its unit id.</summary>
    public void SaveEnrolled(PanelCredential credential)
        => Write(new Payload(credential.Login.Trim(), credential.Password, credential.Server.Trim(),
            credential.Database.Trim(), credential.UnitId, Environment.MachineName));

    public void Delete()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }

    public (StoredCredentialState state, StoredCredential? credential) Read()
    {
        var (state, payload) = ReadPayload(Environment.MachineName);
        return (state, state == StoredCredentialState.Usable
            ? Credential(payload!)
            : null);
    }

    /// <summary>
    /// The saved password for this server, database and login on this machine; otherwise no
    /// password and, when something is saved, the reason it does not apply.
    /// </summary>
    public (string? Password, string? rejection) LoadFor(string server, string database, string login, string machine)
    {
        var (state, payload) = ReadPayload(machine);
        return state switch
        {
            StoredCredentialState.None => (null, null),
            StoredCredentialState.Unreadable => (null,
                "La credencial guardada no se puede leer con esta cuenta de Windows. Escriba la contraseña o vincule de nuevo."),
            StoredCredentialState.Unbound => (null,
                "La credencial guardada no está vinculada a un destino de este equipo. Escriba la contraseña o vincule de nuevo."),
            _ => ArcEnrollmentBinding.Mismatch(
                    Credential(payload!),
                    server, database, login, machine) is { } mismatch
                ? (null, mismatch)
                : (payload!.Password, null),
        };
    }

    private (StoredCredentialState, Payload?) ReadPayload(string machine)
    {
        if (!File.Exists(_path)) return (StoredCredentialState.None, null);
        Payload? payload;
        try
        {
            var clear = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser);
            payload = JsonSerializer.Deserialize<Payload>(clear);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException or UnauthorizedAccessException)
        {
            return (StoredCredentialState.Unreadable, null);
        }
        // A credential without its full destination, or saved on another machine, is never used.
        if (payload is null || string.IsNullOrEmpty(payload.Password) || string.IsNullOrWhiteSpace(payload.Server)
            || string.IsNullOrWhiteSpace(payload.Database) || string.IsNullOrWhiteSpace(payload.Login)
            || !string.Equals(payload.Machine, machine.Trim(), StringComparison.OrdinalIgnoreCase))
            return (StoredCredentialState.Unbound, null);
        return (StoredCredentialState.Usable, payload);
    }

    private void Write(Payload payload)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var data = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(payload), Entropy, DataProtectionScope.CurrentUser);
        var tmp = _path + ".tmp";
        File.WriteAllBytes(tmp, data);
        File.Move(tmp, _path, true);
    }

    private static StoredCredential Credential(Payload payload)
        => new(payload.Login, payload.Server, payload.Database, payload.UnitId);

    private sealed record Payload(string Login, string Password, string Server, string Database, int? UnitId, string Machine);
}

namespace ZenvaLix.Desktop;

/// <summary>
/// The "Guardar credencial" checkbox: ticking only asks to save the next validated password;
/// unticking deletes the saved one.
/// </summary>
public sealed class RememberCredentialController(ProtectedCredentialStore store, Action<bool> setChecked)
{
    /// <summary>Null when the change was applied; otherwise why not, with the checkbox put back.</summary>
    public string? OnToggled(bool isChecked)
    {
        if (isChecked) return null;
        try
        {
            store.Delete();
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            setChecked(true);
            return "No se pudo borrar la credencial guardada: " + ex.Message;
        }
    }

    /// <summary>Saves a password that just passed the connection test; returns the problem or null.</summary>
    public string? SaveValidated(string password, string server, string database, string login)
    {
        try
        {
            store.Save(password, server, database, login);
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }
}

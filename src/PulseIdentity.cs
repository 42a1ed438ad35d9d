namespace ZenvaLix.Desktop;

/// <summary>Identifies the destination a cashier's sales go to.</summary>
public static class PulseIdentity
{
    /// <summary>The key for a destination, or empty when server, database or login is missing.</summary>
    public static string Key(string server, string database, string login, int? unitId)
        => string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(database)
            || string.IsNullOrWhiteSpace(login)
            ? ""
            : $"{server.Trim()}|{database.Trim()}|{login.Trim()}|{unitId?.ToString() ?? "-"}"
                .ToUpperInvariant();
}

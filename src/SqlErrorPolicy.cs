using System.Net.Sockets;
using Microsoft.Data.SqlClient;

namespace ZenvaLix.Desktop;

/// <summary>
/// Qué hacer con un error de SQL. Sólo se reintenta lo transitorio; login,
/// permisos, base ausente o esquema inesperado se repetirían igual de mal.
/// </summary>
public static class SqlErrorPolicy
{
    /// <summary>
    /// Conjunto cerrado: si una variante no está aquí, el error se trata como
    /// transitorio.
    /// </summary>
    private static readonly HashSet<int> Permanent = new()
    {
        -2146893007,    // 0x80090331: ningún algoritmo compatible (SSPI)
        18456,          // login failed
        18486,          // bloqueado por política de SQL
        18487,          // contraseña caducada
        18488,          // contraseña caducada (variante)
        4060,           // la base no existe o no hay acceso a ella
        207,            // la vista o columna esperada no existe
        208,            // la tabla esperada no existe
        229             // el login no tiene permiso de lectura
    };

    /// <summary>
    /// Only numbers in the closed Permanent set count as permanent; any other number, including
    /// unknown ones, returns false and is treated as transient. Both 18487 and 18488 mean an
    /// expired password, and 207 and 208 both mean a schema mismatch. Describe must stay in step
    /// with this set, or a permanent error ends up shown with the generic text.
    /// </summary>
    public static bool IsPermanent(int sqlErrorNumber) => Permanent.Contains(sqlErrorNumber);

    /// <summary>
    /// Descripción legible de un código, para nombrarlo y no obligar a
    /// consultar su significado en la red.
    /// </summary>
    public static string Describe(int sqlErrorNumber) => sqlErrorNumber switch
    {
        -2146893007 => "Windows y SQL Server no encontraron un algoritmo de cifrado compatible (0x80090331)",
        18456 => "SQL rechazó el usuario o la contraseña",
        18486 => "el login está bloqueado por política de SQL",
        18487 or 18488 => "la contraseña del login caducó",
        4060 => "el login no tiene acceso a la base indicada",
        207 or 208 => "el esquema de Infocaja no coincide con lo esperado",
        229 => "el login no tiene permiso de lectura",
        _ => $"error SQL {sqlErrorNumber}"
    };
}

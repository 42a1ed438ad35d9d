using System.IO.Compression;

namespace ZenvaLix.Desktop;

/// <summary>
/// Paquete de actualización: identificador, archivo, dirección de descarga,
/// hash SHA-256, tamaño y tipo.
/// </summary>
public sealed record UpdatePackage(
    string Id,
    string FileName,
    string Url,
    string Sha256,
    long Size,
    string Kind);

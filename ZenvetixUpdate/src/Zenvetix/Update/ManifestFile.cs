using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenvetix.Update;

/// <summary>
/// Un archivo del paquete: dónde va (relativo a la carpeta de instalación),
/// cuánto ocupa y su huella SHA-256.
/// </summary>
public sealed record ManifestFile(string Path, long Size, string Sha256);

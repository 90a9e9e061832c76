using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenvetix.Update;

/// <summary>Lo que se publica en el servidor: qué versión es, qué ejecutable
/// arranca y la huella de cada archivo.</summary>
public sealed record Manifest(string Version, string Executable,
    IReadOnlyList<ManifestFile> Files)
{
    /// <summary>
    /// Sums the declared sizes, not what is on disk; with no files it is zero.
    /// </summary>
    public long TotalSize => Files.Sum(f => f.Size);

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static Manifest FromJson(string json)
    {
        var m = JsonSerializer.Deserialize<Manifest>(json, Json)
                ?? throw new InvalidDataException("Manifiesto vacío.");
        m.Validate();
        return m;
    }

    /// <summary>
    /// Runs on both parsing and building, so a manifest is never handed out unchecked; the first
    /// bad entry throws and stops the whole manifest.
    /// </summary>
    private void Validate()
    {
        if (string.IsNullOrWhiteSpace(Version))
            throw new InvalidDataException("El manifiesto no tiene versión.");
        if (Files is null || Files.Count == 0)
            throw new InvalidDataException("El manifiesto no tiene archivos.");
        // Duplicates are caught ignoring case, so "Data/a.pak" and "data/a.pak" cannot both land
        // on a Windows disk where they would be one file.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in Files)
        {
            if (!IsSafeRelativePath(f.Path))
                throw new InvalidDataException($"Ruta no válida en el manifiesto: {f.Path}");
            if (!IsSha256(f.Sha256))
                throw new InvalidDataException($"Huella no válida para {f.Path}.");
            if (f.Size < 0) throw new InvalidDataException($"Tamaño no válido para {f.Path}.");
            if (!seen.Add(f.Path))
                throw new InvalidDataException($"Archivo repetido en el manifiesto: {f.Path}");
        }
        // The executable is looked up case-insensitively through the same set, so it must match a
        // listed path in every segment.
        if (!seen.Contains(Executable))
            throw new InvalidDataException($"El ejecutable {Executable} no está en el manifiesto.");
    }

    /// <summary>Una ruta sale del servidor: no debe poder escapar de la carpeta
    /// del juego ni apuntar a sitios raros.</summary>
    public static bool IsSafeRelativePath(string path) =>
        !string.IsNullOrEmpty(path)
        && !path.Contains('\\') && !path.Contains(':') && !path.StartsWith('/')
        && path.Split('/').All(part => part.Length > 0 && part is not "." and not "..");

    /// <summary>
    /// Only lowercase hex is accepted, which is why HashFile lowercases; an uppercase hash from
    /// another tool is rejected.
    /// </summary>
    public static bool IsSha256(string text) =>
        text is { Length: 64 } && text.All(c =>
            c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    /// <summary>Los contenidos se guardan por su huella: el servidor guarda cada
    /// byte una sola vez aunque muchas versiones lo compartan.</summary>
    public static string ObjectPath(string sha256) =>
        $"objects/{sha256[..2]}/{sha256}";

    /// <summary>
    /// The version is put into the path as it stands; nothing here checks it for "/" or "..".
    /// </summary>
    public static string ManifestPath(string version) => $"manifests/{version}.json";

    public static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        // Example: a 32-byte digest becomes 64 hex characters, which is exactly what IsSha256
        // requires.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>Todo el contenido de una carpeta respecto de la raíz.
    /// <paramref name="exclude"/> recibe rutas con "/" y devuelve las que no
    /// deben publicarse (la carpeta del juego guarda ahí su propia metadata).</summary>
    public static Manifest FromDirectory(string root, string version,
        string executable, Func<string, bool>? exclude = null)
    {
        // Sorting with the ordinal comparer makes the file order, and so the JSON, the same for
        // the same folder on any machine or culture.
        var files = (from full in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                     let rel = Path.GetRelativePath(root, full).Replace('\\', '/')
                     where exclude is null || !exclude(rel)
                     select (full, rel))
                    .OrderBy(f => f.rel, StringComparer.Ordinal)
                    .Select(f => new ManifestFile(f.rel, new FileInfo(f.full).Length,
                                                  HashFile(f.full))).ToList();
        // Validating here makes publishing fail before anything is copied if a path is unusual or
        // the executable is not among the files.
        var manifest = new Manifest(version, executable, files);
        manifest.Validate();
        return manifest;
    }
}

/// <summary>El aviso principal del servidor: cuál es la última versión
/// publicada. El programa pregunta esto y nada más, así que es tiny.
/// Si el launcher cambió, <see cref="Launcher"/> dice su huella y la primera
/// vez que se abre se actualiza a sí mismo (el .exe está bloqueado mientras
/// corre: no hay forma mejor y es el camino de todos estos lanzadores).</summary>
public sealed record LatestInfo(string Version, string Manifest,
    LauncherInfo? Launcher = null)
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static LatestInfo FromJson(string json)
    {
        var latest = JsonSerializer.Deserialize<LatestInfo>(json, Json)
                     ?? throw new InvalidDataException("latest.json vacío.");
        // The manifest pointer gets the same path check as manifest entries, so it cannot climb
        // out of the store root; a missing value counts as empty and fails.
        if (string.IsNullOrWhiteSpace(latest.Version) || !Zenvetix.Update.Manifest.IsSafeRelativePath(latest.Manifest ?? ""))
            throw new InvalidDataException("latest.json no válido.");
        // A size of zero is rejected for the launcher, unlike manifest files, where zero-byte
        // files are allowed.
        if (latest.Launcher is { } l && (!Zenvetix.Update.Manifest.IsSha256(l.Sha256) || l.Size <= 0))
            throw new InvalidDataException("latest.json: el launcher no es válido.");
        return latest;
    }
}

/// <summary>El launcher publicado: su huella y su tamaño.</summary>
public sealed record LauncherInfo(long Size, string Sha256);

using System.IO;

namespace Zenvetix.Update;

/// <summary>Publica una copia del juego en la carpeta del servidor:
/// copia cada archivo como objeto (las huellas ya existentes no se recopian),
/// escribe el manifiesto y aprieta latest.json.</summary>
public static class ReleasePublisher
{
    public sealed record Result(Manifest Manifest, int NewObjects, long NewBytes);

    public static Result Publish(string buildDir, string version,
        string executable, string outDir)
    {
        // The build folder's own ".zenvetix/" metadata is left out; the prefix is case-sensitive.
        var manifest = Manifest.FromDirectory(buildDir, version, executable,
            p => p.StartsWith(GameUpdater.StateDir + "/", StringComparison.Ordinal));

        int copiedObjects = 0;
        long copiedBytes = 0;
        foreach (var file in manifest.Files)
        {
            string objPath = Path.Combine(outDir, Manifest.ObjectPath(file.Sha256)
                .Replace('/', Path.DirectorySeparatorChar));
            // An existing object is skipped without rehashing, since its name is its content hash;
            // NewObjects and NewBytes count only what this run copied.
            if (File.Exists(objPath)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(objPath)!);
            File.Copy(Path.Combine(buildDir, file.Path.Replace('/', Path.DirectorySeparatorChar)), objPath);
            copiedObjects++;
            copiedBytes += file.Size;
        }

        // Objects are copied first and the manifest second, so every hash the manifest names
        // already exists when it appears.
        string manifestRel = Manifest.ManifestPath(version);
        string manifestPath = Path.Combine(outDir, manifestRel.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(manifestPath)!);
        File.WriteAllText(manifestPath, manifest.ToJson());

        // latest.json is written last, so clients only see the new version once its manifest and
        // objects are in place; the launcher entry already published is carried over.
        WriteLatest(outDir, new LatestInfo(version, manifestRel,
            ReadLatest(outDir)?.Launcher));

        return new Result(manifest, copiedObjects, copiedBytes);
    }

    /// <summary>Publica un nuevo launcher: se guarda como objeto y latest.json
    /// cambia para que los ya instalados se enteren.</summary>
    public static LauncherInfo PublishLauncher(string executable, string outDir)
    {
        // The launcher entry lives inside latest.json, which has no game version to point at until
        // a game release exists.
        var latest = ReadLatest(outDir)
                     ?? throw new InvalidOperationException(
                         "Primero hay que publicar una versión del juego.");
        var info = new LauncherInfo(new FileInfo(executable).Length,
                                    Manifest.HashFile(executable));
        string objPath = Path.Combine(outDir, Manifest.ObjectPath(info.Sha256)
            .Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(objPath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(objPath)!);
            File.Copy(executable, objPath);
        }
        // Only the launcher changes; the version and manifest pointer are kept as they were.
        WriteLatest(outDir, latest with { Launcher = info });
        return info;
    }

    private static LatestInfo? ReadLatest(string outDir)
    {
        string path = Path.Combine(outDir, "latest.json");
        // A missing file gives null; an existing but invalid one throws rather than being
        // overwritten.
        return File.Exists(path) ? LatestInfo.FromJson(File.ReadAllText(path)) : null;
    }

    private static void WriteLatest(string outDir, LatestInfo latest) =>
        File.WriteAllText(Path.Combine(outDir, "latest.json"), latest.ToJson());
}

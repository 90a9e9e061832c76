using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Zenvetix.Update;

/// <summary>
/// Actualiza una instalación sobre el paquete más reciente: baja lo que falta
/// y borra lo que sobra.
/// </summary>
public sealed class GameUpdater
{
    /// <summary>Carpeta, dentro de la instalación, donde el actualizador guarda sus cosas.</summary>
    public const string StateDir = ".zenvetix";

    private readonly IUpdateSource _source;
    private readonly string _installDir;

    public GameUpdater(IUpdateSource source, string installDir)
    {
        _source = source;
        _installDir = installDir;
    }

    /// <summary>
    /// The installed manifest is what Plan trusts and what Installed returns; ApplyAsync replaces
    /// it only after every file is in place.
    /// </summary>
    private string InstalledManifestPath =>
        Path.Combine(_installDir, StateDir, "manifest.json");

    private string StagingDir =>
        Path.Combine(_installDir, StateDir, "staging");

    /// <summary>
    /// La versión instalada, o null si no hay (no es una instalación de
    /// Zenvetix) o no se puede leer.
    /// </summary>
    public Manifest? Installed()
    {
        try
        {
            return File.Exists(InstalledManifestPath)
                ? Manifest.FromJson(File.ReadAllText(InstalledManifestPath))
                : null;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException)
        {
            // Dañado o ilegible: cuenta como que no hay nada instalado.
            return null;
        }
    }

    /// <summary>La versión más reciente disponible.</summary>
    public async Task<Manifest> FetchLatestAsync(CancellationToken cancel = default)
    {
        var latest = LatestInfo.FromJson(await _source.GetTextAsync("latest.json", cancel));
        var manifest = Manifest.FromJson(await _source.GetTextAsync(latest.Manifest, cancel));

        // El puntero y el manifiesto tienen que decir la misma versión:
        // si no, el puntero quedó viejo y eso no se debe instalar en silencio.
        if (manifest.Version != latest.Version)
        {
            throw new InvalidDataException(
                $"latest.json dice {latest.Version} pero el manifiesto es {manifest.Version}.");
        }

        return manifest;
    }

    /// <summary>
    /// Calcula qué hay que bajar y qué hay que borrar para pasar de la
    /// versión instalada a la indicada.
    /// </summary>
    /// <param name="verify">
    /// True: revisa por huella cada archivo que se cree igual a la versión
    /// instalada, y baja el que esté dañado. Más lento; se usa al reparar.
    /// </param>
    public UpdatePlan Plan(Manifest target, bool verify = false)
    {
        // Without a readable installed manifest this map is empty, so every file with the right
        // size gets hashed and ToDelete comes out empty.
        var installedMap = Installed()?.Files
            .ToDictionary(f => f.Path, f => f, StringComparer.OrdinalIgnoreCase)
            ?? new Dictionary<string, ManifestFile>(StringComparer.OrdinalIgnoreCase);

        var toDownload = new List<ManifestFile>();

        foreach (var file in target.Files)
        {
            var full = FullPath(file.Path);
            var onDisk = new FileInfo(full);

            // No existe o pesa distinto: hay que bajarlo, sin necesidad de
            // calcular la huella.
            if (!onDisk.Exists || onDisk.Length != file.Size)
            {
                toDownload.Add(file);
                continue;
            }

            // Con el tamaño correcto, la huella se revisa si se pidió
            // verificar o si la versión instalada no lo tenía igual. Si lo
            // tenía igual, se confía en eso y no se lee el archivo entero.
            if (verify
                || !installedMap.TryGetValue(file.Path, out var has)
                || has.Sha256 != file.Sha256)
            {
                // Reading the whole file is the slow path; it runs only when the size matches and
                // the hash can't be taken from the installed manifest.
                var real = Manifest.HashFile(full);
                if (real != file.Sha256)
                    toDownload.Add(file);
            }
        }

        // Lo que sobra: estaba en la versión instalada, no está en la nueva
        // y sigue en el disco.
        var targetPaths = target.Files.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only paths the installed manifest lists can be deleted; files on disk that no manifest
        // names are left alone.
        var toDelete = installedMap.Keys
            .Where(p => !targetPaths.Contains(p) && File.Exists(FullPath(p)))
            .ToList();

        return new UpdatePlan(target, toDownload, toDelete);
    }

    /// <summary>
    /// Baja lo que falta y borra lo que sobra, y deja la instalación en el
    /// estado de <c>plan.Target</c>.
    /// </summary>
    public async Task ApplyAsync(
        UpdatePlan plan,
        IProgress<UpdateProgress>? progress = null,
        CancellationToken cancel = default)
    {
        Directory.CreateDirectory(StagingDir);

        // The download callback below also adds to done, and the count spans all files. Progress
        // runs from 0 to DownloadSize across the whole plan, and reused staged files count at
        // their full size.
        var done = 0L;
        var total = plan.DownloadSize;
        progress?.Report(new UpdateProgress(0, total, null));

        // 1) Baja cada archivo que falta a un lugar aparte. Hasta acá no se
        //    toca la instalación: si se cae la conexión a la mitad, nada del
        //    juego quedó tocado.
        foreach (var file in plan.ToDownload)
        {
            // Staged files are named by hash, so two paths with the same content share one
            // download: the second finds the first already staged and skips.
            var staged = StagedPath(file.Sha256);

            // Ya está bajado y es bueno (una actualización interrumpida): no se repite.
            if (File.Exists(staged) && Manifest.HashFile(staged) == file.Sha256)
            {
                done += file.Size;
                progress?.Report(new UpdateProgress(done, total, file.Path));
                continue;
            }

            // The file is written to .part and renamed only after the hash check. So a file under
            // its hash name in staging was complete when it was moved.
            var partial = staged + ".part";
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                using (var output = new HashingStream(File.Create(partial), hash))
                {
                    await _source.DownloadAsync(
                        Manifest.ObjectPath(file.Sha256),
                        output,
                        read =>
                        {
                            done += read;
                            progress?.Report(new UpdateProgress(done, total, file.Path));
                        },
                        cancel);
                }

                // The hash covers exactly the bytes written through HashingStream, so the file is
                // not read back. The hex is lowercased to compare with the manifest's form.
                if (Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() != file.Sha256)
                {
                    File.Delete(partial);
                    throw new InvalidDataException($"{file.Path} llegó dañado (la huella no coincide). Probá de nuevo.");
                }
            }

            File.Move(partial, staged, overwrite: true);
        }

        // 2) Pone los archivos que faltaban.
        foreach (var file in plan.ToDownload)
        {
            var full = FullPath(file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);

            // Copy rather than move: if a later step throws, staging still holds every verified
            // file and a retry skips downloading them again.
            File.Copy(StagedPath(file.Sha256), full, overwrite: true);
        }

        // 3) Borra lo que sobraba.
        foreach (var path in plan.ToDelete)
            File.Delete(FullPath(path));

        // 4) Recién ahora cuenta como actualizado.
        Directory.CreateDirectory(Path.GetDirectoryName(InstalledManifestPath)!);
        // Writing to .tmp then moving keeps the installed manifest either old or new, never
        // half-written. Until this move, Installed still reports the old version, so a rerun plans
        // the update again.
        var temp = InstalledManifestPath + ".tmp";
        await File.WriteAllTextAsync(temp, plan.Target.ToJson(), cancel);
        File.Move(temp, InstalledManifestPath, overwrite: true);

        // 5) Lo bajado ya está en su lugar: la carpeta aparte no sirve más.
        Directory.Delete(StagingDir, recursive: true);

        progress?.Report(new UpdateProgress(total, total, null));
    }

    /// <summary>
    /// Ruta del ejecutable dentro de la instalación, o null si no hay nada
    /// que lanzar (no es una instalación de Zenvetix, o le falta el .exe).
    /// </summary>
    public string? InstalledExecutable()
    {
        var manifest = Installed();
        if (manifest is null) return null;

        var full = FullPath(manifest.Executable);
        return File.Exists(full) ? full : null;
    }

    // Las rutas salen del manifiesto, que viene de afuera: se revisan antes
    // de usarlas.
    private string FullPath(string relative)
    {
        if (!Manifest.IsSafeRelativePath(relative))
            throw new InvalidDataException("Ruta no válida: " + relative);

        // Manifest paths use '/' whatever the platform.
        return Path.Combine(_installDir, relative.Replace('/', Path.DirectorySeparatorChar));
    }

    private string StagedPath(string sha256) => Path.Combine(StagingDir, sha256);

    /// <summary>
    /// Stream que calcula la huella mientras escribe, para no tener que
    /// volver a leer el archivo entero.
    /// </summary>
    internal sealed class HashingStream : Stream
    {
        private readonly Stream _inner;
        private readonly IncrementalHash _hash;

        public HashingStream(Stream inner, IncrementalHash hash)
        {
            _inner = inner;
            _hash = hash;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _hash.AppendData(buffer, offset, count);
            _inner.Write(buffer, offset, count);
        }

        public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            _hash.AppendData(buffer, offset, count);
            await _inner.WriteAsync(buffer, offset, count, cancellationToken);
        }

        public override void Flush() => _inner.Flush();

        /// <summary>
        /// Disposing this stream disposes the file it wraps, but not the IncrementalHash, which the
        /// caller reads afterwards.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) _inner.Dispose();
            base.Dispose(disposing);
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => _inner.Length;
        public override long Position
        {
            get => _inner.Position;
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}

using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Zenvetix.Update;

/// <summary>
/// Actualiza el propio launcher.
/// </summary>
/// <remarks>
/// Windows no deja sobrescribir el .exe mientras está en uso, pero sí
/// renombrarlo: se descarga el nuevo al lado, el que corre pasa a .old y
/// el nuevo ocupa su lugar. La próxima vez que se abra, arranca el nuevo.
/// </remarks>
public sealed class LauncherSelfUpdater
{
    private readonly IUpdateSource _source;
    private readonly string _executable;

    public LauncherSelfUpdater(IUpdateSource source, string executable)
    {
        _source = source;
        _executable = executable;
    }

    /// <summary>
    /// Both sit next to the executable, so the renames stay in one folder and CleanUp can find them
    /// by name.
    /// </summary>
    private string NewPath => _executable + ".new";
    private string OldPath => _executable + ".old";

    /// <summary>
    /// Borra lo que haya dejado una actualización anterior: el .exe viejo
    /// y los bajados a medias. Mientras el launcher viejo siga abierto, no
    /// se puede.
    /// </summary>
    public void CleanUp()
    {
        foreach (var path in new[] { OldPath, NewPath, NewPath + ".part" })
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Sigue en uso: se intenta de nuevo la próxima vez.
            }
        }
    }

    /// <summary>
    /// El launcher publicado, o null si este ya es el que corresponde.
    /// </summary>
    public async Task<LauncherInfo?> CheckAsync(CancellationToken cancel = default)
    {
        var latest = LatestInfo.FromJson(await _source.GetTextAsync("latest.json", cancel));
        var info = latest.Launcher;
        if (info is null) return null;

        var file = new FileInfo(_executable);
        // The size is compared first, so the running executable is hashed only when it could
        // match.
        if (file.Exists && file.Length == info.Size && Manifest.HashFile(_executable) == info.Sha256)
            return null;

        return info;
    }

    /// <summary>
    /// Lo deja listo para usar. El cambio recién se ve la próxima vez que
    /// se abre el launcher.
    /// </summary>
    public async Task ApplyAsync(
        LauncherInfo launcher,
        IProgress<UpdateProgress>? progress = null,
        CancellationToken cancel = default)
    {
        // A failed or cancelled download leaves this .part behind; CleanUp removes it at the next
        // start.
        var partial = NewPath + ".part";
        var done = 0L;
        progress?.Report(new UpdateProgress(0, launcher.Size, null));

        using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        {
            using (var output = new GameUpdater.HashingStream(File.Create(partial), hash))
            {
                await _source.DownloadAsync(
                    Manifest.ObjectPath(launcher.Sha256),
                    output,
                    read =>
                    {
                        done += read;
                        progress?.Report(new UpdateProgress(done, launcher.Size, null));
                    },
                    cancel);
            }

            if (Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() != launcher.Sha256)
            {
                File.Delete(partial);
                throw new InvalidDataException("El launcher nuevo llegó dañado (la huella no coincide).");
            }
        }

        // El archivo que está corriendo se puede renombrar aunque esté en
        // uso: se aparta para dejarle el lugar al nuevo.
        File.Move(partial, NewPath, overwrite: true);
        // After this move nothing sits at the executable's path until the next move succeeds.
        File.Move(_executable, OldPath, overwrite: true);

        try
        {
            // No overwrite is needed: the previous move freed this path.
            File.Move(NewPath, _executable);
        }
        catch
        {
            // Que no quede sin launcher: si no se puede poner el nuevo, se
            // vuelve a dejar el que estaba.
            File.Move(OldPath, _executable);
            // The original error is rethrown after the restore; the verified .new stays behind
            // until CleanUp.
            throw;
        }
    }
}

using System.Collections.Generic;
using System.Linq;

namespace Zenvetix.Update;

/// <summary>
/// Qué hay que hacer para ponerse al día: lo que baja y lo que se borra.
/// </summary>
/// <remarks>
/// Los juegos se actualizan por diferencia: cada archivo de la nueva
/// versión que el instalado no tiene (o tiene diferente) se baja.
/// Como los archivos se guardan por su huella, cualquier archivo que ya
/// se tenga no se vuelve a bajar.
/// </remarks>
public sealed record UpdatePlan(
    Manifest Target,
    IReadOnlyList<ManifestFile> ToDownload,
    IReadOnlyList<string> ToDelete)
{
    /// <summary>Lo que hay que descargar, en bytes.</summary>
    public long DownloadSize => ToDownload.Sum(f => f.Size);

    /// <summary>True si no hay nada que hacer.</summary>
    public bool UpToDate => ToDownload.Count == 0 && ToDelete.Count == 0;
}

namespace Zenvetix.Update;

/// <summary>
/// Progreso de una actualización, en dos niveles: lo que ya se bajó del
/// total y sobre qué archivo va.
/// </summary>
/// <param name="BytesDone">Bytes ya descargados, de todo el paquete.</param>
/// <param name="BytesTotal">Bytes totales del paquete.</param>
/// <param name="CurrentFile">
/// La ruta del archivo que se está bajando o armando. Nula mientras no.
/// </param>
public readonly record struct UpdateProgress(
    long BytesDone,
    long BytesTotal,
    string? CurrentFile);

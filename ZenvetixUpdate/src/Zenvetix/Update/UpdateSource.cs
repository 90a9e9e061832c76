/*
 * Serves update content from either a folder or an HTTP(S) server behind one interface that takes
 * "/"-separated relative paths. GetTextAsync returns a small text document whole. DownloadAsync
 * streams a file into a stream the caller owns and reports each chunk through a callback. Both
 * sources share one copy loop, so progress reporting works the same for each.
 */
using System.IO;
using System.Net.Http;

namespace Zenvetix.Update;

/// <summary>De dónde sale la actualización. Dos fuentes: una carpeta (UNC o
/// local) y un servidor por HTTP(S). Las rutas llegan como "/".</summary>
public interface IUpdateSource
{
    Task<string> GetTextAsync(string path, CancellationToken cancel);

    /// <param name="bytesRead">Avisa de cuánto se va bajando, para la barra de
    /// progreso.</param>
    Task DownloadAsync(string path, Stream destination,
        Action<long> bytesRead, CancellationToken cancel);
}

public sealed class DirectoryUpdateSource : IUpdateSource
{
    private readonly string _root;
    public DirectoryUpdateSource(string root) => _root = root;

    /// <summary>
    /// Swapping "/" for the platform separator lets one relative path work on a local folder or a
    /// UNC share.
    /// </summary>
    private string Full(string path) =>
        Path.Combine(_root, path.Replace('/', Path.DirectorySeparatorChar));

    public Task<string> GetTextAsync(string path, CancellationToken cancel) =>
        File.ReadAllTextAsync(Full(path), cancel);

    public async Task DownloadAsync(string path, Stream destination,
        Action<long> bytesRead, CancellationToken cancel)
    {
        using var source = File.OpenRead(Full(path));
        await Copy(source, destination, bytesRead, cancel);
    }

    internal static async Task Copy(Stream source, Stream destination,
        Action<long> bytesRead, CancellationToken cancel)
    {
        // bytesRead gets each chunk's size, not a running total, so the caller must add the chunks
        // up.
        var buffer = new byte[81920];
        int read;
        while ((read = await source.ReadAsync(buffer, cancel)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read), cancel);
            bytesRead(read);
        }
    }
}

public sealed class HttpUpdateSource : IUpdateSource
{
    private readonly HttpClient _http;
    private readonly Uri _base;

    public HttpUpdateSource(Uri baseUri, HttpClient? http = null)
    {
        _base = baseUri.AbsoluteUri.EndsWith('/') ? baseUri : new Uri(baseUri.AbsoluteUri + "/");
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
    }

    public async Task<string> GetTextAsync(string path, CancellationToken cancel)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_base, path));
        // latest.json no debe quedarse guardado: es el aviso de actualizaciones.
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
        {
            NoCache = true
        };
        using var response = await _http.SendAsync(request, cancel);
        // Any non-success status throws here before the body is read.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(cancel);
    }

    public async Task DownloadAsync(string path, Stream destination,
        Action<long> bytesRead, CancellationToken cancel)
    {
        // ResponseHeadersRead returns once headers arrive, so large objects stream into
        // destination instead of being buffered in memory first.
        using var response = await _http.GetAsync(new Uri(_base, path),
            HttpCompletionOption.ResponseHeadersRead, cancel);
        response.EnsureSuccessStatusCode();
        using var source = await response.Content.ReadAsStreamAsync(cancel);
        await DirectoryUpdateSource.Copy(source, destination, bytesRead, cancel);
    }
}

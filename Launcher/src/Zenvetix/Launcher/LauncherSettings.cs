namespace Zenvetix.Launcher;

/// <summary>
/// What the launcher needs to find the server, where the game lives and what to open,
/// derived from its command line.
/// </summary>
public sealed record LauncherSettings(
    string Source,
    string InstallDir,
    string? Snapshot = null,
    bool JustUpdated = false,
    IReadOnlyList<string>? Args = null)
{
    /// <summary>Marks a launcher start that follows a self-update; never forwarded again.</summary>
    public const string UpdatedFlag = "--updated";

    /// <summary>
    /// The update server used when nothing overrides it.
    /// </summary>
    public const string DefaultSource = "https://updates.example/";

    /// <summary>
    /// Per-user folder, so installing needs no administrator rights.
    /// </summary>
    public static string DefaultInstallDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Zenvetix",
        "Game");

    /// <summary>
    /// Parses <c>--source=</c> (a server URL or local folder), <c>--install=</c>
    /// (install folder), <c>--snapshot=</c> (capture the form to a PNG and exit) and
    /// the launcher's private <c>--updated</c> flag, which marks a restart after a
    /// self-update.
    /// </summary>
    public static LauncherSettings FromArgs(string[] args)
    {
        string source = DefaultSource;
        string install = DefaultInstallDir;
        string? snapshot = null;
        foreach (string arg in args)
        {
            // Ordinal prefix match; when an option repeats, the last value wins, and unknown
            // arguments are ignored but still kept in Args.
            if (arg.StartsWith("--source=", StringComparison.Ordinal))
                source = arg["--source=".Length..];
            else if (arg.StartsWith("--snapshot=", StringComparison.Ordinal))
                snapshot = arg["--snapshot=".Length..];
            else if (arg.StartsWith("--install=", StringComparison.Ordinal))
                install = arg["--install=".Length..];
        }
        return new LauncherSettings(
            source,
            install,
            snapshot,
            JustUpdated: args.Contains(UpdatedFlag),
            Args: args.Where(a => a != UpdatedFlag).ToArray());
    }

    /// <summary>
    /// Where the launcher's own executable lies, when self-updating is possible: a
    /// single executable with no entry-point dll beside it.
    /// </summary>
    public string? SelfUpdateExecutable()
    {
        string? path = Application.ExecutablePath;
        if (path is null) return null;
        // A dll with the same name beside the executable means a framework-dependent app host,
        // which cannot be replaced as a single file, so self-update is disabled.
        return File.Exists(Path.ChangeExtension(path, ".dll")) ? null : path;
    }

    /// <summary>
    /// Builds the update source the <see cref="Source"/> names — an absolute URL for
    /// the server, anything else as a local folder.
    /// </summary>
    public Zenvetix.Update.IUpdateSource? CreateSource()
    {
        // A blank source turns off both updating and self-updating.
        if (string.IsNullOrWhiteSpace(Source)) return null;
        // Only absolute http or https URLs select the server; anything else, including other URL
        // schemes, is treated as a folder path.
        return Uri.TryCreate(Source, UriKind.Absolute, out Uri? uri)
               && uri.Scheme is "https" or "http"
            ? new Zenvetix.Update.HttpUpdateSource(uri)
            : new Zenvetix.Update.DirectoryUpdateSource(Source);
    }
}

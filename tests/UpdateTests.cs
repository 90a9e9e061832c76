/*
 * Runs the update path end to end in StoreTest's temporary folders. ReleasePublisher writes
 * versions into a store folder, and GameUpdater reads that store through a folder source or an
 * HTTP source served by a local HttpListener. GameUpdater then compares the latest manifest with
 * the install and applies the difference. The tests check that only changed files are downloaded
 * and dropped ones deleted, that damage of the same size is repaired only when verifying, and that
 * a damaged object or a latest.json pointing at the wrong manifest is refused. They also cover the
 * manifest and latest.json rules and the launcher's self-update swap.
 */
using Zenvetix.Update;

namespace Zenvetix.Tests;

/// <summary>The update jobs as the launcher joins them: a store made by ReleasePublisher, read
/// through an IUpdateSource by GameUpdater.</summary>
public sealed class UpdateTests : StoreTest
{
    [Fact]
    public async Task InstallFromFolderStore()
    {
        string store = Store(), install = Dir("game");

        GameUpdater updater = await Update(new DirectoryUpdateSource(store), install);

        Assert.Equal("aaaa", File.ReadAllText(Path.Combine(install, "data", "a.pak")));
        Assert.Equal("1.0.0", updater.Installed()!.Version);
        Assert.Equal(Path.Combine(install, "Game.exe"), updater.InstalledExecutable());
    }

    /// <summary>What the launcher does on each start: fetch the latest, plan and apply.</summary>
    static async Task<GameUpdater> Update(IUpdateSource source, string install)
    {
        // Plan needs the manifest that FetchLatestAsync returns, and ApplyAsync takes that plan,
        // so these steps run in this order.
        var updater = new GameUpdater(source, install);
        await updater.ApplyAsync(updater.Plan(await updater.FetchLatestAsync()));
        return updater;
    }

    [Fact]
    public async Task UpdateDownloadsOnlyWhatChangedAndDeletesWhatWasDropped()
    {
        string store = Store(), install = Dir("game");
        await Update(new DirectoryUpdateSource(store), install);
        // Version 2.0.0 keeps Game.exe unchanged, drops data/a.pak, and adds data/b.pak and
        // data/c.pak.
        ReleasePublisher.Publish(Build("build2", ("Game.exe", "exe"), ("data/b.pak", "bb"), ("data/c.pak", "new")), "2.0.0", "Game.exe", store);
        // A local b.pak holding "old" shows that an existing file with other content is still
        // planned for download.
        File.WriteAllText(Path.Combine(install, "data", "b.pak"), "old");

        var updater = new GameUpdater(new DirectoryUpdateSource(store), install);
        UpdatePlan plan = updater.Plan(await updater.FetchLatestAsync());
        // Game.exe has the same content in both versions, so only b.pak and c.pak are fetched, in
        // this order.
        Assert.Equal(["data/b.pak", "data/c.pak"], plan.ToDownload.Select(f => f.Path));
        Assert.Equal(["data/a.pak"], plan.ToDelete);
        var progress = new Reports();
        await updater.ApplyAsync(plan, progress);

        Assert.Equal("2.0.0", updater.Installed()!.Version);
        Assert.Equal("bb", File.ReadAllText(Path.Combine(install, "data", "b.pak")));
        Assert.False(File.Exists(Path.Combine(install, "data", "a.pak")));
        // After the apply, the last report has done and total both equal to DownloadSize, and null
        // as its third value.
        Assert.Equal(new UpdateProgress(plan.DownloadSize, plan.DownloadSize, null), progress.Last);
    }

    /// <summary>Keeps the last report, as it is made (Progress&lt;T&gt; would post it later).</summary>
    sealed class Reports : IProgress<UpdateProgress>
    {
        /// <summary>
        /// This report is recorded at once on the calling thread, so Last already holds the final
        /// value when ApplyAsync returns.
        /// </summary>
        public UpdateProgress Last { get; private set; }
        public void Report(UpdateProgress value) => Last = value;
    }

    [Fact]
    public async Task RepairFindsASameSizeDamageOnlyWhenVerifying()
    {
        string install = Dir("game");
        GameUpdater updater = await Update(new DirectoryUpdateSource(Store()), install);
        string pak = Path.Combine(install, "data", "a.pak");
        // "zzzz" has the same 4-byte length as "aaaa", so only the content differs.
        File.WriteAllText(pak, "zzzz");
        Manifest latest = await updater.FetchLatestAsync();

        // Without verifying, the plan treats the damaged file as up to date; only verify: true
        // lists it for download.
        Assert.True(updater.Plan(latest).UpToDate);
        UpdatePlan repair = updater.Plan(latest, verify: true);
        Assert.Equal(["data/a.pak"], repair.ToDownload.Select(f => f.Path));
        await updater.ApplyAsync(repair);
        Assert.Equal("aaaa", File.ReadAllText(pak));
    }

    [Fact]
    public async Task ADamagedStoreIsRefusedAndTheInstallStays()
    {
        string store = Store(), install = Dir("game");
        GameUpdater updater = await Update(new DirectoryUpdateSource(store), install);
        var result = ReleasePublisher.Publish(Build("build2", ("Game.exe", "exe"), ("data/a.pak", "bbbb")), "2.0.0", "Game.exe", store);
        // The object for a file is found in the store by that file's Sha256 through ObjectPath.
        string changed = result.Manifest.Files.Single(f => f.Path == "data/a.pak").Sha256;
        // Overwriting the object with "cccc" makes its content disagree with the hash in the 2.0.0
        // manifest.
        File.WriteAllText(Path.Combine(store, Manifest.ObjectPath(changed)), "cccc");

        await Assert.ThrowsAsync<InvalidDataException>(() => Update(new DirectoryUpdateSource(store), install));
        // The refused update changes nothing: the install still reports 1.0.0 and keeps the old
        // a.pak.
        Assert.Equal("1.0.0", updater.Installed()!.Version);
        Assert.Equal("aaaa", File.ReadAllText(Path.Combine(install, "data", "a.pak")));

        // latest.json now names 2.0.0 but points at the 1.0.0 manifest, and fetching refuses this
        // mismatch.
        File.WriteAllText(Path.Combine(store, "latest.json"), new LatestInfo("2.0.0", Manifest.ManifestPath("1.0.0")).ToJson());
        await Assert.ThrowsAsync<InvalidDataException>(() => updater.FetchLatestAsync());
    }

    [Fact]
    public async Task InstallOverHttp()
    {
        string store = Store(), install = Dir("game");
        int port = FreePort();
        using var listener = new System.Net.HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // A background loop serves each request path from the store folder, answers 404 for
        // missing files, and closes each response so the client receives it.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                string file = Path.Combine(store, context.Request.Url!.AbsolutePath.TrimStart('/'));
                if (File.Exists(file))
                    using (var body = File.OpenRead(file)) await body.CopyToAsync(context.Response.OutputStream);
                else
                    context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });

        GameUpdater updater = await Update(new HttpUpdateSource(new Uri($"http://127.0.0.1:{port}")), install);
        Assert.Equal("1.0.0", updater.Installed()!.Version);
        Assert.Equal("aaaa", File.ReadAllText(Path.Combine(install, "data", "a.pak")));
    }

    static int FreePort()
    {
        // Binding to port 0 lets the system choose a free port, which is read back and released
        // for the HttpListener.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public void PublishCopiesOnlyNewObjectsAndKeepsTheLauncher()
    {
        string newLauncher = NewLauncher();
        // A launcher cannot be published into a folder where no game version has been published
        // yet.
        Assert.Throws<InvalidOperationException>(() => ReleasePublisher.PublishLauncher(newLauncher, Dir("empty")));
        string store = Store();
        LauncherInfo launcher = ReleasePublisher.PublishLauncher(newLauncher, store);

        var result = ReleasePublisher.Publish(Build("build2", ("Game.exe", "exe"), ("data/a.pak", "bbbb")), "2.0.0", "Game.exe", store);
        // Game.exe's object is already in the store, so only "bbbb" is new: 1 object of 4 bytes.
        Assert.Equal((1, 4L), (result.NewObjects, result.NewBytes));
        // Publishing a new game version keeps the launcher entry already written in latest.json.
        Assert.Equal(new LatestInfo("2.0.0", "manifests/2.0.0.json", launcher), LatestInfo.FromJson(File.ReadAllText(Path.Combine(store, "latest.json"))));
    }

    [Fact]
    public void ManifestAndLatestRulesRefuseBadEntries()
    {
        const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
        static string Json(string executable, params string[] paths) =>
            new Manifest("1.0.0", executable, paths.Select(p => new ManifestFile(p, 0, Hash)).ToList()).ToJson();

        // The executable "GAME.exe" matches the file "game.exe" regardless of case, and an
        // empty-content file is accepted.
        Assert.Equal(2, Manifest.FromJson(Json("GAME.exe", "game.exe", "data/empty.pak")).Files.Count);
        // These manifests are refused: a ".." segment, a leading slash, a backslash, a drive
        // colon, an empty segment, two paths that differ only in case, an executable not among the
        // files, an uppercase hash, a blank version, and no files at all.
        foreach (string bad in new[]
        {
            Json("Game.exe", "Game.exe", "../escape"), Json("Game.exe", "Game.exe", "/abs"),
            Json("Game.exe", "Game.exe", "data\\a"), Json("Game.exe", "Game.exe", "c:a"),
            Json("Game.exe", "Game.exe", "data//a"), Json("Game.exe", "Game.exe", "game.EXE"),
            Json("Other.exe", "Game.exe"), Json("Game.exe", "Game.exe").Replace(Hash, Hash.ToUpperInvariant()),
            Json("Game.exe", "Game.exe").Replace("\"1.0.0\"", "\" \""), Json("Game.exe"),
        })
            Assert.Throws<InvalidDataException>(() => Manifest.FromJson(bad));

        Assert.NotNull(LatestInfo.FromJson(new LatestInfo("1.0.0", "manifests/1.0.0.json", new LauncherInfo(1, Hash)).ToJson()).Launcher);
        // These latest.json entries are refused: a manifest path with "..", an empty version, a
        // launcher entry whose first value is 0, and a launcher hash that is not 64 characters
        // long.
        foreach (var bad in new[]
        {
            new LatestInfo("1.0.0", "../manifests/1.0.0.json"), new LatestInfo("", "manifests/1.0.0.json"),
            new LatestInfo("1.0.0", "manifests/1.0.0.json", new LauncherInfo(0, Hash)),
            new LatestInfo("1.0.0", "manifests/1.0.0.json", new LauncherInfo(1, "abc")),
        })
            Assert.Throws<InvalidDataException>(() => LatestInfo.FromJson(bad.ToJson()));
    }

    /// <summary>A launcher build to publish: Launcher.exe holding "new launcher".</summary>
    string NewLauncher() => Path.Combine(Build("new", ("Launcher.exe", "new launcher")), "Launcher.exe");

    [Fact]
    public async Task SelfUpdateSwapsTheExecutable()
    {
        string store = Store(), exe = Path.Combine(Dir("launcher"), "Launcher.exe");
        LauncherInfo published = ReleasePublisher.PublishLauncher(NewLauncher(), store);
        File.WriteAllText(exe, "old launcher");
        var updater = new LauncherSelfUpdater(new DirectoryUpdateSource(store), exe);

        // The local executable's content differs from the published launcher, so CheckAsync
        // returns the published entry.
        LauncherInfo? found = await updater.CheckAsync();
        Assert.Equal(published, found);
        await updater.ApplyAsync(found!);
        Assert.Equal("new launcher", File.ReadAllText(exe));
        // The previous executable is kept beside the new one under the ".old" suffix.
        Assert.Equal("old launcher", File.ReadAllText(exe + ".old"));
        // Once the content matches, no update is reported.
        Assert.Null(await updater.CheckAsync());

        File.WriteAllText(exe + ".new", "");
        File.WriteAllText(exe + ".new.part", "");
        // CleanUp removes the leftover ".new" and ".new.part" files as well as ".old", leaving
        // only the executable.
        updater.CleanUp();
        Assert.Equal(["Launcher.exe"], Directory.GetFiles(Path.GetDirectoryName(exe)!).Select(Path.GetFileName));
    }

    [Fact]
    public async Task SelfUpdateRefusesADamagedDownload()
    {
        string store = Store(), exe = Path.Combine(Dir("launcher"), "Launcher.exe");
        LauncherInfo published = ReleasePublisher.PublishLauncher(NewLauncher(), store);
        // The stored launcher object no longer matches its published Sha256, so the download must
        // be refused.
        File.WriteAllText(Path.Combine(store, Manifest.ObjectPath(published.Sha256)), "bad launcher");
        File.WriteAllText(exe, "old launcher");

        await Assert.ThrowsAsync<InvalidDataException>(() => new LauncherSelfUpdater(new DirectoryUpdateSource(store), exe).ApplyAsync(published));
        // The refused download leaves the running executable unchanged.
        Assert.Equal("old launcher", File.ReadAllText(exe));
    }
}

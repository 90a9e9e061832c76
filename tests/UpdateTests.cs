using Zenvetix.Update;

namespace Zenvetix.Tests;

/// <summary>The update jobs as the launcher joins them: a store made by ReleasePublisher, read
/// through an IUpdateSource by GameUpdater.</summary>
public sealed class UpdateTests : IDisposable
{
    readonly string _root = Path.Combine(Path.GetTempPath(), "zenvetix-tests-" + Guid.NewGuid().ToString("N"));

    string Dir(string name) => Directory.CreateDirectory(Path.Combine(_root, name)).FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>Writes a build folder holding the given files (path, text).</summary>
    string Build(string name, params (string Path, string Text)[] files)
    {
        string dir = Dir(name);
        foreach (var (path, text) in files)
        {
            string full = Path.Combine(dir, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, text);
        }
        return dir;
    }

    [Fact]
    public async Task InstallFromFolderStore()
    {
        string store = Dir("store"), install = Dir("game");
        ReleasePublisher.Publish(Build("build1", ("Game.exe", "exe"), ("data/a.pak", "aaaa")), "1.0.0", "Game.exe", store);

        var updater = new GameUpdater(new DirectoryUpdateSource(store), install);
        Manifest latest = await updater.FetchLatestAsync();
        await updater.ApplyAsync(updater.Plan(latest));

        Assert.Equal("aaaa", File.ReadAllText(Path.Combine(install, "data", "a.pak")));
        Assert.Equal("1.0.0", updater.Installed()!.Version);
        Assert.Equal(Path.Combine(install, "Game.exe"), updater.InstalledExecutable());
    }

    [Fact]
    public async Task SelfUpdateSwapsTheExecutable()
    {
        string store = Dir("store"), exe = Path.Combine(Dir("launcher"), "Launcher.exe");
        ReleasePublisher.Publish(Build("build1", ("Game.exe", "exe")), "1.0.0", "Game.exe", store);
        LauncherInfo published = ReleasePublisher.PublishLauncher(Path.Combine(Build("new", ("Launcher.exe", "new launcher")), "Launcher.exe"), store);
        File.WriteAllText(exe, "old launcher");
        var updater = new LauncherSelfUpdater(new DirectoryUpdateSource(store), exe);

        LauncherInfo? found = await updater.CheckAsync();
        Assert.Equal(published, found);
        await updater.ApplyAsync(found!);
        Assert.Equal("new launcher", File.ReadAllText(exe));
        Assert.Equal("old launcher", File.ReadAllText(exe + ".old"));
        Assert.Null(await updater.CheckAsync());

        File.WriteAllText(exe + ".new", "");
        File.WriteAllText(exe + ".new.part", "");
        updater.CleanUp();
        Assert.Equal(["Launcher.exe"], Directory.GetFiles(Path.GetDirectoryName(exe)!).Select(Path.GetFileName));
    }

    [Fact]
    public async Task SelfUpdateRefusesADamagedDownload()
    {
        string store = Dir("store"), exe = Path.Combine(Dir("launcher"), "Launcher.exe");
        ReleasePublisher.Publish(Build("build1", ("Game.exe", "exe")), "1.0.0", "Game.exe", store);
        LauncherInfo published = ReleasePublisher.PublishLauncher(Path.Combine(Build("new", ("Launcher.exe", "new launcher")), "Launcher.exe"), store);
        File.WriteAllText(Path.Combine(store, Manifest.ObjectPath(published.Sha256)), "bad launcher");
        File.WriteAllText(exe, "old launcher");

        await Assert.ThrowsAsync<InvalidDataException>(() => new LauncherSelfUpdater(new DirectoryUpdateSource(store), exe).ApplyAsync(published));
        Assert.Equal("old launcher", File.ReadAllText(exe));
    }
}

using Zenvetix.Update;

namespace Zenvetix.Tests;

/// <summary>A temporary folder per test, with build folders and stores made in it.</summary>
public abstract class StoreTest : IDisposable
{
    readonly string _root = Path.Combine(Path.GetTempPath(), "zenvetix-tests-" + Guid.NewGuid().ToString("N"));

    protected string Dir(string name) => Directory.CreateDirectory(Path.Combine(_root, name)).FullName;

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    /// <summary>Writes a build folder holding the given files (path, text).</summary>
    protected string Build(string name, params (string Path, string Text)[] files)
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

    /// <summary>A store holding version 1.0.0 of a small build: Game.exe and data/a.pak.</summary>
    protected string Store()
    {
        string store = Dir("store");
        ReleasePublisher.Publish(Build("build1", ("Game.exe", "exe"), ("data/a.pak", "aaaa")), "1.0.0", "Game.exe", store);
        return store;
    }
}

/*
 * Tests the launcher in two ways: how options become LauncherSettings and pick an update source,
 * and whole runs of the launcher. First the launcher executable runs against a store newly
 * published by StoreTest, and the test checks the install it made and the snapshot file. Then a
 * LauncherForm runs on a second thread against that same install. Each run must close on its own
 * within 60 seconds, or the test fails.
 */
using System.Diagnostics;
using Zenvetix.Launcher;
using Zenvetix.Update;

namespace Zenvetix.Tests;

/// <summary>The launcher program: its options, and the program itself started under Xvfb.</summary>
public sealed class LauncherTests : StoreTest
{
    [Fact]
    public void OptionsAndSource()
    {
        // When --source is given twice, the later value ("b") wins; --updated sets JustUpdated;
        // --other is not recognized and is kept.
        var settings = LauncherSettings.FromArgs(["--source=a", "--install=game", "--source=b", "--updated", "--other"]);
        Assert.Equal(("b", "game", null, true), (settings.Source, settings.InstallDir, settings.Snapshot, settings.JustUpdated));
        // Only --updated is removed from Args; the other options are passed on as given.
        Assert.Equal(["--source=a", "--install=game", "--source=b", "--other"], settings.Args);

        Assert.Null((settings with { Source = " " }).CreateSource());
        Assert.IsType<HttpUpdateSource>((settings with { Source = "https://updates.example/" }).CreateSource());
        // Any non-empty source that is not http(s), even an ftp URL, is read as a folder path.
        Assert.IsType<DirectoryUpdateSource>((settings with { Source = "ftp://updates.example/" }).CreateSource());
    }

    [Fact]
    public void LauncherInstallsSnapshotsAndCloses()
    {
        string store = Store(), install = Dir("game"), snapshot = Path.Combine(Dir("shots"), "launcher.png");
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Zenvetix.Launcher.exe");

        // Each option is quoted so that temporary paths with spaces reach the launcher as one
        // argument.
        using var launcher = Process.Start(new ProcessStartInfo(exe, $"\"--source={store}\" \"--install={install}\" \"--snapshot={snapshot}\"") { UseShellExecute = false })!;
        Assert.True(launcher.WaitForExit(60_000), "the launcher did not close on its own");

        Assert.Equal("1.0.0", new GameUpdater(new DirectoryUpdateSource(store), install).Installed()?.Version);
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(snapshot).Take(4));

        // Started again, in this process: nothing to download, and the status says the game is ready.
        var form = new LauncherForm(new LauncherSettings(store, install, snapshot));
        // The first control is captured before the run so its text can still be read after the
        // form has closed.
        var status = form.Controls[0];
        var ui = new Thread(() => System.Windows.Forms.Application.Run(form));
        // Windows Forms needs a single-threaded apartment thread to run a form.
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(ui.Join(60_000), "the launcher did not close on its own");
        Assert.Equal("¡Listo para jugar!", status.Text);
    }
}

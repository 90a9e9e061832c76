/*
 * Sets up Windows Forms, then runs the launcher window built from the command-line arguments until
 * it closes.
 */
namespace Zenvetix.Launcher;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new LauncherForm(LauncherSettings.FromArgs(args)));
    }
}

// Stand-in for the game, which is not part of this project: the launcher installs, updates,
// repairs and starts it. It only shows that it was started: its folder, its arguments and the
// data file of its build.
namespace Zenvetix.Game;

public static class Program
{
    public static void Main(string[] args)
    {
        Console.WriteLine($"Juego de prueba iniciado en {Environment.CurrentDirectory}");
        Console.WriteLine($"Argumentos: [{string.Join(", ", args)}]");
        Console.WriteLine(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.txt")));
    }
}

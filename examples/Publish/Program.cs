// Ejemplo de la biblioteca: publica una versión del juego, o un launcher, en la carpeta del servidor.
using Zenvetix.Update;

if (args is ["--launcher", var launcher, var launcherStore])
{
    Console.WriteLine(ReleasePublisher.PublishLauncher(launcher, launcherStore));
    return 0;
}
if (args is [var build, var version, var executable, var store])
{
    var result = ReleasePublisher.Publish(build, version, executable, store);
    Console.WriteLine($"Versión {result.Manifest.Version}: {result.Manifest.Files.Count} archivos, "
        + $"{result.NewObjects} objetos nuevos ({result.NewBytes} bytes)");
    return 0;
}
Console.Error.WriteLine("Uso: Publish <carpeta del build> <versión> <ejecutable> <carpeta del servidor>");
Console.Error.WriteLine("     Publish --launcher <launcher.exe> <carpeta del servidor>");
return 1;

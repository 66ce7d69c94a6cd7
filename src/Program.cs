using Avalonia;

namespace LorroNo.Launcher;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Le serveur choisi fixe l'instance, dont dépendent les dossiers et les ports :
        // il passe avant tout le reste.
        ServeurChoisi.Appliquer(args);
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using LorroNo.Launcher.UI;

namespace LorroNo.Launcher;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Only the classic desktop lifetime gets a main window. Under any other lifetime no window
        // is created here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // --minimized : la valeur que StartupShortcut écrit dans la clé Run.
            desktop.MainWindow = new MainWindow
            {
                WindowState = desktop.Args?.Contains("--minimized") == true ? WindowState.Minimized : WindowState.Normal,
            };
        }
        base.OnFrameworkInitializationCompleted();
    }
}

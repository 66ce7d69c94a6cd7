using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace LorroNo.Launcher.UI;

/// <summary>
/// Centred message dialogs with the same skin as the launcher, shown modally
/// over the owner window.
/// </summary>
internal static class Dialogs
{
    /// <summary>
    /// Completes only once the dialog has been closed, whether by the button or by the window
    /// frame.
    /// </summary>
    public static async Task ShowAsync(Window owner, string title, string message, string accept)
    {
        var window = new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = new SolidColorBrush(LauncherSkin.Of(0xFF0D0603)),
            FontFamily = LauncherSkin.Title,
        };
        var ok = ChromedButton(accept, "green");
        ok.HorizontalAlignment = HorizontalAlignment.Center;
        ok.Click += (_, _) => window.Close();

        // MaxWidth together with wrapping keeps long messages at 380 wide; SizeToContent then
        // sizes the window to fit.
        var root = new StackPanel { Spacing = 18, MaxWidth = 380 };
        root.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            FontSize = 13,
            Foreground = new SolidColorBrush(LauncherSkin.BaseText),
        });
        root.Children.Add(ok);

        window.Content = new Border
        {
            BorderThickness = new Thickness(2),
            BorderBrush = new SolidColorBrush(LauncherSkin.GoldBorder),
            CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(LauncherSkin.CardFill),
            Padding = new Thickness(24),
            Child = root,
        };
        await window.ShowDialog(owner);
    }

    public static async Task<bool> ConfirmAsync(
        Window owner, string title, string message, string yes, string no)
    {
        // Stays false unless "yes" is clicked, so closing the window any other way counts as "no".
        var answer = false;
        var window = new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = new SolidColorBrush(LauncherSkin.Of(0xFF0D0603)),
            FontFamily = LauncherSkin.Title,
        };
        // The affirmative button takes the "danger" class, so confirmation reads as the risky
        // choice.
        var yesButton = ChromedButton(yes, "danger");
        var noButton = ChromedButton(no, "purple");
        yesButton.Click += (_, _) => { answer = true; window.Close(); };
        noButton.Click += (_, _) => window.Close();

        var root = new StackPanel { Spacing = 18, MaxWidth = 380 };
        root.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            FontSize = 13,
            Foreground = new SolidColorBrush(LauncherSkin.BaseText),
        });
        // "No" is placed first, which puts it on the left of "yes".
        root.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children = { noButton, yesButton },
        });

        window.Content = new Border
        {
            BorderThickness = new Thickness(2),
            BorderBrush = new SolidColorBrush(LauncherSkin.GoldBorder),
            CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(LauncherSkin.CardFill),
            Padding = new Thickness(24),
            Child = root,
        };
        await window.ShowDialog(owner);
        // Read only after ShowDialog returns, when any click handler has already run.
        return answer;
    }

    /// <summary>
    /// The colour is added as a style class next to "launcher"; a name with no matching style
    /// simply keeps the base look.
    /// </summary>
    internal static Button ChromedButton(string text, string colour)
    {
        var b = new Button { Height = 36, MinWidth = 120, };
        b.Classes.Add("launcher");
        b.Classes.Add(colour);
        b.Content = new TextBlock
        {
            Text = text,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        return b;
    }
}

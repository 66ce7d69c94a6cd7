using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;

namespace LorroNo.Launcher.UI;

/// <summary>Avis passager en bas de la fenêtre.</summary>
internal static class ToastNotifier
{
    private static readonly ConditionalWeakTable<Window, WindowNotificationManager> Gestionnaires = new();

    public static void Mostrar(Window fenetre, string titre, string message)
    {
        WindowNotificationManager gestionnaire = Gestionnaires.GetValue(fenetre,
            f => new WindowNotificationManager(f) { Position = NotificationPosition.BottomRight, MaxItems = 3 });
        // Un gestionnaire tout juste créé n'a pas encore son modèle : sans lui, l'avis serait perdu.
        gestionnaire.ApplyTemplate();
        gestionnaire.Show(new Notification(titre, message, NotificationType.Information, TimeSpan.FromSeconds(5)));
    }
}

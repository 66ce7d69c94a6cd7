using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LorroNo.Launcher.UI;
using Microsoft.AspNetCore.Builder;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(LorroNo.Launcher.Tests.Banc))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorroNo.Launcher.Tests;

/// <summary>
/// Banc d'essai : profil et dossiers du launcher dans un dossier temporaire, bouchon du
/// serveur (stubs/Serveur) démarré dans le processus sur une adresse de bouclage tirée au
/// hasard (le port est celui que le launcher impose), réglages « hote » et « site » dessus.
/// </summary>
public sealed class Banc : IAsyncDisposable
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .WithInterFont()
            .With(new FontManagerOptions { DefaultFamilyName = "fonts:Inter#Inter" });

    public string Dossier { get; }
    public string DossierServeur => Path.Combine(Dossier, "serveur");
    private WebApplication? _serveur;

    private Banc(string dossier) => Dossier = dossier;

    /// <summary>Sans <paramref name="attendreManifeste"/>, le bouchon calcule peut-être encore son manifeste (503).</summary>
    public static async Task<Banc> DemarrerAsync(bool attendreManifeste = true, string? versionLauncher = null)
    {
        var banc = new Banc(Directory.CreateTempSubdirectory("lorrono").FullName);
        // GetFolderPath ne rend ces dossiers que s'ils existent.
        foreach ((string variable, string nom) in new[] { ("XDG_CONFIG_HOME", "config"), ("XDG_DATA_HOME", "data") })
            Environment.SetEnvironmentVariable(variable, Directory.CreateDirectory(Path.Combine(banc.Dossier, nom)).FullName);
        LorroNo.Instancia.Choisir("gwo");

        string source = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/Serveur"));
        foreach (string fichier in Directory.EnumerateFiles(Path.Combine(source, "jeu"), "*", SearchOption.AllDirectories)
                     .Append(Path.Combine(source, "donnees.json")))
        {
            string cible = Path.Combine(banc.DossierServeur, Path.GetRelativePath(source, fichier));
            Directory.CreateDirectory(Path.GetDirectoryName(cible)!);
            File.Copy(fichier, cible);
        }
        string donnees = Path.Combine(banc.DossierServeur, "donnees.json");
        if (versionLauncher != null)
            File.WriteAllText(donnees, File.ReadAllText(donnees).Replace("\"version\": \"1.5.3\", \"notes\"", $"\"version\": \"{versionLauncher}\", \"notes\""));
        // Sans attente, 20 fichiers : le bouchon met ses deux secondes pleines à les préparer.
        for (int i = 0; !attendreManifeste && i < 15; i++)
            File.WriteAllText(Path.Combine(banc.DossierServeur, "jeu", $"essai{i}.txt"), $"{i}");
        string hote = $"127.{Random.Shared.Next(1, 255)}.{Random.Shared.Next(1, 255)}.{Random.Shared.Next(2, 255)}";
        banc._serveur = Serveur.Creer(banc.DossierServeur, $"http://{hote}:8888", $"http://{hote}:8889");
        await banc._serveur.StartAsync();
        LauncherPreferences.Escribir("hote", hote);
        LauncherPreferences.Escribir("site", $"http://{hote}:8888");
        // Le changelog du bouchon est déjà vu : ses dialogues ne gênent pas les autres tests.
        LauncherPreferences.DernierChangelog = 1;
        using var http = new HttpClient();
        while (attendreManifeste && !(await http.GetAsync($"http://{hote}:8888/client/manifest")).IsSuccessStatusCode)
            await Task.Delay(50);
        return banc;
    }

    public async Task ArreterServeurAsync()
    {
        if (_serveur != null)
            await _serveur.DisposeAsync();
        _serveur = null;
    }

    public async ValueTask DisposeAsync()
    {
        await ArreterServeurAsync();
        Directory.Delete(Dossier, true);
    }

    /// <summary>La fenêtre principale, ouverte, avec ces comptes ajoutés par la section Comptes.</summary>
    public static async Task<MainWindow> OuvrirAsync(params string[] logins)
    {
        var fenetre = new MainWindow();
        fenetre.Show();
        foreach (string login in logins)
        {
            int avant = fenetre.ListaCuentas.ItemCount;
            fenetre.CampoLoginCuenta.Text = login;
            fenetre.CampoMotDePasseCuenta.Text = login + "123";
            Cliquer(fenetre.BotonAjouterCuenta);
            await AttendreAsync(() => fenetre.ListaCuentas.ItemCount > avant);
        }
        return fenetre;
    }

    public static void Cliquer(Button bouton) => bouton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Clique l'entrée de navigation de la section (Tag = nom de la section), puis attend la condition.</summary>
    public static Task SectionAsync(MainWindow fenetre, string section, Func<bool> chargee)
    {
        Cliquer(fenetre.Navegacion.Children.OfType<Button>().Single(b => (string?)b.Tag == section));
        return AttendreAsync(chargee);
    }

    public static async Task AttendreAsync(Func<bool> condition)
    {
        for (int i = 0; i < 500 && !condition(); i++)
        {
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        Assert.True(condition(), "la condition attendue n'est jamais venue");
    }

    /// <summary>Le message du dialogue ouvert par Avisar (fermé ensuite), attendu.</summary>
    public static async Task<string> AvisAsync(MainWindow fenetre)
    {
        await AttendreAsync(() => fenetre.OwnedWindows.Count > 0);
        Window dialogue = fenetre.OwnedWindows[0];
        string texte = dialogue.GetLogicalDescendants().OfType<TextBlock>().First().Text ?? "";
        dialogue.Close();
        return texte;
    }

    /// <summary>Le texte des avis passagers (ToastNotifier) affichés sur la fenêtre.</summary>
    public static List<string> Toasts(MainWindow fenetre) => fenetre.GetVisualDescendants().OfType<NotificationCard>()
        .Select(c => (c.Content as INotification)?.Message ?? "").ToList();

    /// <summary>Les textes d'une liste de lignes (chaque ligne : Grid d'étiquettes, ou texte seul).</summary>
    public static List<string> Lignes(StackPanel liste) => liste.Children
        .Select(l => l is TextBlock t ? t.Text ?? "" : string.Join(" | ", l.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text)))
        .ToList();
}

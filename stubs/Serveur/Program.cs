// Bouchon (stand-in) du serveur du jeu et de son site web, pour faire tourner le launcher sans le
// vrai serveur : API minimale ASP.NET Core, état en mémoire chargé depuis donnees.json, dossier jeu/
// servi comme client du jeu.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

string dossier = args.Length > 0 ? args[0] : Directory.GetCurrentDirectory();
string[] adresses = ["http://127.0.0.1:8888", "http://127.0.0.1:8889"];
var app = Serveur.Creer(dossier, adresses);
await app.StartAsync();
Console.WriteLine($"Bouchon du serveur à l'écoute sur {string.Join(", ", adresses)} (dossier {Path.GetFullPath(dossier)})");
await app.WaitForShutdownAsync();

// Dans l'espace de noms global : un espace LorroNo.Serveur masquerait cette classe pour du code
// écrit dans LorroNo.* (les tests appellent Serveur.Creer).
public static class Serveur
{
    public static WebApplication Creer(string dossier, params string[] urls)
    {
        dossier = Path.GetFullPath(dossier);
        var donnees = Donnees.Charger(Path.Combine(dossier, "donnees.json"));
        var etat = new Etat(donnees);
        var jeu = new Jeu(Path.Combine(dossier, "jeu"));

        // Sans surveillance des fichiers de configuration : les tests créent beaucoup d'instances.
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            Args = ["--hostBuilder:reloadConfigOnChange=false"],
        });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(urls);
        var app = builder.Build();

        app.MapPost("/launcher/{accion}", async (string accion, HttpRequest requete) =>
        {
            string texte = await new StreamReader(requete.Body).ReadToEndAsync();
            JsonElement corps = default;
            try
            {
                if (!string.IsNullOrWhiteSpace(texte))
                {
                    corps = JsonSerializer.Deserialize<JsonElement>(texte);
                }
            }
            catch (JsonException)
            {
                return Results.Json(new { message = "requete-invalide" }, statusCode: 400);
            }
            string? autorisation = requete.Headers.Authorization;
            string? jeton = autorisation?.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) == true
                ? autorisation[7..].Trim()
                : null;
            var (statut, reponse) = etat.Traiter(accion, jeton, corps);
            return Results.Json(reponse, statusCode: statut);
        });

        app.MapGet("/client/manifest", () => jeu.Manifeste(donnees.Changelog?.Version ?? donnees.Launcher.Version));
        app.MapGet("/client/file", (string? p) => jeu.Chemin(p) is string chemin
            ? Results.File(chemin, "application/octet-stream", enableRangeProcessing: true)
            : Results.Json(new { message = "introuvable" }, statusCode: 404));

        app.MapGet("/api/launcher-version.php", () => donnees.Launcher);
        app.MapGet("/api/changelog-latest.php", () => donnees.Changelog is { } changelog
            ? Results.Json(changelog)
            : Results.Text("null", "application/json"));

        var arret = app.Lifetime.ApplicationStopping;
        _ = Task.Run(() => jeu.Preparer(arret), arret);
        return app;
    }
}

// Dossier du client du jeu : le premier calcul des empreintes se fait en tâche de fond (503 en
// attendant), ensuite chaque demande de manifeste relit le dossier.
internal sealed class Jeu(string racine)
{
    private readonly string racine = Path.GetFullPath(racine);
    private volatile bool pret;
    private int faits;
    private int total;

    private sealed record Fichier(string P, long S, string H);

    public void Preparer(CancellationToken arret)
    {
        try
        {
            var chemins = Lister();
            total = chemins.Count;
            // Petite pause par fichier pour que la préparation se voie, deux secondes au plus en tout.
            int pause = Math.Min(100, 2000 / Math.Max(1, total));
            Decrire(chemins, () =>
            {
                Interlocked.Increment(ref faits);
                arret.WaitHandle.WaitOne(pause);
            });
        }
        finally
        {
            pret = true;
        }
    }

    public IResult Manifeste(string version)
    {
        if (!pret)
        {
            return Results.Json(new { done = Volatile.Read(ref faits), total }, statusCode: 503);
        }
        var fichiers = Decrire(Lister(), null);
        string liste = string.Concat(fichiers.Select(f => $"{f.P}\t{f.S}\t{f.H}\n"));
        string id = Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(liste)));
        return Results.Json(new { id, version, total = fichiers.Sum(f => f.S), files = fichiers });
    }

    public string? Chemin(string? relatif)
    {
        if (string.IsNullOrEmpty(relatif))
        {
            return null;
        }
        string chemin = Path.GetFullPath(Path.Combine(racine, relatif));
        return chemin.StartsWith(racine + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(chemin)
            ? chemin
            : null;
    }

    private List<string> Lister() => Directory.Exists(racine)
        ? [.. Directory.EnumerateFiles(racine, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal)]
        : [];

    private List<Fichier> Decrire(List<string> chemins, Action? apresChaque)
    {
        var fichiers = new List<Fichier>();
        foreach (string chemin in chemins)
        {
            try
            {
                using var flux = File.OpenRead(chemin);
                string relatif = Path.GetRelativePath(racine, chemin).Replace('\\', '/');
                fichiers.Add(new Fichier(relatif, flux.Length, Convert.ToHexStringLower(SHA1.HashData(flux))));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Fichier disparu ou verrouillé entre la liste et la lecture : il est ignoré.
            }
            apresChaque?.Invoke();
        }
        return fichiers;
    }
}

using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LorroNo.Launcher.UI;

/// <summary>
/// Réglages du launcher : des lignes clé=valeur dans lanzador.cfg
/// (lanzadorSly.cfg pour l'instance secondaire). Les clés de compte
/// contiennent « cuenta », pour que l'instance secondaire n'en hérite jamais.
/// </summary>
internal static class LauncherPreferences
{
    /// <summary>Site de repli quand le réglage « site » est absent.</summary>
    public const string SiteMaj = "https://lorrono.invalid";

    public static string Path => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Talvavo", LorroNo.Instancia.EsSecundaria ? "lanzadorSly.cfg" : "lanzador.cfg");

    public static string WebSite => Leer("site") ?? "";

    public static bool HasWebSite => WebSite.Length > 0;

    /// <summary>Hôte du serveur du jeu (manifeste, fichiers, actions du launcher).</summary>
    public static string Hote => Leer("hote") ?? "lorrono.invalid";

    /// <summary>Débit maximal de téléchargement en octets/s (réglage « limite » en Ko/s) ; 0 = illimité.</summary>
    public static long LimiteDescarga => long.TryParse(Leer("limite"), out long ko) && ko > 0 ? ko * 1024 : 0;

    /// <summary>Id du dernier changelog montré au joueur.</summary>
    public static int DernierChangelog
    {
        get => int.TryParse(Leer("changelog"), out int id) ? id : 0;
        set => Escribir("changelog", value.ToString());
    }

    public static string? Leer(string cle) => Lignes().TryGetValue(cle, out string? valeur) ? valeur : null;

    /// <summary>Une valeur null retire la clé.</summary>
    public static void Escribir(string cle, string? valeur)
    {
        Dictionary<string, string> lignes = Lignes();
        if (valeur == null)
            lignes.Remove(cle);
        else
            lignes[cle] = valeur;
        Guardar(lignes);
    }

    /// <summary>Les comptes, une ligne « cuentaN=login, jeton, pseudo » chacun (séparés par des tabulations).</summary>
    public static List<TeamAccount> Cuentas() => Lignes()
        .Where(l => l.Key.StartsWith("cuenta", StringComparison.Ordinal) && int.TryParse(l.Key[6..], out _))
        .OrderBy(l => int.Parse(l.Key[6..]))
        .Select(l => l.Value.Split('\t'))
        .Where(c => c.Length == 3)
        .Select(c => new TeamAccount { Login = c[0], Token = c[1], Nickname = c[2] })
        .ToList();

    public static void GuardarCuentas(IReadOnlyList<TeamAccount> cuentas, string? activa)
    {
        Dictionary<string, string> lignes = Lignes();
        foreach (string cle in lignes.Keys.Where(k => k.Contains("cuenta")).ToList())
            lignes.Remove(cle);
        for (int i = 0; i < cuentas.Count; i++)
            lignes[$"cuenta{i}"] = $"{cuentas[i].Login}\t{cuentas[i].Token}\t{cuentas[i].Nickname}";
        if (activa != null)
            lignes["cuentaActiva"] = activa;
        Guardar(lignes);
    }

    /// <summary>Le compte actif : celui choisi, sinon le premier.</summary>
    public static TeamAccount? CuentaActiva()
    {
        List<TeamAccount> cuentas = Cuentas();
        string? activa = Leer("cuentaActiva");
        return cuentas.FirstOrDefault(c => c.Login == activa) ?? cuentas.FirstOrDefault();
    }

    private static Dictionary<string, string> Lignes()
    {
        var lignes = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!File.Exists(Path))
            return lignes;
        foreach (string ligne in File.ReadAllLines(Path))
        {
            int egal = ligne.IndexOf('=');
            if (egal > 0)
                lignes[ligne[..egal].Trim()] = ligne[(egal + 1)..];
        }
        return lignes;
    }

    private static void Guardar(Dictionary<string, string> lignes)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        File.WriteAllLines(Path, lignes.Select(l => $"{l.Key}={l.Value}"));
    }
}

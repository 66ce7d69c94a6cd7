using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using LorroNo;
using LorroNo.Launcher.UI;

namespace LorroNo.Launcher;

/// <summary>
/// Choix du serveur : le serveur voulu vient de l'argument --serveur= ou,
/// à défaut, du fichier mémorisé. Basculer relance le launcher contre un
/// autre serveur.
/// </summary>
internal static class ServeurChoisi
{
    private static string Fichier => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Talvavo", "serveur.txt");

    internal static void Appliquer(string[] args)
    {
        try
        {
            // L'instance qu'on remplace est peut-être encore vivante : on
            // attend qu'elle se ferme.
            string? attendre = args.FirstOrDefault(a => a.StartsWith("--attendre=", StringComparison.Ordinal));
            // "--attendre=" is 11 characters long, so [11..] leaves only the process id.
            if (attendre != null && int.TryParse(attendre[11..], out int pid))
            {
                try
                {
                    using var autre = Process.GetProcessById(pid);
                    // Waits at most 15 s, then carries on even if the old instance is still
                    // running.
                    autre.WaitForExit(15000);
                }
                catch { /* déjà partie */ }
            }

            // If already secondary, the saved choice and the --serveur= argument are both ignored.
            if (Instancia.EsSecundaria) return;

            string? ligne = args.FirstOrDefault(a => a.StartsWith("--serveur=", StringComparison.Ordinal));
            // Precedence is the command-line argument, then the saved file, then "gwo".
            // "--serveur=" is 10 characters long.
            string voulu = ligne != null ? ligne[10..]
                : File.Exists(Fichier) ? File.ReadAllText(Fichier).Trim() : "gwo";

            Instancia.Choisir(voulu);

            // The check is repeated after Choisir, so the profile is copied only when this choice
            // made the instance secondary.
            if (Instancia.EsSecundaria) PreparerProfilSly();
        }
        catch { }
    }

    /// <summary>
    /// Change de serveur en redémarrant.
    /// </summary>
    internal static void Basculer(string serveur)
    {
        try
        {
            // Saving can fail silently; the restart still carries the choice in --serveur=.
            Directory.CreateDirectory(Path.GetDirectoryName(Fichier)!);
            File.WriteAllText(Fichier, serveur);
        }
        catch { }

        string? exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return;

        // The new instance gets this process id so it can wait for this one to close before
        // starting.
        Process.Start(new ProcessStartInfo(exe)
        {
            ArgumentList = { $"--serveur={serveur}", $"--attendre={Environment.ProcessId}" },
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
        });
    }

    /// <summary>
    /// Crée le profil de cette instance à partir du profil principal, sans
    /// jamais reprendre les clés de compte.
    /// </summary>
    private static void PreparerProfilSly()
    {
        string sly = LauncherPreferences.Path;
        string principal = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Talvavo", "lanzador.cfg");

        // Profil principal absent, ou profil de cette instance déjà présent :
        // on ne touche à rien.
        if (File.Exists(sly) || !File.Exists(principal)) return;

        // Lines with no '=', or with '=' first, are dropped. Keys are compared in lower case, so
        // "TokenJeu=..." and "MonCompte=..." are both left out.
        string[] herite = File.ReadAllLines(principal)
            .Where(l =>
            {
                int egal = l.IndexOf('=');
                if (egal <= 0) return false;
                string cle = l[..egal].Trim().ToLowerInvariant();
                return cle != "cliente"
                    && !cle.Contains("cuenta") && !cle.Contains("token")
                    && !cle.Contains("compte") && !cle.Contains("account");
            })
            .ToArray();

        Directory.CreateDirectory(Path.GetDirectoryName(sly)!);
        File.WriteAllLines(sly, herite);
    }
}

using LorroNo.Launcher.Install;
using LorroNo.Launcher.UI;

namespace LorroNo.Launcher.Tests;

/// <summary>Les règles de ManagedClient contre le bouchon du serveur.</summary>
public class ManagedClientTests
{
    [Fact]
    public async Task Attend_le_manifeste_en_preparation_puis_installe()
    {
        // Without waiting, the client first meets the stub's 503 while it prepares.
        await using Banc banc = await Banc.DemarrerAsync(attendreManifeste: false);
        var client = new ManagedClient(LauncherPreferences.Hote, Path.Combine(banc.Dossier, "installe"));
        var phases = new List<string>();

        await client.InstallAsync(new SynchronousProgress(p => phases.Add(p.Phase)), CancellationToken.None);

        // The second report, not the first, is the wait on the manifest.
        Assert.Equal("preparing", phases[1]);
        Assert.Equal("done", phases[^1]);
        Assert.True(client.IsInstalled);
    }

    [Fact]
    public async Task Reprend_un_part_et_supprime_ce_que_le_manifeste_n_a_plus()
    {
        await using Banc banc = await Banc.DemarrerAsync();
        string racine = Path.Combine(banc.Dossier, "installe");
        var client = new ManagedClient(LauncherPreferences.Hote, racine);
        await client.InstallAsync(null, CancellationToken.None);

        string serveur = Path.Combine(banc.DossierServeur, "jeu");
        File.Delete(Path.Combine(serveur, "data", "i18n.d2i"));
        string nouveau = File.ReadAllText(Path.Combine(serveur, "config.xml")) + "<!-- suite -->";
        File.WriteAllText(Path.Combine(serveur, "config.xml"), nouveau);
        // Le début déjà reçu : seule la suite est demandée (Range).
        File.WriteAllText(Path.Combine(racine, "Jeu", "config.xml.part"), nouveau[..10]);

        InstallPlan plan = (await client.CheckAsync(CancellationToken.None))!;
        Assert.Equal(["config.xml"], plan.ToDownload.Select(f => f.P));
        Assert.Equal(["data/i18n.d2i"], plan.ToDelete);
        // A fresh client works only from what is on disk, not from the first client's memory.
        await new ManagedClient(LauncherPreferences.Hote, racine).InstallAsync(null, CancellationToken.None);

        Assert.Equal(nouveau, File.ReadAllText(Path.Combine(racine, "Jeu", "config.xml")));
        Assert.False(File.Exists(Path.Combine(racine, "Jeu", "config.xml.part")));
        Assert.False(File.Exists(Path.Combine(racine, "Jeu", "data", "i18n.d2i")));
    }

    /// <summary>Progress&lt;T&gt; rapporte plus tard, sur le pool : ici, tout de suite et dans l'ordre.</summary>
    private sealed class SynchronousProgress(Action<InstallProgress> action) : IProgress<InstallProgress>
    {
        public void Report(InstallProgress value) => action(value);
    }
}

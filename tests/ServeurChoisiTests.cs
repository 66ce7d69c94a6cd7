using LorroNo.Launcher.UI;

namespace LorroNo.Launcher.Tests;

public class ServeurChoisiTests
{
    [Fact]
    public async Task Le_serveur_vient_de_l_argument_sinon_du_choix_memorise()
    {
        await using Banc banc = await Banc.DemarrerAsync();
        string memorise = Path.Combine(banc.Dossier, "config", "Talvavo", "serveur.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(memorise)!);
        File.WriteAllText(memorise, "sly");

        // The argument overrides the remembered "sly", giving the primary instance with the port
        // unchanged.
        ServeurChoisi.Appliquer(["--serveur=gwo"]);
        Assert.False(LorroNo.Instancia.EsSecundaria);
        Assert.Equal(8888, LorroNo.Instancia.Port(8888));

        // Without an argument the remembered choice applies, and the secondary instance shifts the
        // port by one, 8888 to 8889.
        ServeurChoisi.Appliquer([]);
        Assert.True(LorroNo.Instancia.EsSecundaria);
        Assert.Equal(8889, LorroNo.Instancia.Port(8888));
        Assert.Equal("JeuSly", LorroNo.Instancia.DossierJeu);
    }

    [Fact]
    public async Task Le_profil_secondaire_reprend_les_reglages_sans_comptes_ni_jetons()
    {
        await using Banc banc = await Banc.DemarrerAsync();
        string principal = LauncherPreferences.Path;
        string[] reglages = File.ReadAllLines(principal);
        File.AppendAllLines(principal, ["cuenta0=alice\tjeton\tAlice", "cuentaActiva=alice", "TokenJeu=x", "MonCompte=y", "cliente=z", "=vide", "sans-egal"]);

        ServeurChoisi.Appliquer(["--serveur=sly"]);

        Assert.EndsWith("lanzadorSly.cfg", LauncherPreferences.Path);
        // Only the original settings are copied, and the account, token and malformed lines are
        // all dropped.
        Assert.Equal(reglages, File.ReadAllLines(LauncherPreferences.Path));
        Assert.Empty(LauncherPreferences.Cuentas());
    }
}

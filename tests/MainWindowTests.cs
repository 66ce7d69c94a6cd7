using Avalonia.Headless.XUnit;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using LorroNo.Launcher.Network;
using LorroNo.Launcher.UI;
using static LorroNo.Launcher.Tests.Banc;

namespace LorroNo.Launcher.Tests;

/// <summary>Les sections de la fenêtre, par leurs propres gestionnaires, contre le bouchon du serveur.</summary>
public class MainWindowTests
{
    [AvaloniaFact]
    public async Task La_navigation_montre_une_section_a_la_fois()
    {
        // Each test starts its own Banc, so the stub's state, preferences and folders start fresh
        // and are deleted when the test ends.
        await using Banc banc = await DemarrerAsync();
        MainWindow fenetre = await OuvrirAsync();
        Assert.True(fenetre.SeccionJugar.IsVisible);

        await SectionAsync(fenetre, "Bourse", () => fenetre.SeccionBourse.IsVisible);
        Assert.False(fenetre.SeccionJugar.IsVisible);
        // No account has been added yet, so the Bourse shows this hint instead of characters.
        Assert.Equal("Ajoute un compte pour utiliser la Bourse.", fenetre.PieKamasDisponibles.Text);
    }

    [AvaloniaFact]
    public async Task Un_compte_ajoute_est_garde_et_les_refus_sont_dits()
    {
        await using Banc banc = await DemarrerAsync();
        MainWindow fenetre = await OuvrirAsync("alice", "bob");
        // Selects bob, so the next window must restore bob as the active account.
        fenetre.ListaCuentas.SelectedIndex = 1;

        // The fields are empty again after the adds, so the missing-field message comes first.
        Cliquer(fenetre.BotonAjouterCuenta);
        Assert.Equal("Indique le nom de compte et le mot de passe.", await AvisAsync(fenetre));
        fenetre.CampoLoginCuenta.Text = "alice";
        fenetre.CampoMotDePasseCuenta.Text = "faux";
        Cliquer(fenetre.BotonAjouterCuenta);
        Assert.Equal("Nom de compte ou mot de passe incorrect.", await AvisAsync(fenetre));

        // Relu au démarrage suivant, le compte choisi en actif.
        MainWindow suivante = await OuvrirAsync();
        Assert.Equal(["Alice (alice)", "Bob (bob)"], suivante.ListaCuentas.Items.Select(c => c!.ToString()));
        Assert.Equal("bob", ((TeamAccount)suivante.ListaCuentas.SelectedItem!).Login);

        // With the stub stopped, the same valid credentials must give the unreachable message
        // rather than the wrong-password one.
        await banc.ArreterServeurAsync();
        fenetre.CampoLoginCuenta.Text = "alice";
        fenetre.CampoMotDePasseCuenta.Text = "alice123";
        Cliquer(fenetre.BotonAjouterCuenta);
        Assert.Equal("Serveur injoignable : réessaie plus tard.", await AvisAsync(fenetre));
    }

    [AvaloniaFact]
    public async Task La_bourse_echange_pose_une_offre_et_passe_un_ordre()
    {
        await using Banc banc = await DemarrerAsync();
        MainWindow fenetre = await OuvrirAsync("alice", "bob");
        await SectionAsync(fenetre, "Bourse", () => fenetre.ComboPersonajeBourse.ItemCount > 0);
        // French formatting uses a narrow no-break space (U+202F) as the thousands separator, so
        // it is turned into a plain space before comparing.
        Assert.Equal("1 200 Ogrines", fenetre.TextoSoldeOgrines.Text!.Replace('\u202F', ' '));
        Assert.Equal(["Aldrion (niv. 120)", "Selenya (niv. 85)", "Grimbald (niv. 60)"],
            fenetre.ComboPersonajeBourse.Items.Select(p => p!.ToString()));
        // Commas and narrow spaces are both turned into spaces, so either separator passes.
        Assert.Contains("10 000 kamas = 1 Ogrine", fenetre.PieTauxBourse.Text!.Replace('\u202F', ' ').Replace(',', ' '));
        Assert.Equal(2, fenetre.ListeOffresMarche.Children.Count);

        // 25 000 kamas d'Aldrion : 2 Ogrines.
        fenetre.CampoKamasBourse.Text = "25000";
        Cliquer(fenetre.BotonEchangerBourse);
        // 25 000 kamas at 10 000 per Ogrine gives 2.5, hence 2 Ogrines: 1 200 becomes 1 202.
        await AttendreAsync(() => fenetre.TextoSoldeOgrines.Text!.StartsWith("1\u202F202"));

        // Offre de vente de 100 Ogrines : réservées, visible dans « mes offres ».
        fenetre.CampoOgrinesOffre.Text = "100";
        fenetre.CampoTauxOffre.Text = "12000";
        Cliquer(fenetre.BotonCreerOffre);
        // The 100 offered Ogrines are reserved at once: 1 202 − 100 = 1 102.
        await AttendreAsync(() => Lignes(fenetre.ListeMesOffresMarche).Single().Contains("12\u202F000 K / Ogrine"));
        Assert.StartsWith("1\u202F102", fenetre.TextoSoldeOgrines.Text);

        // Achat au marché de 5 Ogrines à la meilleure offre (9 500) : 47 500 kamas de la banque WEB.
        fenetre.CampoOgrinesOrdre.Text = "5";
        Assert.Equal("ACHETER DES OGRINES", fenetre.TextoOrdreMarche.Text);
        Cliquer(fenetre.BotonOrdreMarche);
        // 1 102 + 5 = 1 107 Ogrines. The WEB bank held 50 000, and 50 000 − 47 500 = 2 500.
        await AttendreAsync(() => fenetre.TextoSoldeOgrines.Text!.StartsWith("1\u202F107"));
        Assert.Equal("2\u202F500 K", fenetre.TextoSoldeKamasWeb.Text);

        // 5 000 Ogrines at about 9 500 each costs far more than the 2 500 kamas left.
        fenetre.CampoOgrinesOrdre.Text = "5000";
        Cliquer(fenetre.BotonOrdreMarche);
        Assert.Equal("L'ordre a échoué.", await AvisAsync(fenetre));
    }

    [AvaloniaFact]
    public async Task Le_marche_met_un_personnage_en_vente()
    {
        await using Banc banc = await DemarrerAsync();
        MainWindow fenetre = await OuvrirAsync("alice", "bob");
        await SectionAsync(fenetre, "Marche", () => fenetre.ListeMesAnnoncesMarche.Children.Count > 0);
        Assert.Contains("Pikette", Lignes(fenetre.ListeAnnoncesMarche).Single());

        // Index 2 is Grimbald, in the same order as the Bourse list: Aldrion, Selenya, Grimbald.
        fenetre.ComboPersonajeMarche.SelectedIndex = 2;
        fenetre.CampoPrixMarche.Text = "1 500";
        Cliquer(fenetre.BotonVendrePersonnage);
        await AttendreAsync(() => Lignes(fenetre.ListeAnnoncesMarche).Count == 2);
        Assert.Contains("Grimbald", Lignes(fenetre.ListeAnnoncesMarche)[1]);

        // Le personnage est à bob : « mes annonces » d'alice, le compte actif, reste vide.
        Assert.Equal(["Aucune annonce en cours."], Lignes(fenetre.ListeMesAnnoncesMarche));
        // The same character a second time must be refused, whatever the price.
        fenetre.ComboPersonajeMarche.SelectedIndex = 2;
        fenetre.CampoPrixMarche.Text = "900";
        Cliquer(fenetre.BotonVendrePersonnage);
        Assert.Equal("Ce personnage est déjà en vente.", await AvisAsync(fenetre));
    }

    [AvaloniaFact]
    public async Task Le_pass_de_combat_montre_palier_et_progression()
    {
        await using Banc banc = await DemarrerAsync();
        MainWindow fenetre = await OuvrirAsync("alice");
        await SectionAsync(fenetre, "PassCombat", () => fenetre.ListePaliersPassCombat.Children.Count > 0);

        Assert.Equal("2 / 10", fenetre.TextoPalierPassCombat.Text);
        Assert.Equal("12 / 15 donjons vaincus pour le palier 3.", fenetre.TextoProgressionPassCombat.Text);
        Assert.Equal(10, fenetre.ListePaliersPassCombat.Children.Count);
        // Enabled because alice has 1 200 Ogrines, which covers the 500 the pass costs in the
        // other test.
        Assert.True(fenetre.BotonAcheterPassCombat.IsEnabled);
    }

    [AvaloniaFact]
    public async Task Le_profil_montre_les_comptes_et_change_pseudo_et_mot_de_passe()
    {
        await using Banc banc = await DemarrerAsync();
        MainWindow fenetre = await OuvrirAsync("alice", "bob");
        await SectionAsync(fenetre, "Comptes", () => fenetre.ListeHistorique.Children.Count > 0);
        Assert.Equal(2, fenetre.ListeComptes.Children.Count);
        // Lignes joins a row's labels with " | ".
        Assert.StartsWith("Alice (alice) | 1\u202F200 Ogrines", Lignes(fenetre.ListeComptes)[0]);

        fenetre.CampoNouveauPseudo.Text = "Alicia";
        Cliquer(fenetre.BotonChangerPseudo);
        await AttendreAsync(() => fenetre.TextoProfilCompte.Text == "Alicia (alice)");
        Assert.StartsWith("Alicia (alice)", Lignes(fenetre.ListeComptes)[0]);

        fenetre.CampoAncienMotDePasse.Text = "faux";
        fenetre.CampoNouveauMotDePasse.Text = "nouveau";
        Cliquer(fenetre.BotonChangerMotDePasse);
        Assert.Equal("L'ancien mot de passe est incorrect.", await AvisAsync(fenetre));
        fenetre.CampoAncienMotDePasse.Text = "alice123";
        fenetre.CampoNouveauMotDePasse.Text = "ab";
        Cliquer(fenetre.BotonChangerMotDePasse);
        // "ab" has 2 characters, below the minimum of 3.
        Assert.Equal("Le nouveau mot de passe doit faire entre 3 et 32 caractères.", await AvisAsync(fenetre));
    }

    [AvaloniaFact]
    public async Task Les_journaux_du_jeu_sont_envoyes()
    {
        await using Banc banc = await DemarrerAsync();
        // This sits under the XDG_DATA_HOME folder that Banc set, at data/Talvavo/Jeu/logs.
        string jeu = Path.Combine(banc.Dossier, "data", "Talvavo", "Jeu", "logs");
        Directory.CreateDirectory(jeu);
        File.WriteAllText(Path.Combine(jeu, "client.log"), "erreur de carte");
        MainWindow fenetre = await OuvrirAsync();

        Cliquer(fenetre.BotonEnvoyerJournaux);
        await AttendreAsync(() => Toasts(fenetre).Count == 1);
        // Without an account, the send is refused with a toast, not a dialog.
        Assert.Equal("Connecte-toi d'abord à ton compte dans le launcher.", Toasts(fenetre)[0]);

        // This window has alice added, so the same log can now be sent.
        fenetre = await OuvrirAsync("alice");
        Cliquer(fenetre.BotonEnvoyerJournaux);
        await AttendreAsync(() => Toasts(fenetre).Any(t => t.StartsWith("1 journal envoyé au staff")));
    }

    [AvaloniaFact]
    public async Task Jouer_installe_puis_met_a_jour_le_jeu()
    {
        await using Banc banc = await DemarrerAsync();
        MainWindow fenetre = await OuvrirAsync();
        await AttendreAsync(() => (string?)fenetre.BotonJeu.Content == "INSTALLER");

        Cliquer(fenetre.BotonJeu);
        await AttendreAsync(() => fenetre.TextoEstadoJuego.Text == "Le jeu est à jour.");
        string jeu = Path.Combine(banc.Dossier, "data", "Talvavo", "Jeu");
        string serveur = Path.Combine(banc.DossierServeur, "jeu");
        // Every file the stub serves must have arrived with the same content.
        foreach (string fichier in Directory.EnumerateFiles(serveur, "*", SearchOption.AllDirectories))
            Assert.Equal(File.ReadAllText(fichier), File.ReadAllText(Path.Combine(jeu, Path.GetRelativePath(serveur, fichier))));
        Assert.True(File.Exists(Path.Combine(banc.Dossier, "data", "Talvavo", "jeu.json")));
        Assert.False(fenetre.BotonJeu.IsVisible);

        // The stub rereads the folder on each manifest request, so this append changes one file's
        // size and hash.
        File.AppendAllText(Path.Combine(serveur, "config.xml"), "<!-- nouvelle version -->");
        // Returning to Jugar runs the check again.
        await SectionAsync(fenetre, "Jugar", () => (string?)fenetre.BotonJeu.Content == "METTRE À JOUR");
        Assert.StartsWith("Mise à jour disponible : 1 fichier(s)", fenetre.TextoEstadoJuego.Text);

        // The update then fails, and the button must offer a retry and stay enabled.
        await banc.ArreterServeurAsync();
        Cliquer(fenetre.BotonJeu);
        await AttendreAsync(() => (string?)fenetre.BotonJeu.Content == "RÉESSAYER");
        Assert.StartsWith("L'installation a échoué : ", fenetre.TextoEstadoJuego.Text);
        Assert.True(fenetre.BotonJeu.IsEnabled);
    }

    [AvaloniaFact]
    public async Task Au_lancement_une_version_plus_recente_puis_le_changelog_une_seule_fois()
    {
        // 1.6.0 is newer than the 1.5.3 in the stub's data, so the update notice appears.
        await using Banc banc = await DemarrerAsync(versionLauncher: "1.6.0");
        // This clears the "already seen" value Banc stored, so the changelog counts as unseen;
        // after it is shown, DernierChangelog must be 1 again.
        LauncherPreferences.Escribir("changelog", null);
        MainWindow fenetre = await OuvrirAsync();

        Assert.StartsWith("La version 1.6.0 du launcher est disponible", await AvisAsync(fenetre));
        // The update notice comes before the changelog; each AvisAsync closes its dialog so the
        // next one can be read.
        Assert.Equal("Le launcher a été mis à jour : version 1.5.3 du 2026-12-01.", await AvisAsync(fenetre));
        Assert.Equal(1, LauncherPreferences.DernierChangelog);

        await banc.ArreterServeurAsync();
        fenetre = await OuvrirAsync();
        // This only shows that no dialog opens within half a second once the changelog has been
        // seen and the server is gone.
        await Task.Delay(500);
        Assert.Empty(fenetre.OwnedWindows);
    }

    [AvaloniaFact]
    public async Task Les_reglages_gardent_la_limite_et_basculent_de_serveur()
    {
        await using Banc banc = await DemarrerAsync();
        MainWindow fenetre = await OuvrirAsync();
        Assert.False(fenetre.CasillaInicio.IsChecked);

        fenetre.CampoLimite.Text = "50";
        // The typed value is multiplied by 1 024: 50 is stored as 51 200.
        await AttendreAsync(() => LauncherPreferences.LimiteDescarga == 50 * 1024);
        fenetre.CampoLimite.Text = "0";
        await AttendreAsync(() => LauncherPreferences.LimiteDescarga == 0);

        Cliquer(fenetre.BotonBasculer);
        // Banc chose "gwo"; switching writes the other server into config/Talvavo/serveur.txt and
        // hides the window.
        Assert.Equal("sly", File.ReadAllText(Path.Combine(banc.Dossier, "config", "Talvavo", "serveur.txt")));
        Assert.False(fenetre.IsVisible);
    }

    [AvaloniaFact]
    public async Task La_bourse_depose_et_retire_des_kamas_et_change_d_onglet()
    {
        await using Banc banc = await DemarrerAsync();
        MainWindow fenetre = await OuvrirAsync("alice");
        await SectionAsync(fenetre, "Bourse", () => fenetre.ComboPersonajeBourse.ItemCount > 0);

        fenetre.CampoKamasBourse.Text = "30000";
        Cliquer(fenetre.BotonDeposerBanque);
        // Le solde WEB est rendu avant les personnages : attendre le pied, rendu en dernier.
        await AttendreAsync(() => fenetre.PieKamasDisponibles.Text == "Aldrion a 220\u202F000 kamas.");
        Assert.Equal("80\u202F000 K", fenetre.TextoSoldeKamasWeb.Text);

        fenetre.CampoKamasBourse.Text = "70000";
        Cliquer(fenetre.BotonRetirerBanque);
        // 80 000 − 70 000 = 10 000, so the next withdrawal of 20 000 is refused.
        await AttendreAsync(() => fenetre.TextoSoldeKamasWeb.Text == "10\u202F000 K");
        fenetre.CampoKamasBourse.Text = "20000";
        Cliquer(fenetre.BotonRetirerBanque);
        Assert.Equal("Pas assez de kamas dans la banque WEB.", await AvisAsync(fenetre));
        // Aldrion now holds 290 000, well under 900 000.
        fenetre.CampoKamasBourse.Text = "900000";
        Cliquer(fenetre.BotonDeposerBanque);
        Assert.Equal("Ce personnage n'a pas assez de kamas.", await AvisAsync(fenetre));

        // The kamas tab lists sell offers and switches the order button to selling.
        Cliquer(fenetre.PestanaMarcheKamas);
        Assert.StartsWith("Vend des kamas | 100 Ogrines", Lignes(fenetre.ListeOffresMarche).Single());
        Assert.Equal("VENDRE DES OGRINES", fenetre.TextoOrdreMarche.Text);
        Assert.True(fenetre.PestanaMarcheKamas.Classes.Contains("on"));
        Assert.False(fenetre.PestanaMarcheOgrines.Classes.Contains("on"));
    }

    [AvaloniaFact]
    public async Task Le_marche_ouvre_une_annonce_et_l_achete()
    {
        await using Banc banc = await DemarrerAsync();
        MainWindow fenetre = await OuvrirAsync("alice", "bob");
        await SectionAsync(fenetre, "Marche", () => fenetre.ComboPersonajeMarche.ItemCount == 3);
        fenetre.ComboPersonajeMarche.SelectedIndex = 2;
        fenetre.CampoPrixMarche.Text = "500";
        Cliquer(fenetre.BotonVendrePersonnage);
        await AttendreAsync(() => fenetre.ListeAnnoncesMarche.Children.Count == 2);

        // Index 1 is the listing just added, after Pikette's.
        Cliquer((Button)fenetre.ListeAnnoncesMarche.Children[1]);
        Assert.True(fenetre.CarteDetailAnnonce.IsVisible);
        Assert.Equal("Grimbald, niveau 60 : 500 Ogrines, vendu par Bob.", fenetre.TextoDetailAnnonce.Text);
        Cliquer(fenetre.BotonAcheterDetailAnnonce);
        await AttendreAsync(() => fenetre.ListeAnnoncesMarche.Children.Count == 1);
        List<TeamAccount> comptes = LauncherPreferences.Cuentas();
        // Alice: 1 200 − 500 = 700. Bob started with 100 and now has 100 + 500 = 600.
        Assert.Equal(700, LauncherService.GetCompteDetail(comptes[0].Token)!.Ogrines);
        Assert.Equal(600, LauncherService.GetCompteDetail(comptes[1].Token)!.Ogrines);
        Assert.Contains("Grimbald", LauncherService.GetCharacters(comptes[0].Token).Select(c => c.Name));

        Cliquer((Button)fenetre.ListeAnnoncesMarche.Children[0]);
        Cliquer(fenetre.BotonAcheterDetailAnnonce);
        // Pikette's price must be above the 700 Ogrines alice has left.
        Assert.Equal("Tu n'as pas assez d'Ogrines.", await AvisAsync(fenetre));
    }

    [AvaloniaFact]
    public async Task Le_pass_de_combat_s_achete_avec_assez_d_ogrines()
    {
        await using Banc banc = await DemarrerAsync();
        MainWindow fenetre = await OuvrirAsync("alice", "bob");
        await SectionAsync(fenetre, "PassCombat", () => fenetre.BotonAcheterPassCombat.IsVisible);

        Cliquer(fenetre.BotonAcheterPassCombat);
        await AttendreAsync(() => !fenetre.BotonAcheterPassCombat.IsVisible);
        // Alice: 1 200 − 500 = 700 after buying the pass.
        Assert.Equal(700, LauncherService.GetCompteDetail(LauncherPreferences.Cuentas()[0].Token)!.Ogrines);

        fenetre.ListaCuentas.SelectedIndex = 1;
        await SectionAsync(fenetre, "PassCombat", () => fenetre.BotonAcheterPassCombat.IsVisible);
        // Bob has 100 Ogrines, too few for the 500-Ogrine pass, so the button shows but stays
        // disabled.
        Assert.False(fenetre.BotonAcheterPassCombat.IsEnabled);
    }

    [AvaloniaFact]
    public async Task Le_profil_change_d_avatar_et_le_garde()
    {
        await using Banc banc = await DemarrerAsync();
        MainWindow fenetre = await OuvrirAsync("alice");
        await SectionAsync(fenetre, "Comptes", () => fenetre.ListeHistorique.Children.Count > 0);
        Assert.Null(fenetre.ImagenAvatarProfil.Source);

        // Sans affichage, le sélecteur de fichiers revient vide, comme annulé : rien ne change.
        Cliquer(fenetre.BotonChangerAvatar);
        await Task.Delay(200);
        Assert.Empty(fenetre.OwnedWindows);
        Assert.Null(fenetre.ImagenAvatarProfil.Source);

        using var png = new MemoryStream();
        new RenderTargetBitmap(new PixelSize(8, 8)).Save(png);
        png.Position = 0;
        // The picker is skipped by sending an 8×8 PNG straight to the handler.
        await fenetre.EnvoyerAvatarAsync(png);
        Assert.Equal(new PixelSize(8, 8), ((Bitmap)fenetre.ImagenAvatarProfil.Source!).PixelSize);

        MainWindow suivante = await OuvrirAsync();
        // A new window showing an avatar proves the server kept it.
        await SectionAsync(suivante, "Comptes", () => suivante.ImagenAvatarProfil.Source != null);

        // An empty stream is not a valid image and gets the refusal message.
        await fenetre.EnvoyerAvatarAsync(new MemoryStream());
        Assert.Equal("Cette image n'est pas acceptée (2 Mo au plus).", await AvisAsync(fenetre));
    }
}

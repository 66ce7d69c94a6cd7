using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using LorroNo.Launcher.Install;
using LorroNo.Launcher.Network;

namespace LorroNo.Launcher.UI;

public sealed partial class MainWindow : Window
{
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>Donjons à vaincre par palier du Pass de Combat (règle du serveur).</summary>
    private const long DonjonsParPalier = 5;

    private readonly ManagedClient _cliente = new(LauncherPreferences.Hote);
    private EstadoJuego _estadoJuego;
    private readonly List<TeamAccount> _cuentas;
    private string? _cuentaActiva;
    private string _ongletMarche = "vend_ogrines";
    private long _tauxKamasParOgrine = 2_000_000L;
    private Carnet? _carnetActuel;
    private long _ogrinesActuelles;
    private long _kamasWebActuelles;
    private PassCombat? _passCombatEtat;
    private long _annonceDetailSelectionnee;
    private bool _profilEnMarche;
    private bool _marcheEnMarche;
    private bool _bourseEnMarche;
    private bool _marchePersoEnMarche;
    private bool _avatarEnMarche;
    private bool _passCombatEnMarche;

    public MainWindow()
    {
        InitializeComponent();
        if (LorroNo.Instancia.EsSecundaria)
            Title += " — Sly";
        _cuentas = LauncherPreferences.Cuentas();
        _cuentaActiva = LauncherPreferences.Leer("cuentaActiva");
        RenderCuentas();
        _ = VerificarJuegoAsync();
        Opened += async (_, _) => await VerificarLauncherAsync();

        // Réglages : lus avant d'écouter leurs changements.
        CasillaInicio.IsChecked = StartupShortcut.IsEnabled();
        CasillaInicio.IsCheckedChanged += (_, _) => StartupShortcut.SetEnabled(CasillaInicio.IsChecked == true);
        CampoLimite.Text = LauncherPreferences.Leer("limite");
        CampoLimite.TextChanged += (_, _) =>
            LauncherPreferences.Escribir("limite", Entier(CampoLimite) > 0 ? Entier(CampoLimite).ToString() : null);
        BotonBasculer.Content = LorroNo.Instancia.EsSecundaria ? "REVENIR AU SERVEUR PRINCIPAL" : "PASSER AU SERVEUR SLY";

        // Les aperçus suivent la saisie ; ils rendent aussi la main aux boutons
        // laissés inactifs par une action refusée.
        ComboPersonajeBourse.SelectionChanged += (_, _) => RecalcularApercuBourse();
        CampoKamasBourse.TextChanged += (_, _) => RecalcularApercuBourse();
        CampoOgrinesOffre.TextChanged += (_, _) => RecalcularApercuCreerOffre();
        CampoTauxOffre.TextChanged += (_, _) => RecalcularApercuCreerOffre();
        CampoOgrinesOrdre.TextChanged += (_, _) => RecalcularApercuOrdreMarche();
        CampoPrixMarche.TextChanged += (_, _) =>
            BotonVendrePersonnage.IsEnabled = !_marchePersoEnMarche && ComboPersonajeMarche.ItemCount > 0;
        CampoNouveauPseudo.TextChanged += (_, _) =>
            BotonChangerPseudo.IsEnabled = !_profilEnMarche && _cuentas.Count > 0;
        CampoNouveauMotDePasse.TextChanged += (_, _) =>
            BotonChangerMotDePasse.IsEnabled = !_profilEnMarche && _cuentas.Count > 0;
    }

    // ---- Navigation ----

    private async void OnSeccionClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string nom } && Enum.TryParse(nom, out Seccion seccion))
            await MostrarSeccionAsync(seccion);
    }

    /// <summary>Montre une section (les autres sont cachées) et la charge.</summary>
    private async Task MostrarSeccionAsync(Seccion seccion)
    {
        foreach (Seccion s in Enum.GetValues<Seccion>())
        {
            if (this.FindControl<Control>("Seccion" + s) is Control panneau)
                panneau.IsVisible = s == seccion;
        }
        switch (seccion)
        {
            case Seccion.Jugar: await VerificarJuegoAsync(); break;
            case Seccion.Bourse: await RefrescarBourseAsync(); break;
            case Seccion.Marche: await RefrescarMarcheAsync(); break;
            case Seccion.PassCombat: await RefrescarPassCombatAsync(); break;
            case Seccion.Comptes: await RefrescarComptesAsync(); break;
        }
    }

    private async Task RefrescarComptesAsync()
    {
        // Le pseudo a pu changer : les comptes sont réécrits avant le rechargement.
        LauncherPreferences.GuardarCuentas(_cuentas, CuentaActiva()?.Login);
        await PreparerComptesAsync();
    }

    // ---- Au lancement : version du launcher et changelog ----

    private async Task VerificarLauncherAsync()
    {
        LauncherUpdateCheck.UpdateInfo? maj = await LauncherUpdateCheck.CheckForUpdateAsync();
        if (maj != null
            && await Dialogs.ConfirmAsync(this, "Mise à jour du launcher",
                $"La version {maj.Version} du launcher est disponible (tu as la {LauncherUpdateCheck.CurrentVersion}).\n\n{maj.Notes}",
                "TÉLÉCHARGER", "PLUS TARD")
            && Uri.TryCreate(maj.Url, UriKind.Absolute, out Uri? url))
            await Launcher.LaunchUriAsync(url);

        LauncherUpdateCheck.ChangelogInfo? nouveautes = await LauncherUpdateCheck.CheckChangelogAsync(LauncherPreferences.DernierChangelog);
        if (nouveautes == null)
            return;
        // Retenu avant d'être montré : il ne s'affiche qu'une fois.
        LauncherPreferences.DernierChangelog = nouveautes.Id;
        await Dialogs.ShowAsync(this, "Nouveautés",
            $"Le launcher a été mis à jour : version {nouveautes.Version} du {nouveautes.CreatedAt}.", "OK");
    }

    // ---- Jouer : installation et mise à jour du jeu ----

    /// <summary>État du jeu d'après le manifeste du serveur ; injoignable ou en préparation : rien n'est proposé.</summary>
    private async Task VerificarJuegoAsync()
    {
        if (_estadoJuego == EstadoJuego.Instalando)
            return;
        InstallPlan? plan = await _cliente.CheckAsync(CancellationToken.None);
        if (plan == null)
            MostrarEstadoJuego(EstadoJuego.Oculto, "Serveur injoignable ou en préparation : réessaie plus tard.");
        else if (!_cliente.IsInstalled)
            MostrarEstadoJuego(EstadoJuego.Falta, $"Le jeu n'est pas installé ({Octets(plan.Bytes)} à télécharger).");
        else if (!plan.UpToDate)
            MostrarEstadoJuego(EstadoJuego.Actualizar, $"Mise à jour disponible : {plan.ToDownload.Count} fichier(s), {Octets(plan.Bytes)}.");
        else
            MostrarEstadoJuego(EstadoJuego.Oculto, "Le jeu est à jour.");
    }

    private void MostrarEstadoJuego(EstadoJuego estado, string texte)
    {
        _estadoJuego = estado;
        TextoEstadoJuego.Text = texte;
        BarreJeu.IsVisible = estado == EstadoJuego.Instalando;
        BotonJeu.IsVisible = estado != EstadoJuego.Oculto;
        BotonJeu.IsEnabled = estado != EstadoJuego.Instalando;
        BotonJeu.Content = estado switch
        {
            EstadoJuego.Falta => "INSTALLER",
            EstadoJuego.Actualizar => "METTRE À JOUR",
            EstadoJuego.Error => "RÉESSAYER",
            _ => "…",
        };
    }

    private async void OnInstallerJeuClick(object? sender, RoutedEventArgs e)
    {
        if (_estadoJuego == EstadoJuego.Instalando)
            return;
        MostrarEstadoJuego(EstadoJuego.Instalando, "Lecture du manifeste…");
        _cliente.BytesPerSecondLimit = LauncherPreferences.LimiteDescarga;
        var progreso = new Progress<InstallProgress>(p =>
        {
            BarreJeu.Maximum = Math.Max(1, p.Total);
            BarreJeu.Value = p.Done;
            TextoEstadoJuego.Text = p.Phase switch
            {
                "preparing" => $"Le serveur prépare les fichiers : {p.Done} / {p.Total}.",
                "verify" => $"Vérification : {p.FilesDone} / {p.FilesTotal} fichiers.",
                "download" => $"Téléchargement : {Octets(p.Done)} / {Octets(p.Total)}, {p.FilesDone} / {p.FilesTotal} fichiers, {Octets((long)p.BytesPerSecond)}/s.",
                "done" => "Installation terminée.",
                _ => "Lecture du manifeste…",
            };
        });
        try
        {
            await Task.Run(() => _cliente.InstallAsync(progreso, CancellationToken.None));
            _estadoJuego = EstadoJuego.Oculto;
            await VerificarJuegoAsync();
        }
        catch (Exception ex)
        {
            MostrarEstadoJuego(EstadoJuego.Error, "L'installation a échoué : " + ex.Message);
        }
    }

    /// <summary>Relance le launcher contre l'autre serveur ; cette instance se ferme.</summary>
    private void OnBasculerClick(object? sender, RoutedEventArgs e)
    {
        ServeurChoisi.Basculer(LorroNo.Instancia.EsSecundaria ? "gwo" : "sly");
        Close();
    }

    // ---- Comptes du launcher ----

    /// <summary>Le compte choisi, sinon le premier.</summary>
    private TeamAccount? CuentaActiva()
        => _cuentas.FirstOrDefault(c => c.Login == _cuentaActiva) ?? _cuentas.FirstOrDefault();

    private async void OnAjouterCuentaClick(object? sender, RoutedEventArgs e)
    {
        string login = CampoLoginCuenta.Text?.Trim() ?? "";
        string motDePasse = CampoMotDePasseCuenta.Text ?? "";
        if (login.Length == 0 || motDePasse.Length == 0)
        {
            Avisar("Indique le nom de compte et le mot de passe.");
            return;
        }

        BotonAjouterCuenta.IsEnabled = false;
        LauncherService.ConnexionResult resultat = await Task.Run(() => LauncherService.Connecter(login, motDePasse));
        BotonAjouterCuenta.IsEnabled = true;
        if (!resultat.Success)
        {
            Avisar(resultat.Message switch
            {
                "identifiants-invalides" => "Nom de compte ou mot de passe incorrect.",
                "injoignable" => "Serveur injoignable : réessaie plus tard.",
                _ => "La connexion a échoué.",
            });
            return;
        }
        // Un compte déjà présent est remplacé (nouveau jeton).
        _cuentas.RemoveAll(c => c.Login == login);
        _cuentas.Add(new TeamAccount { Login = login, Nickname = resultat.Pseudo, Token = resultat.Token });
        LauncherPreferences.GuardarCuentas(_cuentas, CuentaActiva()?.Login);
        CampoLoginCuenta.Text = "";
        CampoMotDePasseCuenta.Text = "";
        RenderCuentas();
        ToastNotifier.Mostrar(this, "Comptes", $"Compte {login} ajouté.");
    }

    private void OnCuentaActivaChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (ListaCuentas.SelectedItem is not TeamAccount cuenta || cuenta.Login == _cuentaActiva)
            return;
        _cuentaActiva = cuenta.Login;
        LauncherPreferences.GuardarCuentas(_cuentas, _cuentaActiva);
    }

    private void RenderCuentas()
    {
        ListaCuentas.ItemsSource = _cuentas.ToList();
        ListaCuentas.SelectedItem = CuentaActiva();
    }

    // ---- Aides communes ----

    private void Avisar(string message) => _ = Dialogs.ShowAsync(this, "LorroNo", message, "OK");

    private static TextBlock Etiqueta(string texte, double opacite, bool gras) => new()
    {
        Text = texte,
        Opacity = opacite,
        FontWeight = gras ? FontWeight.Bold : FontWeight.Normal,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>Montant court pour la barre du haut : 1,5 M, 12 K, 950.</summary>
    private static string Court(long n) => Math.Abs(n) switch
    {
        >= 1_000_000_000 => (n / 1e9).ToString("0.#", Fr) + " G",
        >= 1_000_000 => (n / 1e6).ToString("0.#", Fr) + " M",
        >= 1_000 => (n / 1e3).ToString("0.#", Fr) + " K",
        _ => n.ToString(Fr),
    };

    private static string Octets(long n) => Court(n) + (Math.Abs(n) < 1_000 ? " o" : "o");

    /// <summary>Un entier saisi, espaces de groupement ôtés ; 0 s'il ne se lit pas.</summary>
    private static long Entier(TextBox champ)
        => long.TryParse(champ.Text?.Replace(" ", "").Replace("\u202F", "").Replace("\u00A0", ""), out long n) ? n : 0;

    private (long ogrines, long taux) OffreSaisie() => (Entier(CampoOgrinesOffre), Entier(CampoTauxOffre));

    private long MontantSaisi() => Entier(CampoKamasBourse);

    private long OgrinesSaisiesOrdre() => Entier(CampoOgrinesOrdre);

    private static string N(long n) => n.ToString("N0", Fr);

    private static Grid Ligne(string colonnes, params Control[] cellules)
    {
        var grille = new Grid { ColumnDefinitions = new ColumnDefinitions(colonnes), Margin = new Thickness(0, 2) };
        for (int i = 0; i < cellules.Length; i++)
            grille.Children.Add(cellules[i].WithColumn(i));
        return grille;
    }

    private static TextBlock LigneCompteVide(string texte) => new() { Text = texte, Opacity = 0.6, FontStyle = FontStyle.Italic };

    private static TextBlock LigneMarcheVide(string texte) => LigneCompteVide(texte);

    // ---- Bourse ----

    /// <summary>Le carnet de l'onglet courant, la meilleure offre en tête.</summary>
    private void RenderCarnet()
    {
        ListeOffresMarche.Children.Clear();
        List<OffreMarche> offres = OffresEnFace();
        if (offres.Count == 0)
            ListeOffresMarche.Children.Add(LigneMarcheVide("Aucune offre de ce côté pour le moment."));
        foreach (OffreMarche offre in offres)
            ListeOffresMarche.Children.Add(LigneOffre(offre));
    }

    private void RenderMesOffres(List<OffreMarche> offres)
    {
        ListeMesOffresMarche.Children.Clear();
        if (offres.Count == 0)
            ListeMesOffresMarche.Children.Add(LigneMarcheVide("Aucune offre en cours."));
        foreach (OffreMarche offre in offres)
            ListeMesOffresMarche.Children.Add(LigneOffre(offre));
    }

    private static Grid LigneOffre(OffreMarche offre) => Ligne("2*,2*,2*,3*",
        Etiqueta(offre.Sens == "vend_ogrines" ? "Vend des Ogrines" : "Vend des kamas", 0.8, false),
        Etiqueta(N(offre.Ogrines) + " Ogrines", 1.0, true),
        Etiqueta(N(offre.Taux) + " K / Ogrine", 1.0, false),
        Etiqueta("= " + N(offre.Ogrines * offre.Taux) + " kamas" + (offre.Mienne ? " (la tienne)" : ""), 0.8, false));

    /// <summary>Offres de l'onglet courant, triées comme le serveur les remplit : la moins chère d'Ogrines ou la mieux payée en kamas d'abord.</summary>
    private List<OffreMarche> OffresEnFace() => (_carnetActuel?.Offres ?? [])
        .Where(o => o.Sens == _ongletMarche)
        .OrderBy(o => _ongletMarche == "vend_ogrines" ? o.Taux : -o.Taux)
        .ToList();

    private void RecalcularApercuBourse()
    {
        var seleccion = ComboPersonajeBourse.SelectedItem as PersonnageBourse;
        long montant = MontantSaisi();
        if (seleccion != null)
            PieKamasDisponibles.Text = $"{seleccion.Nom} a {N(seleccion.Kamas)} kamas.";
        ApercuBourse.Text = montant >= _tauxKamasParOgrine
            ? $"= {N(montant / _tauxKamasParOgrine)} Ogrines ({N(montant / _tauxKamasParOgrine * _tauxKamasParOgrine)} kamas utilisés)"
            : $"Minimum {N(_tauxKamasParOgrine)} kamas.";
        BotonEchangerBourse.IsEnabled = !_bourseEnMarche && seleccion != null;
        BotonDeposerBanque.IsEnabled = BotonEchangerBourse.IsEnabled;
        BotonRetirerBanque.IsEnabled = BotonEchangerBourse.IsEnabled;
    }

    private async void OnDeposerBanqueClick(object? sender, RoutedEventArgs e)
        => await DeplacerKamasBanqueAsync(true, BotonDeposerBanque, TextoDeposerBanque, "DÉPOSER");

    private async void OnRetirerBanqueClick(object? sender, RoutedEventArgs e)
        => await DeplacerKamasBanqueAsync(false, BotonRetirerBanque, TextoRetirerBanque, "RETIRER");

    /// <summary>Dépôt (ou retrait) de kamas entre le personnage choisi et la banque WEB de son compte.</summary>
    private async Task DeplacerKamasBanqueAsync(bool depot, Button bouton, TextBlock texte, string libelle)
    {
        if (_bourseEnMarche)
            return;
        PersonnageBourse? seleccion = ComboPersonajeBourse.SelectedItem as PersonnageBourse;
        long montant = MontantSaisi();
        if (seleccion == null || montant <= 0)
            return;

        _bourseEnMarche = true;
        bouton.IsEnabled = false;
        texte.Text = "…";
        LauncherService.Result resultat = await Task.Run(() => depot
            ? LauncherService.DeposerKamas(seleccion.Token, seleccion.CharacterId, montant)
            : LauncherService.RetirerKamas(seleccion.Token, seleccion.CharacterId, montant));
        _bourseEnMarche = false;
        bouton.IsEnabled = true;
        texte.Text = libelle;
        if (!resultat.Success)
        {
            Avisar(resultat.Message switch
            {
                "kamas-insuffisants" => "Ce personnage n'a pas assez de kamas.",
                "kamas-web-insuffisants" => "Pas assez de kamas dans la banque WEB.",
                "personnage-invalide" => "Ce personnage n'est plus valide.",
                "montant-invalide" => "Montant invalide.",
                _ => depot ? "Le dépôt a échoué." : "Le retrait a échoué.",
            });
            return;
        }
        CampoKamasBourse.Text = "";
        ToastNotifier.Mostrar(this, "Bourse aux Kamas", depot
            ? $"{N(montant)} kamas de {seleccion.Nom} déposés dans la banque WEB."
            : $"{N(montant)} kamas retirés de la banque WEB vers {seleccion.Nom}.");
        await RefrescarBourseAsync();
    }

    /// <summary>Onglet du marché : les offres de ce côté, le sens de l'ordre et les aperçus.</summary>
    private void OnPestanaMarcheClick(object? sender, RoutedEventArgs e)
    {
        _ongletMarche = sender == PestanaMarcheKamas ? "vend_kamas" : "vend_ogrines";
        PestanaMarcheKamas.Classes.Set("on", _ongletMarche == "vend_kamas");
        PestanaMarcheOgrines.Classes.Set("on", _ongletMarche == "vend_ogrines");
        RenderCarnet();
        RecalcularApercuCreerOffre();
        RecalcularApercuOrdreMarche();
    }

    private void RecalcularApercuCreerOffre()
    {
        (long ogrines, long taux) = OffreSaisie();
        ApercuCreerOffre.Text = ogrines <= 0 || taux <= 0 ? "Indique les Ogrines et le taux."
            : _ongletMarche == "vend_ogrines"
                ? $"Tu vends {N(ogrines)} Ogrines contre {N(ogrines * taux)} kamas (Ogrines réservées)."
                : $"Tu vends {N(ogrines * taux)} kamas de la banque WEB contre {N(ogrines)} Ogrines (kamas réservés).";
        BotonCreerOffre.IsEnabled = !_marcheEnMarche && CuentaActiva() != null;
    }

    private void RecalcularApercuOrdreMarche()
    {
        bool achete = _ongletMarche == "vend_ogrines";
        TextoOrdreMarche.Text = achete ? "ACHETER DES OGRINES" : "VENDRE DES OGRINES";
        long voulu = OgrinesSaisiesOrdre(), reste = voulu, kamas = 0;
        // Estimation sur le carnet affiché, hors offres du compte (le serveur ne les remplit pas).
        foreach (OffreMarche offre in OffresEnFace().Where(o => !o.Mienne))
        {
            long pris = Math.Min(reste, offre.Ogrines);
            kamas += pris * offre.Taux;
            reste -= pris;
        }
        ApercuOrdreMarche.Text = voulu <= 0 ? "Indique un nombre d'Ogrines."
            : $"≈ {N(voulu - reste)} Ogrines pour {N(kamas)} kamas" + (reste > 0 ? $" ({N(reste)} sans offre en face)." : ".");
        BotonOrdreMarche.IsEnabled = !_marcheEnMarche && CuentaActiva() != null;
    }

    // ---- Profil ----

    private static Grid LigneCompte(string login, string pseudo, CompteDetail? detail, CultureInfo fr) => Ligne("2*,2*,2*,2*",
        Etiqueta(string.IsNullOrEmpty(pseudo) ? login : $"{pseudo} ({login})", 1.0, true),
        Etiqueta(detail == null ? "indisponible" : detail.Ogrines.ToString("N0", fr) + " Ogrines", 0.9, false),
        Etiqueta(detail == null ? "" : detail.KamasWeb.ToString("N0", fr) + " K en banque WEB", 0.9, false),
        Etiqueta(detail == null ? "" : $"{detail.Personnages} personnage(s){(detail.Premium ? " · Pass premium" : "")}", 0.8, false));

    private static Grid LigneHistorique(LigneHistorique ligne, CultureInfo fr) => Ligne("160,*",
        Etiqueta(ligne.Date.ToLocalTime().ToString("g", fr), 0.7, false),
        Etiqueta(ligne.Texte, 1.0, false));

    private async void OnChangerAvatarClick(object? sender, RoutedEventArgs e)
    {
        if (_avatarEnMarche || CuentaActiva() == null)
            return;
        IReadOnlyList<IStorageFile> fichiers = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choisis ton avatar",
            FileTypeFilter = [FilePickerFileTypes.ImageAll],
        });
        // Sélecteur annulé : rien ne change.
        if (fichiers.Count == 0)
            return;
        await using Stream image = await fichiers[0].OpenReadAsync();
        await EnvoyerAvatarAsync(image);
    }

    /// <summary>L'image devient l'avatar du compte actif, puis le profil est rechargé.</summary>
    internal async Task EnvoyerAvatarAsync(Stream image)
    {
        TeamAccount? active = CuentaActiva();
        if (_avatarEnMarche || active == null)
            return;
        _avatarEnMarche = true;
        BotonChangerAvatar.IsEnabled = false;
        TextoChangerAvatar.Text = "…";
        using var memoire = new MemoryStream();
        await image.CopyToAsync(memoire);
        LauncherService.Result resultat = await Task.Run(() => LauncherService.ChangerAvatar(active.Token, memoire.ToArray()));
        _avatarEnMarche = false;
        BotonChangerAvatar.IsEnabled = true;
        TextoChangerAvatar.Text = "Changer l'avatar";
        if (!resultat.Success)
        {
            Avisar(resultat.Message == "image-invalide"
                ? "Cette image n'est pas acceptée (2 Mo au plus)."
                : "Le changement d'avatar a échoué.");
            return;
        }
        ToastNotifier.Mostrar(this, "Profil", "Avatar changé.");
        await RefrescarComptesAsync();
    }

    // ---- Marché ----

    /// <summary>Une annonce ; un clic ouvre sa carte de détail.</summary>
    private Button LigneAnnonceMarche(AnnonceMarche annonce, string token)
    {
        var ligne = new Button
        {
            Background = Brushes.Transparent,
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = Ligne("3*,*,2*,2*",
                Etiqueta(annonce.Nom, 1.0, true),
                Etiqueta($"niv. {annonce.Niveau}", 0.8, false),
                Etiqueta(N(annonce.Prix) + " Ogrines", 1.0, false),
                Etiqueta(annonce.Mienne ? "ton annonce" : "par " + annonce.Vendeur, 0.7, false)),
        };
        ligne.Click += (_, _) =>
        {
            _annonceDetailSelectionnee = annonce.Id;
            TextoDetailAnnonce.Text = $"{annonce.Nom}, niveau {annonce.Niveau} : {N(annonce.Prix)} Ogrines, vendu par {annonce.Vendeur}.";
            CarteDetailAnnonce.IsVisible = true;
        };
        return ligne;
    }

    private async void OnAcheterAnnonceClick(object? sender, RoutedEventArgs e)
    {
        if (_marchePersoEnMarche)
            return;
        TeamAccount? cuenta = CuentaActiva();
        long annonce = _annonceDetailSelectionnee;
        if (cuenta == null || annonce == 0)
            return;

        _marchePersoEnMarche = true;
        BotonAcheterDetailAnnonce.IsEnabled = false;
        TextoAcheterDetailAnnonce.Text = "…";
        LauncherService.BourseResult resultat = await Task.Run(() => LauncherService.AcheterAnnonce(cuenta.Token, annonce));
        _marchePersoEnMarche = false;
        BotonAcheterDetailAnnonce.IsEnabled = true;
        TextoAcheterDetailAnnonce.Text = "ACHETER";
        if (!resultat.Success)
        {
            Avisar(resultat.Message switch
            {
                "ogrines-insuffisantes" => "Tu n'as pas assez d'Ogrines.",
                "propre-annonce" => "C'est ta propre annonce.",
                "annonce-introuvable" => "Cette annonce n'existe plus.",
                _ => "L'achat a échoué.",
            });
            return;
        }
        ToastNotifier.Mostrar(this, "Marché des personnages", $"Personnage acheté : il te reste {N(resultat.Ogrines)} Ogrines.");
        await RefrescarMarcheAsync();
    }

    private static Grid LigneMonAnnonceMarche(AnnonceMarche annonce) => Ligne("3*,*,2*",
        Etiqueta(annonce.Nom, 1.0, true),
        Etiqueta($"niv. {annonce.Niveau}", 0.8, false),
        Etiqueta(N(annonce.Prix) + " Ogrines", 1.0, false));

    // ---- Pass de Combat ----

    private static long DonjonsRequisPourPalier(int palier) => palier * DonjonsParPalier;

    private async void OnAcheterPassCombatClick(object? sender, RoutedEventArgs e)
    {
        if (_passCombatEnMarche)
            return;
        TeamAccount? cuenta = CuentaActiva();
        if (cuenta == null)
            return;

        _passCombatEnMarche = true;
        BotonAcheterPassCombat.IsEnabled = false;
        TextoAcheterPassCombat.Text = "…";
        LauncherService.BourseResult resultat = await Task.Run(() => LauncherService.AcheterPassCombat(cuenta.Token));
        _passCombatEnMarche = false;
        if (!resultat.Success)
        {
            Avisar(resultat.Message switch
            {
                "ogrines-insuffisantes" => "Tu n'as pas assez d'Ogrines.",
                "deja-premium" => "Tu as déjà le Pass premium.",
                _ => "L'achat du Pass a échoué.",
            });
        }
        else
        {
            ToastNotifier.Mostrar(this, "Pass de Combat", $"Pass premium acheté : il te reste {N(resultat.Ogrines)} Ogrines.");
        }
        // Le bouton et son libellé suivent l'état relu.
        await RefrescarPassCombatAsync();
    }

    private void RenderPaliersPassCombat()
    {
        ListePaliersPassCombat.Children.Clear();
        if (_passCombatEtat == null)
            return;
        for (int palier = 1; palier <= _passCombatEtat.NombreDePaliers; palier++)
        {
            bool atteint = palier <= _passCombatEtat.Palier;
            ListePaliersPassCombat.Children.Add(Ligne("*,2*,2*",
                Etiqueta($"Palier {palier}", 1.0, atteint),
                Etiqueta(N(DonjonsRequisPourPalier(palier)) + " donjons", 0.8, false),
                Etiqueta(atteint ? "✓ atteint" : "à venir", atteint ? 1.0 : 0.5, atteint)));
        }
    }

    // ---- Journaux du jeu ----

    /// <summary>Les journaux (*.log) du dossier d'installation du jeu : nom relatif et chemin.</summary>
    private static List<(string, string)> JournauxDuJeu()
    {
        string dossier = Path.Combine(Paths.ManagedRoot, LorroNo.Instancia.DossierJeu);
        if (!Directory.Exists(dossier))
            return [];
        return Directory.EnumerateFiles(dossier, "*.log", SearchOption.AllDirectories)
            .Select(chemin => (Path.GetRelativePath(dossier, chemin), chemin))
            .ToList();
    }

    /// <summary>Le fichier compressé en gzip, en base64 ; lu même si le jeu l'écrit encore.</summary>
    private static string Compresser(string chemin)
    {
        using var source = new FileStream(chemin, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var memoire = new MemoryStream();
        using (var gzip = new GZipStream(memoire, CompressionLevel.Optimal, leaveOpen: true))
            source.CopyTo(gzip);
        return Convert.ToBase64String(memoire.ToArray());
    }

    private static bool EnvoyerCapture(byte[] png)
        => ControlClient.Pedir("envoyer-capture", new { contenu = Convert.ToBase64String(png) }).Bien;

    /// <summary>Capture PNG de la fenêtre du jeu (Windows) ; null ailleurs ou sans fenêtre.</summary>
    private static byte[]? CaptureDuJeu()
    {
        if (!OperatingSystem.IsWindows())
            return null;
        IntPtr fenetre = Process.GetProcessesByName("Dofus").Select(p => p.MainWindowHandle).FirstOrDefault(h => h != IntPtr.Zero);
        if (fenetre == IntPtr.Zero || !GetWindowRect(fenetre, out Rect cadre))
            return null;
        int largeur = cadre.Right - cadre.Left, hauteur = cadre.Bottom - cadre.Top;
        if (largeur <= 0 || hauteur <= 0)
            return null;

        IntPtr ecran = GetDC(IntPtr.Zero);
        IntPtr dc = CreateCompatibleDC(ecran);
        IntPtr image = CreateCompatibleBitmap(ecran, largeur, hauteur);
        IntPtr ancienne = SelectObject(dc, image);
        try
        {
            PrintWindow(fenetre, dc, 2);
            // 32 bits, lignes de haut en bas (hauteur négative).
            var entete = new BitmapInfoHeader
            {
                biSize = 40, biWidth = largeur, biHeight = -hauteur, biPlanes = 1, biBitCount = 32,
            };
            byte[] pixels = new byte[largeur * hauteur * 4];
            if (GetDIBits(dc, image, 0, (uint)hauteur, pixels, ref entete, 0) == 0)
                return null;
            GCHandle epingle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                using var bitmap = new Bitmap(PixelFormat.Bgra8888, AlphaFormat.Opaque, epingle.AddrOfPinnedObject(),
                    new PixelSize(largeur, hauteur), new Vector(96, 96), largeur * 4);
                using var png = new MemoryStream();
                bitmap.Save(png);
                return png.ToArray();
            }
            finally
            {
                epingle.Free();
            }
        }
        finally
        {
            SelectObject(dc, ancienne);
            DeleteObject(image);
            DeleteDC(dc);
            ReleaseDC(IntPtr.Zero, ecran);
        }
    }

    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out Rect rect);
    [DllImport("user32.dll")] private static extern bool PrintWindow(IntPtr hWnd, IntPtr hdc, uint flags);
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hWnd, IntPtr hdc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr hdc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int width, int height);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr hdc);
    [DllImport("gdi32.dll")] private static extern int GetDIBits(IntPtr hdc, IntPtr bitmap, uint start, uint lines, byte[] bits, ref BitmapInfoHeader info, uint usage);
}

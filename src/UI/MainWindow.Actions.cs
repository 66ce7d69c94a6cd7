/*
 * Click handlers for the profile, Ogrine market, kamas exchange, character sale and log-sending
 * buttons of the main window. Most handlers follow the same order: check a busy flag, read and
 * check the input fields, set the flag, disable the button and show "…" in its label, run a
 * blocking LauncherService call on the thread pool, then put the label back. Each LauncherService
 * handler turns the result's Message code into a French warning through Avisar, or on success
 * clears its fields, shows a toast and usually refreshes a view. Some busy flags are shared
 * between handlers, so those actions cannot overlap.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using LorroNo.Launcher.Network;

namespace LorroNo.Launcher.UI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Shares _profilEnMarche with OnChangerPseudoClick, so a password change and a nickname change
    /// never run at the same time.
    /// </summary>
    private async void OnChangerMotDePasseClick(object? sender, RoutedEventArgs e)
    {
        if (_profilEnMarche)
            return;
        TeamAccount? active = CuentaActiva();
        string ancien = CampoAncienMotDePasse.Text ?? "";
        string nouveau = CampoNouveauMotDePasse.Text ?? "";
        // A missing active account or an empty field stops the handler silently, with no warning
        // and no change to the button.
        if (active == null || ancien.Length == 0 || nouveau.Length == 0)
            return;

        // The flag is set before the await so that a second click during the request returns at
        // the check above.
        _profilEnMarche = true;
        BotonChangerMotDePasse.IsEnabled = false;
        TextoChangerMotDePasse.Text = "…";
        // Task.Run keeps the blocking network call off the UI thread; the code after the await
        // updates controls directly.
        LauncherService.Result resultat = await Task.Run(() => LauncherService.ChangerMotDePasse(active.Token, ancien, nouveau));
        _profilEnMarche = false;
        TextoChangerMotDePasse.Text = "CHANGER LE MOT DE PASSE";
        if (!resultat.Success)
        {
            // Only the codes matched here get a specific message; any other code, or a null
            // Message, falls through to the generic failure text.
            Avisar(resultat.Message switch
            {
                "mot-de-passe-invalide" => "L'ancien mot de passe est incorrect.",
                "longueur-invalide" => "Le nouveau mot de passe doit faire entre 3 et 32 caractères.",
                _ => "Le changement de mot de passe a échoué.",
            });
            return;
        }
        // Both password fields are cleared only on success, so after a failure the user can
        // correct the input and retry.
        CampoAncienMotDePasse.Text = "";
        CampoNouveauMotDePasse.Text = "";
        ToastNotifier.Mostrar(this, "Profil", "Mot de passe changé.");
    }

    private async void OnChangerPseudoClick(object? sender, RoutedEventArgs e)
    {
        if (_profilEnMarche)
            return;
        TeamAccount? active = CuentaActiva();
        // The nickname is trimmed, so input made only of spaces becomes empty and is rejected
        // below.
        string pseudo = CampoNouveauPseudo.Text?.Trim() ?? "";
        if (active == null || pseudo.Length == 0)
            return;

        _profilEnMarche = true;
        BotonChangerPseudo.IsEnabled = false;
        TextoChangerPseudo.Text = "…";
        LauncherService.Result resultat = await Task.Run(() => LauncherService.ChangerPseudo(active.Token, pseudo));
        _profilEnMarche = false;
        TextoChangerPseudo.Text = "CHANGER LE PSEUDO";
        if (!resultat.Success)
        {
            Avisar(resultat.Message == "longueur-invalide"
                ? "Le pseudo doit faire entre 2 et 20 caractères."
                : "Le changement de pseudo a échoué.");
            return;
        }
        CampoNouveauPseudo.Text = "";
        // The local account object takes the new nickname before the account list is refreshed.
        active.Nickname = pseudo;
        ToastNotifier.Mostrar(this, "Profil", "Pseudo changé.");
        await RefrescarComptesAsync();
    }

    /// <summary>
    /// Shares _marcheEnMarche with OnOrdreMarcheClick, so posting an offer and placing an order
    /// cannot overlap.
    /// </summary>
    private async void OnCreerOffreClick(object? sender, RoutedEventArgs e)
    {
        if (_marcheEnMarche)
            return;
        TeamAccount? cuenta = CuentaActiva();
        (long ogrines, long taux) = OffreSaisie();
        // Both values must be strictly positive. For example, 100 Ogrines at a rate of 0 is
        // ignored without a warning.
        if (cuenta == null || ogrines <= 0 || taux <= 0)
            return;

        _marcheEnMarche = true;
        BotonCreerOffre.IsEnabled = false;
        TextoCreerOffre.Text = "…";
        // _ongletMarche is passed unchanged, so the side of the offer follows whichever market tab
        // is current.
        LauncherService.MarcheResult resultat = await Task.Run(() => LauncherService.CreerOffreMarche(cuenta.Token, _ongletMarche, ogrines, taux));
        _marcheEnMarche = false;
        TextoCreerOffre.Text = "POSER L'OFFRE";
        if (!resultat.Success)
        {
            Avisar(resultat.Message switch
            {
                "ogrines-insuffisantes" => "Tu n'as pas assez d'Ogrines.",
                "kamas-web-insuffisants" => "Pas assez de kamas dans la banque WEB. Dépose-en d'abord.",
                "montant-invalide" => "Montant invalide.",
                _ => "La création de l'offre a échoué.",
            });
            return;
        }
        CampoOgrinesOffre.Text = "";
        CampoTauxOffre.Text = "";
        ToastNotifier.Mostrar(this, "Bourse aux Kamas", "Offre posée sur le marché.");
        await RefrescarBourseAsync();
    }

    private async void OnEchangerBourseClick(object? sender, RoutedEventArgs e)
    {
        if (_bourseEnMarche)
            return;
        PersonnageBourse? seleccion = ComboPersonajeBourse.SelectedItem as PersonnageBourse;
        long montant = MontantSaisi();
        // The amount must be at least one Ogrine's worth and no more than the character holds.
        // With a rate of 1,000 kamas per Ogrine, 500 is ignored, and 5,000 is ignored if the
        // character has only 3,000.
        if (seleccion == null || montant < _tauxKamasParOgrine || montant > seleccion.Kamas)
            return;

        _bourseEnMarche = true;
        BotonEchangerBourse.IsEnabled = false;
        TextoEchangerBourse.Text = "…";
        // The request uses the token and character id of the selected combo item, not the active
        // account.
        LauncherService.BourseResult resultat = await Task.Run(() => LauncherService.EchangerKamasEnBourse(seleccion.Token, seleccion.CharacterId, montant));
        _bourseEnMarche = false;
        TextoEchangerBourse.Text = "ÉCHANGER";
        if (!resultat.Success)
        {
            Avisar(resultat.Message switch
            {
                "kamas-insuffisants" => "Ce personnage n'a plus assez de kamas.",
                "personnage-invalide" => "Ce personnage n'est plus valide.",
                "trop-peu" => $"Il faut au moins {_tauxKamasParOgrine:N0} kamas.",
                _ => "L'échange a échoué.",
            });
            return;
        }
        // The balance comes from the server's result and is not computed locally from the amount
        // sent.
        _ogrinesActuelles = resultat.Ogrines;
        TextoSoldeOgrines.Text = _ogrinesActuelles.ToString("N0", Fr) + " Ogrines";
        CampoKamasBourse.Text = "";
        ToastNotifier.Mostrar(this, "Bourse aux Kamas", $"Conversion effectuée : tu as maintenant {_ogrinesActuelles:N0} Ogrines.");
        await RefrescarBourseAsync();
    }

    private async void OnEnvoyerJournauxClick(object? sender, RoutedEventArgs e)
    {
        // The null check lets the handler run even if the button control is absent; the finally
        // block re-enables it on every path.
        if (BotonEnvoyerJournaux != null)
            BotonEnvoyerJournaux.IsEnabled = false;
        try
        {
            string message = await Task.Run(() =>
            {
                List<(string, string)> journaux = JournauxDuJeu();
                // This message and those returned below become the toast text shown after the
                // await.
                if (journaux.Count == 0)
                    return "Aucun journal du jeu trouvé : lance le jeu au moins une fois.";

                int envoyes = 0;
                foreach ((string nom, string chemin) in journaux)
                {
                    string? contenu = null;
                    try
                    {
                        // A log that cannot be compressed is skipped, and sending continues with
                        // the next one.
                        contenu = Compresser(chemin);
                    }
                    catch
                    {
                    }
                    if (contenu == null)
                        continue;

                    ControlClient.Respuesta respuesta = ControlClient.Pedir("envoyer-journal", new { nom, contenu });
                    // A 401, 429 or unreachable server ends the loop at once with that message,
                    // even if earlier logs were already sent.
                    if (respuesta.Codigo == 401)
                        return "Connecte-toi d'abord à ton compte dans le launcher.";
                    if (respuesta.Codigo == 429)
                        return "Tu as déjà envoyé beaucoup de journaux : réessaie dans quelques minutes.";
                    if (!respuesta.Llego)
                        return "Serveur injoignable : réessaie plus tard.";
                    if (respuesta.Bien)
                        envoyes++;
                }

                // Capture errors are swallowed so that a failed screenshot never hides the count
                // of logs sent.
                bool avecCapture = false;
                try
                {
                    byte[]? capture = CaptureDuJeu();
                    if (capture != null)
                        avecCapture = EnvoyerCapture(capture);
                }
                catch
                {
                }

                // If no log was accepted, the failure text is shown even when a capture was sent.
                if (envoyes <= 0)
                    return "L'envoi a échoué : réessaie plus tard.";
                // Builds the French plural: 1 gives "1 journal envoyé", and 3 gives "3 journaux
                // envoyés".
                return $"{envoyes} {(envoyes > 1 ? "journaux" : "journal")} envoyé{(envoyes > 1 ? "s" : "")}{(avecCapture ? " avec une capture du jeu" : "")} au staff, merci ! Explique ce qui s'est passé sur Discord.";
            });
            ToastNotifier.Mostrar(this, "BrilaFen", message);
        }
        catch (Exception ex)
        {
            ToastNotifier.Mostrar(this, "BrilaFen", ex.Message);
        }
        finally
        {
            if (BotonEnvoyerJournaux != null)
                BotonEnvoyerJournaux.IsEnabled = true;
        }
    }

    private async void OnOrdreMarcheClick(object? sender, RoutedEventArgs e)
    {
        if (_marcheEnMarche)
            return;
        TeamAccount? cuenta = CuentaActiva();
        long ogrines = OgrinesSaisiesOrdre();
        if (cuenta == null || ogrines <= 0)
            return;

        // On the "vend_ogrines" tab the order buys Ogrines from sellers. On any other tab it sells
        // them.
        bool achete = _ongletMarche == "vend_ogrines";
        _marcheEnMarche = true;
        BotonOrdreMarche.IsEnabled = false;
        // The label text depends on the current tab, so it is saved here and restored after the
        // call instead of being set to a fixed string.
        string texteBouton = TextoOrdreMarche.Text ?? "";
        TextoOrdreMarche.Text = "…";
        LauncherService.OrdreMarcheResult resultat = await Task.Run(() => LauncherService.PasserOrdreMarche(cuenta.Token, achete, ogrines));
        _marcheEnMarche = false;
        TextoOrdreMarche.Text = texteBouton;
        if (!resultat.Success)
        {
            Avisar(resultat.Message switch
            {
                "marche-vide" => "Aucune offre en face ne correspond.",
                "ogrines-insuffisantes" => "Tu n'as pas assez d'Ogrines.",
                "montant-invalide" => "Montant invalide.",
                _ => "L'ordre a échoué.",
            });
            return;
        }
        CampoOgrinesOrdre.Text = "";
        // The toast shows the Ogrines and kamas returned by the server, which may differ from the
        // amount typed in.
        ToastNotifier.Mostrar(this, "Bourse aux Kamas", achete
            ? $"Achat effectué : {resultat.Ogrines:N0} Ogrines pour {resultat.Kamas:N0} kamas."
            : $"Vente effectuée : {resultat.Ogrines:N0} Ogrines pour {resultat.Kamas:N0} kamas.");
        await RefrescarBourseAsync();
    }

    private async void OnVendrePersonnageClick(object? sender, RoutedEventArgs e)
    {
        if (_marchePersoEnMarche)
            return;
        PersonnageAVendre? seleccion = ComboPersonajeMarche.SelectedItem as PersonnageAVendre;
        // Spaces are removed so that "1 500 000" parses as 1500000. If parsing fails, prix stays 0
        // and the check below rejects it.
        long.TryParse(CampoPrixMarche.Text?.Replace(" ", ""), out long prix);
        if (seleccion == null || prix <= 0)
            return;

        _marchePersoEnMarche = true;
        BotonVendrePersonnage.IsEnabled = false;
        TextoVendrePersonnage.Text = "…";
        // Like the exchange, the sale uses the token from the selected character, not the active
        // account.
        LauncherService.Result resultat = await Task.Run(() => LauncherService.VendrePersonnage(seleccion.Token, seleccion.CharacterId, prix));
        _marchePersoEnMarche = false;
        TextoVendrePersonnage.Text = "METTRE EN VENTE";
        if (!resultat.Success)
        {
            Avisar(resultat.Message switch
            {
                "personnage-invalide" => "Ce personnage n'est plus valide.",
                "deja-en-vente" => "Ce personnage est déjà en vente.",
                "compte-en-jeu" => "Ferme le client avant de mettre un personnage en vente.",
                "prix-invalide" => "Prix invalide.",
                _ => "La mise en vente a échoué.",
            });
            return;
        }
        CampoPrixMarche.Text = "";
        ToastNotifier.Mostrar(this, "Marché des personnages", "Personnage mis en vente.");
        await RefrescarMarcheAsync();
    }
}

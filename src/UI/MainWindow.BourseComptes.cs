#pragma warning disable CA1416
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using LorroNo.Launcher.Network;

namespace LorroNo.Launcher.UI;

/// <summary>Fenêtre principale du launcher.</summary>
public sealed partial class MainWindow : Window
{
    private async Task RefrescarBourseAsync()
    {
        // Préparer le bureau / La Bourse
        RotuloPersonajeBourse.Text = "PERSONNAGE";
        TextoDeposerBanque.Text = "DÉPOSER";
        TextoRetirerBanque.Text = "RETIRER";
        TextoEchangerBourse.Text = "ÉCHANGER";
        TextoCreerOffre.Text = "POSER L'OFFRE";
        TitreCreerOffre.Text = "Poser une offre";
        TitreCarnet.Text = "CARNET D'ORDRES";
        // Marché : libellés courts.
        PestanaMarcheKamas.Content = Etiqueta("Offres de kamas", 1.0, true);
        PestanaMarcheOgrines.Content = Etiqueta("Offres d'ogrines", 1.0, true);
        // Marque l'onglet actif (jamais les deux en sombre).
        PestanaMarcheKamas.Classes.Set("on", _ongletMarche == "vend_kamas");
        PestanaMarcheOgrines.Classes.Set("on", _ongletMarche == "vend_ogrines");

        // ---- Préparer le bureau : liste des personnages + soldes du compte actif ----
        {
            TeamAccount? cuentaActiva = CuentaActiva();
            // With no active account, the balances show dashes, the character picker is emptied,
            // all five action buttons are disabled and both offer lists are cleared.
            if (cuentaActiva is null)
            {
                TextoSoldeOgrines.Text = "—";
                TextoSoldeKamasWeb.Text = "—";
                PieKamasDisponibles.Text = "Ajoute un compte pour utiliser la Bourse.";
                ComboPersonajeBourse.ItemsSource = null;
                BotonEchangerBourse.IsEnabled = false;
                BotonCreerOffre.IsEnabled = false;
                BotonOrdreMarche.IsEnabled = false;
                BotonDeposerBanque.IsEnabled = false;
                BotonRetirerBanque.IsEnabled = false;
                ListeOffresMarche.Children.Clear();
                ListeMesOffresMarche.Children.Clear();
            }
            else
            {
                // Taux de la Bourse, puis carnet (Ogrines + kamas du compte),
                // puis offres du compte, l'un après l'autre.
                var bourse = await Task.Run(() =>
                    LauncherService.ObtenirBourse());
                // If no Bourse data comes back, the rate falls back to 2,000,000 kamas per Ogrine,
                // so the previews still have a rate to divide by.
                _tauxKamasParOgrine = bourse?.KamasParOgrine ?? 2_000_000L;
                PieTauxBourse.Text = $"Convertit les kamas d'UN personnage en Ogrines pour tout le compte, au taux fixe de {_tauxKamasParOgrine:N0} kamas = 1 Ogrine.";
                var carnet = await Task.Run(() =>
                    LauncherService.ObtenirCarnet(cuentaActiva.Token));
                // These fields keep the order book and the balances for RenderCarnet and the
                // Recalcular* preview methods called at the end of this branch.
                _carnetActuel = carnet;
                _ogrinesActuelles = carnet.Ogrines;
                _kamasWebActuelles = carnet.KamasWeb;
                TextoSoldeOgrines.Text = $"{_ogrinesActuelles.ToString("N0", Fr)} Ogrines";
                TextoSoldeKamasWeb.Text = $"{_kamasWebActuelles.ToString("N0", Fr)} K";
                TextoBarreKamas.Text = Court(_kamasWebActuelles);
                TextoBarreOgrines.Text = Court(_ogrinesActuelles);
                var monMarche = await Task.Run(() =>
                    LauncherService.ObtenirContenuMarche(cuentaActiva.Token));
                RenderMesOffres(monMarche);

                var personnages = new List<PersonnageBourse>();
                // Characters are gathered from every account, not only the active one, with one
                // service call per account, one after another.
                foreach (TeamAccount compte in _cuentas)
                {
                    List<Character>? perso = await Task.Run(()
                        => LauncherService.GetCharacters(compte.Token));
                    foreach (Character p in perso)
                    {
                        // Each entry keeps the token of the account that owns the character, so an
                        // exchange started from the picker acts on that account.
                        personnages.Add(new PersonnageBourse
                        {
                            Token = compte.Token,
                            CharacterId = p.Id,
                            Nom = p.Name,
                            Niveau = p.Level,
                            Kamas = p.Kamas
                        });
                    }
                }

                ComboPersonajeBourse.ItemsSource = personnages;
                // Selecting index 0 gives the picker a default character when there is at least
                // one. An empty list only changes the footer message.
                if (personnages.Count > 0)
                {
                    ComboPersonajeBourse.SelectedIndex = 0;
                }
                else
                {
                    PieKamasDisponibles.Text = "Aucun personnage trouvé.";
                }

                // The offer and market-order buttons stay disabled while a market operation is in
                // progress.
                BotonCreerOffre.IsEnabled = !_marcheEnMarche;
                BotonOrdreMarche.IsEnabled = !_marcheEnMarche;
                // These calls come last, after the rate, the book and the balances above are set,
                // so the list and the previews use the values just loaded.
                RenderCarnet();
                RecalcularApercuOrdreMarche();
                RecalcularApercuCreerOffre();
                RecalcularApercuBourse();
            }

        }

    }

    private async Task PreparerComptesAsync()
    {
        // ---- Profil : libellés des actions ----
        TextoChangerPseudo.Text = "CHANGER LE PSEUDO";
        TextoChangerMotDePasse.Text = "CHANGER LE MOT DE PASSE";
        TextoChangerAvatar.Text = "Changer l'avatar";

        // ---- Comptes : une ligne par compte (pseudo + tokens) ----
        ListeComptes.Children.Clear();
        // With no accounts, one placeholder row replaces the list, the profile actions are
        // disabled and the history is emptied.
        if (_cuentas.Count == 0)
        {
            ListeComptes.Children.Add(LigneCompteVide("Ajoute un compte pour voir son détail ici."));
            TextoProfilCompte.Text = "Ajoute un compte pour voir son profil.";
            BotonChangerPseudo.IsEnabled = false;
            BotonChangerMotDePasse.IsEnabled = false;
            ListeHistorique.Children.Clear();
        }
        else
        {
            // The fr-FR culture is passed to the account and history row builders, which format
            // their values with it.
            CultureInfo fr = CultureInfo.GetCultureInfo("fr-FR");
            foreach (TeamAccount compte in _cuentas)
            {
                // The details are loaded one account at a time, so rows are added in _cuentas
                // order. A null detail is passed on to LigneCompte as it is.
                CompteDetail? detail = await Task.Run(()
                    => LauncherService.GetCompteDetail(compte.Token));
                ListeComptes.Children.Add(LigneCompte(compte.Login, compte.Nickname,
                    detail, fr));
            }
            // Avatar + historique du compte actif.
            TeamAccount? active = CuentaActiva();
            if (active is not null)
            {
                // Example: nickname "Zed" and login "zed01" show "Zed (zed01)". An empty nickname
                // shows only "zed01".
                TextoProfilCompte.Text = string.IsNullOrEmpty(active.Nickname)
                    ? active.Login
                    : $"{active.Nickname} ({active.Login})";
                BotonChangerPseudo.IsEnabled = !_profilEnMarche;
                BotonChangerMotDePasse.IsEnabled = !_profilEnMarche;
                BotonChangerAvatar.IsEnabled = !_avatarEnMarche;
                // The avatar is decoded from the returned bytes. If decoding throws, the catch
                // leaves the image empty instead of failing the refresh.
                byte[]? avatarBytes = await Task.Run(() =>
                    LauncherService.GetAvatar(active.Token));
                try
                {
                    ImagenAvatarProfil.Source = avatarBytes is null ? null
                        : new Avalonia.Media.Imaging.Bitmap(new MemoryStream(avatarBytes));
                }
                catch { ImagenAvatarProfil.Source = null; }

                List<LigneHistorique> history = await Task.Run(() =>
                    LauncherService.GetHistorique(active.Token));
                // The history list is cleared only after the history has been fetched, just before
                // it is refilled. An empty result shows a placeholder row.
                ListeHistorique.Children.Clear();
                if (history.Count == 0)
                {
                    ListeHistorique.Children.Add(LigneCompteVide("Aucune activité pour le moment."));
                }
                else
                {
                    foreach (LigneHistorique item in history)
                    {
                        ListeHistorique.Children.Add(LigneHistorique(item, fr));
                    }
                }
            }
        }
    }
}

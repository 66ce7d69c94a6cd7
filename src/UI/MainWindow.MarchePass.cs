using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using LorroNo.Launcher.Network;

namespace LorroNo.Launcher.UI;

public sealed partial class MainWindow : Window
{
    private async Task RefrescarMarcheAsync()
    {
        TextoVendrePersonnage.Text = "METTRE EN VENTE";
        RotuloPersonajeMarche.Text = "PERSONNAGE";
        PieAvertissementMarche.Text = "Le personnage listé ne doit pas être en jeu au moment de la vente ou de l'achat.";
        TextoAcheterDetailAnnonce.Text = "ACHETER";
        CarteDetailAnnonce.IsVisible = false;
        // Hide the detail card and clear the selected listing before reloading, so no stale
        // listing stays open after the refresh.
        _annonceDetailSelectionnee = 0L;

        var cuenta = CuentaActiva();
        if (cuenta == null)
        {
            ListeAnnoncesMarche.Children.Clear();
            ListeAnnoncesMarche.Children.Add(LigneMarcheVide("Ajoute un compte pour utiliser le marché."));
            ComboPersonajeMarche.ItemsSource = null;
            BotonVendrePersonnage.IsEnabled = false;
            return;
        }

        var personnages = new List<PersonnageAVendre>();
        foreach (var compte in _cuentas)
        {
            // Characters are gathered from every account, not only the active one, and each keeps
            // its own token so a sale is made by the owning account. Accounts are fetched one
            // after another.
            var characters = await Task.Run(() => LauncherService.GetCharacters(compte.Token));
            foreach (var character in characters)
            {
                personnages.Add(new PersonnageAVendre
                {
                    Token = compte.Token,
                    CharacterId = character.Id,
                    Nom = character.Name,
                    Niveau = character.Level
                });
            }
        }

        ComboPersonajeMarche.ItemsSource = personnages;
        if (personnages.Count > 0)
            ComboPersonajeMarche.SelectedIndex = 0;
        // Selling stays off while a sale is running or when no account has a character.
        BotonVendrePersonnage.IsEnabled = personnages.Count > 0 && !_marchePersoEnMarche;

        // Listings and "my listings" use the active account's token only, unlike the character
        // list above.
        var annonces = await Task.Run(() => LauncherService.ListerAnnonces(cuenta.Token));
        ListeAnnoncesMarche.Children.Clear();
        if (annonces.Count == 0)
        {
            ListeAnnoncesMarche.Children.Add(LigneMarcheVide("Aucune annonce pour le moment."));
        }
        else
        {
            foreach (var annonce in annonces)
                ListeAnnoncesMarche.Children.Add(LigneAnnonceMarche(annonce, cuenta.Token));
        }

        var mesAnnonces = await Task.Run(() => LauncherService.MesAnnonces(cuenta.Token));
        ListeMesAnnoncesMarche.Children.Clear();
        if (mesAnnonces.Count == 0)
        {
            ListeMesAnnoncesMarche.Children.Add(LigneMarcheVide("Aucune annonce en cours."));
        }
        else
        {
            foreach (var annonce in mesAnnonces)
                ListeMesAnnoncesMarche.Children.Add(LigneMonAnnonceMarche(annonce));
        }
    }

    private async Task RefrescarPassCombatAsync()
    {
        TeamAccount? cuenta = CuentaActiva();
        if (cuenta == null)
        {
            TextoPalierPassCombat.Text = "—";
            TextoProgressionPassCombat.Text = "Ajoute un compte pour utiliser le Pass de Combat.";
            BotonAcheterPassCombat.IsVisible = false;
            ListePaliersPassCombat.Children.Clear();
            return;
        }

        _passCombatEtat = await Task.Run(() => LauncherService.EtatDuPassCombat(cuenta.Token));
        // French grouping for "N0", e.g. 12345 shows with a space as "12 345".
        var fr = CultureInfo.GetCultureInfo("fr-FR");

        TextoPalierPassCombat.Text = $"{_passCombatEtat.Palier} / {_passCombatEtat.NombreDePaliers}";
        // Bar spans 0 to the tier count; tier 3 of 10 fills 30%.
        BarrePassCombat.Maximum = _passCombatEtat.NombreDePaliers;
        BarrePassCombat.Value = _passCombatEtat.Palier;

        // Target is the next tier; it is shown only while tiers remain, so at the final tier this
        // value goes unused.
        long requis = DonjonsRequisPourPalier(_passCombatEtat.Palier + 1);
        TextoProgressionPassCombat.Text = _passCombatEtat.Palier < _passCombatEtat.NombreDePaliers
            ? $"{_passCombatEtat.Donjons.ToString("N0", fr)} / {requis.ToString("N0", fr)} donjons vaincus pour le palier {_passCombatEtat.Palier + 1}."
            : "Pass entièrement terminé — " + _passCombatEtat.Donjons.ToString("N0", fr) + " donjons vaincus au total.";

        if (_passCombatEtat.Premium)
        {
            BotonAcheterPassCombat.IsVisible = false;
        }
        else
        {
            BotonAcheterPassCombat.IsVisible = true;
            // Buying needs no purchase in progress and a balance at least equal to the price; a
            // balance exactly equal to the price enables it.
            BotonAcheterPassCombat.IsEnabled = !_passCombatEnMarche && !(_passCombatEtat.Ogrines < _passCombatEtat.PrixPremium);
            TextoAcheterPassCombat.Text = "ACHETER LE PASS\n" + _passCombatEtat.PrixPremium.ToString("N0", fr) + " Ogrines";
        }

        RenderPaliersPassCombat();
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }
        [StructLayout(LayoutKind.Sequential)]
        private struct BitmapInfoHeader
        {
            public uint biSize;
            public int biWidth;
            public int biHeight;
            public ushort biPlanes;
            public ushort biBitCount;
            public uint biCompression;
            public uint biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public uint biClrUsed;
            public uint biClrImportant;
            public uint c0;
            public uint c1;
            public uint c2;
            public uint c3;
        }

    private enum EstadoJuego { Oculto, Falta, Actualizar, Instalando, Error }
    private enum Seccion { Jugar, Cuentas, Bourse, Marche, PassCombat, Classement, Comptes, Ajustes }
}

internal static class GridColumnExtensions
{
    /// <summary>
    /// Also centres the control vertically, and returns it for chaining in initialisers.
    /// </summary>
    public static T WithColumn<T>(this T control, int column) where T : Control
    {
        control.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(control, column);
        return control;
    }
}

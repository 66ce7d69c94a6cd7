using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorroNo.Launcher.Network;

/// <summary>
/// Les actions du launcher sur le serveur, au-dessus de <see cref="ControlClient"/>.
/// Synchrone : les appelants passent par Task.Run. Un refus revient en
/// Success=false avec le code du serveur dans Message ; un serveur injoignable
/// est un échec, jamais une exception.
/// </summary>
internal static class LauncherService
{
    public record Result(bool Success, string Message);
    public sealed record MarcheResult(bool Success, string Message) : Result(Success, Message);
    public sealed record BourseResult(bool Success, string Message, long Ogrines) : Result(Success, Message);
    public sealed record OrdreMarcheResult(bool Success, string Message, long Ogrines, long Kamas) : Result(Success, Message);
    public sealed record ConnexionResult(bool Success, string Message, string Token, string Pseudo) : Result(Success, Message);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static ConnexionResult Connecter(string login, string motDePasse)
    {
        ControlClient.Respuesta r = ControlClient.Pedir("connexion", new { login, motDePasse }, "");
        return new ConnexionResult(r.Bien, Motif(r), Texte(r, "token"), Texte(r, "pseudo"));
    }

    public static Result ChangerMotDePasse(string token, string ancien, string nouveau)
        => Simple(ControlClient.Pedir("changer-mot-de-passe", new { ancien, nouveau }, token));

    public static Result ChangerPseudo(string token, string pseudo)
        => Simple(ControlClient.Pedir("changer-pseudo", new { pseudo }, token));

    public static Result ChangerAvatar(string token, byte[] image)
        => Simple(ControlClient.Pedir("changer-avatar", new { image = Convert.ToBase64String(image) }, token));

    public static MarcheResult CreerOffreMarche(string token, string sens, long ogrines, long taux)
    {
        ControlClient.Respuesta r = ControlClient.Pedir("creer-offre", new { sens, ogrines, taux }, token);
        return new MarcheResult(r.Bien, Motif(r));
    }

    public static BourseResult EchangerKamasEnBourse(string token, long personnage, long kamas)
    {
        ControlClient.Respuesta r = ControlClient.Pedir("echanger-kamas", new { personnage, kamas }, token);
        return new BourseResult(r.Bien, Motif(r), Nombre(r, "ogrines"));
    }

    /// <summary>Kamas du personnage vers la banque WEB de son compte.</summary>
    public static Result DeposerKamas(string token, long personnage, long kamas)
        => Simple(ControlClient.Pedir("deposer-kamas", new { personnage, kamas }, token));

    /// <summary>Kamas de la banque WEB du compte vers le personnage.</summary>
    public static Result RetirerKamas(string token, long personnage, long kamas)
        => Simple(ControlClient.Pedir("retirer-kamas", new { personnage, kamas }, token));

    public static OrdreMarcheResult PasserOrdreMarche(string token, bool achete, long ogrines)
    {
        ControlClient.Respuesta r = ControlClient.Pedir("passer-ordre", new { achete, ogrines }, token);
        return new OrdreMarcheResult(r.Bien, Motif(r), Nombre(r, "ogrines"), Nombre(r, "kamas"));
    }

    public static Result VendrePersonnage(string token, long personnage, long prix)
        => Simple(ControlClient.Pedir("vendre-personnage", new { personnage, prix }, token));

    /// <summary>Achète une annonce du Marché ; Ogrines = le solde restant.</summary>
    public static BourseResult AcheterAnnonce(string token, long annonce)
    {
        ControlClient.Respuesta r = ControlClient.Pedir("acheter-annonce", new { annonce }, token);
        return new BourseResult(r.Bien, Motif(r), Nombre(r, "ogrines"));
    }

    /// <summary>Achète le Pass de Combat premium ; Ogrines = le solde restant.</summary>
    public static BourseResult AcheterPassCombat(string token)
    {
        ControlClient.Respuesta r = ControlClient.Pedir("acheter-pass", new { }, token);
        return new BourseResult(r.Bien, Motif(r), Nombre(r, "ogrines"));
    }

    public static List<Character> GetCharacters(string token) => Lire<List<Character>>(token, "personnages") ?? [];

    public static CompteDetail? GetCompteDetail(string token) => Lire<CompteDetail>(token, "compte");

    public static byte[]? GetAvatar(string token)
    {
        string image = Texte(ControlClient.Pedir("avatar", new { }, token), "image");
        return image.Length == 0 ? null : Convert.FromBase64String(image);
    }

    public static List<LigneHistorique> GetHistorique(string token) => Lire<List<LigneHistorique>>(token, "historique") ?? [];

    public static BourseInfo? ObtenirBourse() => Lire<BourseInfo>(null, "bourse");

    public static Carnet ObtenirCarnet(string token) => Lire<Carnet>(token, "carnet") ?? new Carnet(0, 0, []);

    /// <summary>Les offres du compte encore ouvertes.</summary>
    public static List<OffreMarche> ObtenirContenuMarche(string token) => Lire<List<OffreMarche>>(token, "mes-offres") ?? [];

    public static List<AnnonceMarche> ListerAnnonces(string token) => Lire<List<AnnonceMarche>>(token, "annonces") ?? [];

    public static List<AnnonceMarche> MesAnnonces(string token) => Lire<List<AnnonceMarche>>(token, "mes-annonces") ?? [];

    public static PassCombat EtatDuPassCombat(string token)
        => Lire<PassCombat>(token, "pass-combat") ?? new PassCombat(0, 0, 0, false, 0, 0);

    private static T? Lire<T>(string? token, string accion) where T : class
    {
        ControlClient.Respuesta r = ControlClient.Pedir(accion, new { }, token);
        return r.Bien ? r.Cuerpo.Deserialize<T>(Json) : null;
    }

    private static Result Simple(ControlClient.Respuesta r) => new(r.Bien, Motif(r));

    /// <summary>Le code de refus du serveur, ou « injoignable ».</summary>
    private static string Motif(ControlClient.Respuesta r) => r.Llego ? r.Mensaje : "injoignable";

    private static long Nombre(ControlClient.Respuesta r, string nom)
        => r.Bien && r.Cuerpo.TryGetProperty(nom, out JsonElement e) ? e.GetInt64() : 0;

    private static string Texte(ControlClient.Respuesta r, string nom)
        => r.Bien && r.Cuerpo.TryGetProperty(nom, out JsonElement e) && e.ValueKind == JsonValueKind.String ? e.GetString()! : "";
}

public sealed record Character(
    long Id,
    [property: JsonPropertyName("nom")] string Name,
    [property: JsonPropertyName("niveau")] int Level,
    long Kamas);

public sealed record CompteDetail(string Pseudo, long Ogrines, long KamasWeb, int Personnages, bool Premium);

public sealed record LigneHistorique(DateTime Date, string Texte);

public sealed record BourseInfo(long KamasParOgrine);

/// <summary>Le carnet d'ordres : les soldes du compte et toutes les offres ouvertes.</summary>
public sealed record Carnet(long Ogrines, long KamasWeb, List<OffreMarche> Offres);

/// <summary>Une offre de la Bourse ; Sens vaut "vend_kamas" ou "vend_ogrines", Taux en kamas par Ogrine.</summary>
public sealed record OffreMarche(long Id, string Sens, long Ogrines, long Taux, bool Mienne);

/// <summary>Un personnage mis en vente sur le Marché, au prix en Ogrines.</summary>
public sealed record AnnonceMarche(long Id, long Personnage, string Nom, int Niveau, long Prix, string Vendeur, bool Mienne);

public sealed record PassCombat(int Palier, int NombreDePaliers, long Donjons, bool Premium, long PrixPremium, long Ogrines);

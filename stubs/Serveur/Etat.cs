// État du bouchon : comptes, bourse aux Ogrines, annonces de personnages, jetons et journaux reçus.
// Un seul verrou protège tout ; chaque action réussie qui change l'état ajoute une ligne d'historique.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

internal sealed class Donnees
{
    public long KamasParOgrine { get; set; } = 10000;
    public ReglesPass Pass { get; set; } = new(10, 5, 500);
    public VersionLauncher Launcher { get; set; } = new("", "", "");
    public Changelog? Changelog { get; set; }
    public List<Compte> Comptes { get; set; } = [];
    public List<Offre> Offres { get; set; } = [];
    public List<Annonce> Annonces { get; set; } = [];

    public static Donnees Charger(string fichier) =>
        JsonSerializer.Deserialize<Donnees>(File.ReadAllText(fichier), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
        ?? throw new InvalidDataException($"{fichier} est vide");
}

internal sealed record ReglesPass(long NombreDePaliers, long DonjonsParPalier, long PrixPremium);

internal sealed record VersionLauncher(string Version, string Notes, string Url);

internal sealed record Changelog(long Id, string Version, [property: JsonPropertyName("created_at")] string CreatedAt);

internal sealed record Ligne(DateTimeOffset Date, string Texte);

internal sealed record Envoi(string Login, bool Capture, string Nom, string Contenu, DateTimeOffset Date);

internal sealed class Compte
{
    public string Login { get; set; } = "";
    public string MotDePasse { get; set; } = "";
    public string Pseudo { get; set; } = "";
    public long Ogrines { get; set; }
    public long KamasWeb { get; set; }
    public bool Premium { get; set; }
    public long Donjons { get; set; }
    public string? Avatar { get; set; }
    public List<Personnage> Personnages { get; set; } = [];
    public List<Ligne> Historique { get; } = [];
}

internal sealed class Personnage
{
    public long Id { get; set; }
    public string Nom { get; set; } = "";
    public long Niveau { get; set; }
    public long Kamas { get; set; }
}

internal sealed class Offre
{
    public long Id { get; set; }
    public string Vendeur { get; set; } = "";
    public string Sens { get; set; } = "";
    public long Ogrines { get; set; }
    public long Taux { get; set; }
}

internal sealed class Annonce
{
    public long Id { get; set; }
    public long Personnage { get; set; }
    public long Prix { get; set; }
}

internal sealed class Refus(string code, int statut = 400) : Exception(code)
{
    public int Statut { get; } = statut;
}

internal sealed class Etat(Donnees d)
{
    private const string VendOgrines = "vend_ogrines";
    private const string VendKamas = "vend_kamas";
    private const int TailleMaxAvatar = 2 * 1024 * 1024;

    private readonly Lock verrou = new();
    private readonly Dictionary<string, string> jetons = [];
    private readonly List<Envoi> envois = [];
    private long prochainId = d.Offres.Select(o => o.Id).Concat(d.Annonces.Select(a => a.Id)).DefaultIfEmpty().Max() + 1;

    // Les réponses sont matérialisées sous le verrou : elles sont sérialisées après.
    public (int Statut, object Reponse) Traiter(string accion, string? jeton, JsonElement corps)
    {
        lock (verrou)
        {
            try
            {
                if (accion == "connexion")
                {
                    return (200, Connexion(Texte(corps, "login"), Texte(corps, "motDePasse")));
                }
                if (jeton == null || !jetons.TryGetValue(jeton, out string? login))
                {
                    return (401, new { message = "non-autorise" });
                }
                return (200, Agir(accion, Compte(login), corps));
            }
            catch (Refus r)
            {
                return (r.Statut, new { message = r.Message });
            }
            catch (OverflowException)
            {
                return (400, new { message = "montant-invalide" });
            }
        }
    }

    private object Agir(string accion, Compte c, JsonElement corps) => accion switch
    {
        "personnages" => c.Personnages.Select(p => new { id = p.Id, nom = p.Nom, niveau = p.Niveau, kamas = p.Kamas }).ToList(),
        "compte" => new { pseudo = c.Pseudo, ogrines = c.Ogrines, kamasWeb = c.KamasWeb, personnages = c.Personnages.Count, premium = c.Premium },
        "avatar" => new { image = c.Avatar },
        "historique" => Enumerable.Reverse(c.Historique).Take(20).Select(l => new { date = l.Date.ToString("o"), texte = l.Texte }).ToList(),
        "bourse" => new { kamasParOgrine = d.KamasParOgrine },
        "carnet" => new { ogrines = c.Ogrines, kamasWeb = c.KamasWeb, offres = Offres(c, false) },
        "mes-offres" => Offres(c, true),
        "echanger-kamas" => Echanger(c, Perso(c, corps), Long(corps, "kamas")),
        "deposer-kamas" => Transferer(c, Perso(c, corps), Long(corps, "kamas"), true),
        "retirer-kamas" => Transferer(c, Perso(c, corps), Long(corps, "kamas"), false),
        "creer-offre" => CreerOffre(c, Texte(corps, "sens"), Long(corps, "ogrines"), Long(corps, "taux")),
        "passer-ordre" => PasserOrdre(c, Long(corps, "ogrines"), Champ(corps, "achete") is { ValueKind: JsonValueKind.True }),
        "vendre-personnage" => Vendre(c, Perso(c, corps), Long(corps, "prix")),
        "annonces" => Annonces(c, false),
        "mes-annonces" => Annonces(c, true),
        "acheter-annonce" => Acheter(c, Long(corps, "annonce")),
        "pass-combat" => new
        {
            palier = Math.Min(d.Pass.NombreDePaliers, c.Donjons / Math.Max(1, d.Pass.DonjonsParPalier)),
            nombreDePaliers = d.Pass.NombreDePaliers,
            donjons = c.Donjons,
            premium = c.Premium,
            prixPremium = d.Pass.PrixPremium,
            ogrines = c.Ogrines,
        },
        "acheter-pass" => AcheterPass(c),
        "changer-pseudo" => ChangerPseudo(c, Texte(corps, "pseudo").Trim()),
        "changer-mot-de-passe" => ChangerMotDePasse(c, Texte(corps, "ancien"), Texte(corps, "nouveau")),
        "changer-avatar" => ChangerAvatar(c, Texte(corps, "image")),
        "envoyer-journal" => Envoyer(c, false, Texte(corps, "nom"), Texte(corps, "contenu")),
        "envoyer-capture" => Envoyer(c, true, "", Texte(corps, "contenu")),
        _ => throw new Refus("action-inconnue", 404),
    };

    private object Connexion(string login, string motDePasse)
    {
        var c = d.Comptes.FirstOrDefault(x => string.Equals(x.Login, login, StringComparison.OrdinalIgnoreCase) && x.MotDePasse == motDePasse)
            ?? throw new Refus("identifiants-invalides");
        string jeton = Guid.NewGuid().ToString("N");
        jetons[jeton] = c.Login;
        return new { token = jeton, pseudo = c.Pseudo };
    }

    private object Echanger(Compte c, Personnage p, long kamas)
    {
        Montant(kamas);
        Retenir(kamas < d.KamasParOgrine, "trop-peu");
        Retenir(p.Kamas < kamas, "kamas-insuffisants");
        long ogrines = kamas / d.KamasParOgrine;
        long pris = ogrines * d.KamasParOgrine;
        p.Kamas -= pris;
        c.Ogrines += ogrines;
        Noter(c, $"Échange : {N(pris)} kamas de {p.Nom} → {N(ogrines)} Ogrines");
        return new { ogrines = c.Ogrines };
    }

    private object Transferer(Compte c, Personnage p, long kamas, bool depot)
    {
        Montant(kamas);
        Retenir(depot && p.Kamas < kamas, "kamas-insuffisants");
        Retenir(!depot && c.KamasWeb < kamas, "kamas-web-insuffisants");
        long versWeb = depot ? kamas : -kamas;
        p.Kamas -= versWeb;
        c.KamasWeb += versWeb;
        Noter(c, depot
            ? $"Dépôt : {N(kamas)} kamas de {p.Nom} vers la banque web"
            : $"Retrait : {N(kamas)} kamas de la banque web vers {p.Nom}");
        return new { kamasWeb = c.KamasWeb };
    }

    private object CreerOffre(Compte c, string sens, long ogrines, long taux)
    {
        Retenir(ogrines <= 0 || taux <= 0 || sens is not (VendOgrines or VendKamas), "montant-invalide");
        long kamas = checked(ogrines * taux);
        if (sens == VendOgrines)
        {
            Retenir(c.Ogrines < ogrines, "ogrines-insuffisantes");
            c.Ogrines -= ogrines;
        }
        else
        {
            Retenir(c.KamasWeb < kamas, "kamas-web-insuffisants");
            c.KamasWeb -= kamas;
        }
        var offre = new Offre { Id = prochainId++, Vendeur = c.Login, Sens = sens, Ogrines = ogrines, Taux = taux };
        d.Offres.Add(offre);
        Noter(c, $"Offre n°{offre.Id} : {(sens == VendOgrines ? "vente" : "achat")} de {N(ogrines)} Ogrines à {N(taux)} kamas l'unité");
        return new { id = offre.Id };
    }

    // achete : contre les offres vend_ogrines des autres, la moins chère d'abord ; sinon contre
    // les offres vend_kamas, la plus généreuse d'abord. Ce que l'offre vendait était déjà retenu.
    private object PasserOrdre(Compte c, long ogrines, bool achete)
    {
        Montant(ogrines);
        var contre = d.Offres.Where(o => o.Sens == (achete ? VendOgrines : VendKamas) && o.Vendeur != c.Login);
        var carnet = (achete ? contre.OrderBy(o => o.Taux) : contre.OrderByDescending(o => o.Taux)).ThenBy(o => o.Id).ToList();
        Retenir(carnet.Count == 0, "marche-vide");
        Retenir(!achete && c.Ogrines < ogrines, "ogrines-insuffisantes");
        var parts = new List<(Offre Offre, long Ogrines)>();
        long reste = ogrines;
        long kamas = 0;
        foreach (var o in carnet.TakeWhile(_ => reste > 0))
        {
            long part = Math.Min(reste, o.Ogrines);
            parts.Add((o, part));
            reste -= part;
            kamas = checked(kamas + part * o.Taux);
        }
        long servi = ogrines - reste;
        Retenir(achete && c.KamasWeb < kamas, "kamas-web-insuffisants");
        c.Ogrines += achete ? servi : -servi;
        c.KamasWeb += achete ? -kamas : kamas;
        foreach (var (o, part) in parts)
        {
            var proprietaire = Compte(o.Vendeur);
            if (achete)
            {
                proprietaire.KamasWeb += part * o.Taux;
            }
            else
            {
                proprietaire.Ogrines += part;
            }
            o.Ogrines -= part;
            if (o.Ogrines == 0)
            {
                d.Offres.Remove(o);
            }
            Noter(proprietaire, $"Offre n°{o.Id} : {N(part)} Ogrines {(achete ? "vendues" : "achetées")} à {N(o.Taux)} kamas l'unité");
        }
        Noter(c, $"Ordre : {N(servi)} Ogrines {(achete ? "achetées" : "vendues")} pour {N(kamas)} kamas");
        return new { ogrines = servi, kamas };
    }

    private object Vendre(Compte c, Personnage p, long prix)
    {
        Retenir(prix <= 0, "prix-invalide");
        Retenir(d.Annonces.Any(a => a.Personnage == p.Id), "deja-en-vente");
        var annonce = new Annonce { Id = prochainId++, Personnage = p.Id, Prix = prix };
        d.Annonces.Add(annonce);
        Noter(c, $"Mise en vente de {p.Nom} pour {N(prix)} Ogrines");
        return new { id = annonce.Id };
    }

    private object Acheter(Compte c, long id)
    {
        var annonce = d.Annonces.FirstOrDefault(a => a.Id == id) ?? throw new Refus("annonce-introuvable");
        var (vendeur, p) = Trouver(annonce.Personnage);
        Retenir(vendeur == c, "propre-annonce");
        Retenir(c.Ogrines < annonce.Prix, "ogrines-insuffisantes");
        c.Ogrines -= annonce.Prix;
        vendeur.Ogrines += annonce.Prix;
        vendeur.Personnages.Remove(p);
        c.Personnages.Add(p);
        d.Annonces.Remove(annonce);
        Noter(c, $"Achat de {p.Nom} pour {N(annonce.Prix)} Ogrines");
        Noter(vendeur, $"Vente de {p.Nom} pour {N(annonce.Prix)} Ogrines");
        return new { ogrines = c.Ogrines };
    }

    private object AcheterPass(Compte c)
    {
        Retenir(c.Premium, "deja-premium");
        Retenir(c.Ogrines < d.Pass.PrixPremium, "ogrines-insuffisantes");
        c.Ogrines -= d.Pass.PrixPremium;
        c.Premium = true;
        Noter(c, $"Pass combat premium acheté pour {N(d.Pass.PrixPremium)} Ogrines");
        return new { ogrines = c.Ogrines };
    }

    private object ChangerPseudo(Compte c, string pseudo)
    {
        Retenir(pseudo.Length is < 2 or > 20, "longueur-invalide");
        Noter(c, $"Pseudo : {c.Pseudo} → {pseudo}");
        c.Pseudo = pseudo;
        return new { };
    }

    private object ChangerMotDePasse(Compte c, string ancien, string nouveau)
    {
        Retenir(ancien != c.MotDePasse, "mot-de-passe-invalide");
        Retenir(nouveau.Length is < 3 or > 32, "longueur-invalide");
        c.MotDePasse = nouveau;
        Noter(c, "Mot de passe changé");
        return new { };
    }

    private object ChangerAvatar(Compte c, string image)
    {
        var octets = new byte[image.Length];
        Retenir(image.Length == 0 || !Convert.TryFromBase64String(image, octets, out int taille) || taille > TailleMaxAvatar, "image-invalide");
        c.Avatar = image;
        Noter(c, "Avatar changé");
        return new { };
    }

    private object Envoyer(Compte c, bool capture, string nom, string contenu)
    {
        var maintenant = DateTimeOffset.UtcNow;
        Retenir(envois.Count(e => e.Login == c.Login && e.Date > maintenant.AddMinutes(-10)) >= 10, "trop-de-journaux", 429);
        envois.Add(new Envoi(c.Login, capture, nom, contenu, maintenant));
        Noter(c, capture ? "Capture d'écran envoyée" : $"Journal envoyé : {nom}");
        return new { };
    }

    private List<object> Offres(Compte c, bool miennes) =>
    [
        .. d.Offres.Where(o => !miennes || o.Vendeur == c.Login)
            .Select(o => new { id = o.Id, sens = o.Sens, ogrines = o.Ogrines, taux = o.Taux, mienne = o.Vendeur == c.Login }),
    ];

    private List<object> Annonces(Compte c, bool miennes) =>
    [
        .. from a in d.Annonces
           let t = Trouver(a.Personnage)
           where !miennes || t.Compte == c
           select new { id = a.Id, personnage = a.Personnage, nom = t.Perso.Nom, niveau = t.Perso.Niveau, prix = a.Prix, vendeur = t.Compte.Pseudo, mienne = t.Compte == c },
    ];

    private Compte Compte(string login) => d.Comptes.First(c => c.Login == login);

    private (Compte Compte, Personnage Perso) Trouver(long idPerso) =>
        d.Comptes.SelectMany(c => c.Personnages.Select(p => (c, p))).First(t => t.p.Id == idPerso);

    private static Personnage Perso(Compte c, JsonElement corps) =>
        c.Personnages.FirstOrDefault(p => p.Id == Long(corps, "personnage")) ?? throw new Refus("personnage-invalide");

    private static void Montant(long montant) => Retenir(montant <= 0, "montant-invalide");

    private static void Retenir(bool refuse, string code, int statut = 400)
    {
        if (refuse)
        {
            throw new Refus(code, statut);
        }
    }

    private static void Noter(Compte c, string texte) => c.Historique.Add(new Ligne(DateTimeOffset.Now, texte));

    private static string N(long n) => n.ToString("#,0", CultureInfo.InvariantCulture).Replace(',', ' ');

    private static JsonElement? Champ(JsonElement corps, string nom) =>
        corps.ValueKind == JsonValueKind.Object && corps.TryGetProperty(nom, out var v) ? v : null;

    private static long Long(JsonElement corps, string nom) =>
        Champ(corps, nom) is { ValueKind: JsonValueKind.Number } v && v.TryGetInt64(out long n) ? n : 0;

    private static string Texte(JsonElement corps, string nom) =>
        Champ(corps, nom) is { ValueKind: JsonValueKind.String } v ? v.GetString()! : "";
}

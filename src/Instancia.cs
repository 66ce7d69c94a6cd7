namespace LorroNo;

/// <summary>
/// Instance du launcher : le serveur principal « gwo » ou le secondaire « sly ».
/// Le dossier du jeu, les ports et le profil en dépendent.
/// </summary>
internal static class Instancia
{
    public static bool EsSecundaria { get; private set; }

    public static string DossierJeu => EsSecundaria ? "JeuSly" : "Jeu";

    public static void Choisir(string serveur) => EsSecundaria = serveur == "sly";

    /// <summary>Le port de base pour le principal, le suivant pour le secondaire.</summary>
    public static int Port(int puertoBase) => EsSecundaria ? puertoBase + 1 : puertoBase;
}

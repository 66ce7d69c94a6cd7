namespace LorroNo.Launcher.Packs;

/// <summary>
/// Erreur de pack ATTENDUE et explicable : jamais une « exception d'E/S » brute
/// remontée à l'utilisateur — le <see cref="Error"/> code le cas pour que
/// l'interface affiche un message humain + l'action disponible (débrider la
/// limite, retirer le pack et retenter…). Les autres exceptions (réseau, E/S)
/// ne sont pas enveloppées : elles sont inattendues, on les montre telles quelles.
/// </summary>
internal sealed class PackException(PackError error, string detail, Exception? inner = null)
    : Exception($"{error}: {detail}", inner)
{
    /// <summary>
    /// La classe d'erreur — l'interface s'appuie dessus pour afficher le
    /// bon message et les bonnes actions de recouvrement.
    /// </summary>
    public PackError Error { get; } = error;

    /// <summary>
    /// Le détail brut (ex. code HTTP, taille attendue) — utilisé dans le tooltip/
    /// les logs, jamais montré tel quel à l'utilisateur.
    /// </summary>
    public string Detail { get; } = detail;

    /// <summary>
    /// Octets requis vs libres pour <see cref="PackError.NotEnoughSpace"/> —
    /// alimente le message humain (« besoin ~X, il reste Y ») ; 0 ailleurs.
    /// </summary>
    public long Needed { get; init; }
    /// <summary>
    /// Set only by initializer, alongside Needed, for NotEnoughSpace; every other error leaves both
    /// at the default 0, so a 0 here means "not applicable" rather than a measured amount of free
    /// disk space.
    /// </summary>
    public long Free { get; init; }
}

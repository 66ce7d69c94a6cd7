namespace LorroNo.Launcher.Packs;

/// <summary>
/// État d'un pack au regard du disque, avec la version installée, la version
/// vérifiée et la taille.
/// </summary>
internal sealed record PackStatus(
    TexturePack Pack,
    PackState State,
    string? ClientVersion,
    string? VerifiedVersion,
    long? Size)
{
    /// <summary>
    /// Le disque porte des fichiers (donc une vérification a du sens).
    /// </summary>
    public bool HasFiles => State is PackState.Installed or PackState.UpdateAvailable or PackState.Incomplete;
}

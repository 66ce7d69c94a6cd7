namespace LorroNo.Launcher;

internal static class Paths
{
    /// <summary>Dossier des installations gérées (jeu, état).</summary>
    public static string ManagedRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Talvavo");
}

namespace LorroNo.Launcher.Packs;

/// <summary>
/// Avancement d'une opération sur un pack : phase, octets faits / total et
/// débit mesuré. <see cref="Total"/> = 0 : taille inconnue → barre indéterminée.
/// </summary>
internal readonly record struct PackProgress(
    PackPhase Phase,
    long Done,
    long Total,
    double BytesPerSecond)
{
    /// <summary>Avancée 0..1 — 0 si le total est inconnu.</summary>
    public double Fraction => Total > 0 ? Math.Clamp(Done / (double)Total, 0, 1) : 0;
}

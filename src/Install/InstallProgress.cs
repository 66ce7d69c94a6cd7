namespace LorroNo.Launcher.Install;

/// <summary>
/// Avancement d'une installation : octets faits / total, fichiers faits / total,
/// débit mesuré et phase ("manifest", "preparing", "verify", "download", "done").
/// </summary>
public readonly record struct InstallProgress(
    long Done,
    long Total,
    int FilesDone,
    int FilesTotal,
    double BytesPerSecond,
    string Phase);

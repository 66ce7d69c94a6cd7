namespace LorroNo.Launcher.Packs;

/// <summary>Un pack de textures optionnel du jeu.</summary>
internal sealed record TexturePack(string Id, string Nom);

/// <summary>Classe d'une erreur de pack attendue.</summary>
internal enum PackError { NotEnoughSpace }

/// <summary>Phase d'une opération sur un pack.</summary>
internal enum PackPhase { Download, Verify }

/// <summary>État d'un pack au regard du disque.</summary>
internal enum PackState { NotInstalled, Installed, UpdateAvailable, Incomplete }

using System.Collections.Generic;

namespace LorroNo.Launcher.Install;

/// <summary>
/// Manifeste du serveur : identifiant du contenu, version, taille totale et
/// liste des fichiers (chemin, taille, sha1).
/// </summary>
public sealed record RemoteManifest(string Id, string Version, long Total, IReadOnlyList<RemoteFile> Files);

/// <summary>Un fichier du manifeste : chemin relatif (P), taille (S), sha1 hexadécimal (H).</summary>
public sealed record RemoteFile(string P, long S, string H);

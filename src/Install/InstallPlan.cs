using System.Collections.Generic;
using System.Linq;

namespace LorroNo.Launcher.Install;

/// <summary>
/// What has to happen so the local install matches the server : what to download (new
/// or changed files) and what to delete (files no longer part of the content).
/// <paramref name="ToDownload"/> can be empty while <paramref name="ToDelete"/> is not —
/// i.e. only tidying up, no transfer needed.
/// </summary>
public sealed record InstallPlan(
    RemoteManifest Manifest,
    IReadOnlyList<RemoteFile> ToDownload,
    IReadOnlyList<string> ToDelete)
{
    /// <summary>Bytes to transfer (the deletions move nothing).</summary>
    public long Bytes => ToDownload.Sum(static f => f.S);

    /// <summary>True when the local install is already exact — nothing to download, nothing to delete.</summary>
    public bool UpToDate => ToDownload.Count == 0 && ToDelete.Count == 0;
}

using System;

namespace LorroNo.Launcher.Install;

/// <summary>
/// The server is preparing the manifest — it has answered "not ready" instead of the
/// manifest. <see cref="Done"/> and <see cref="Total"/> give the preparation progress.
/// </summary>
public sealed class ManifestPreparingException(int done, int total)
    : Exception($"manifeste en préparation ({done}/{total})")
{
    /// <summary>The server's preparation counter.</summary>
    public int Done { get; } = done;

    /// <summary>The number of files the server is preparing — its progression maximum.</summary>
    public int Total { get; } = total;
}

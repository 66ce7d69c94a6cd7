namespace LorroNo.Launcher.Packs;

/// <summary>
/// Seau à jetons partagé entre les workers de téléchargement : chaque chunk lu
/// demande d'abord <see cref="ThrottleAsync"/> — attend si le seau est à sec,
/// sinon repart sans attendre. <c>bytesPerSecond &lt;= 0</c> = illimité
/// (aucune attente).
/// </summary>
internal sealed class RateLimiter
{
    private readonly long _bytesPerSecond;
    private readonly object _gate = new();
    private double _jetons;
    private long _dernierTic;

    public RateLimiter(long bytesPerSecond)
    {
        _bytesPerSecond = bytesPerSecond;
        // Starts full, so the first second's worth of bytes passes without waiting.
        _jetons = bytesPerSecond;
        _dernierTic = Environment.TickCount64;
    }

    public bool IsUnlimited => _bytesPerSecond <= 0;

    /// <summary>
    /// Attend que <paramref name="bytes"/> jetons soient disponibles.
    /// Attente par tranches courtes — annulable.
    /// </summary>
    public async Task ThrottleAsync(int bytes, CancellationToken cancel)
    {
        if (IsUnlimited)
        {
            return;
        }
        while (true)
        {
            double attente;
            lock (_gate)
            {
                // Remplissage au rythme du débit, plafonné à 1 seconde de
                // burst (ou à un chunk s'il dépasse cette seconde).
                var maintenant = Environment.TickCount64;
                var ecoule = (maintenant - _dernierTic) / 1000.0;
                _dernierTic = maintenant;
                // Without Math.Max, a chunk larger than one second's budget could never gather
                // enough tokens and would loop forever; at 1000 B/s a 4096-byte chunk gets a cap
                // of 4096.
                _jetons = Math.Min(Math.Max(_bytesPerSecond, bytes), _jetons + ecoule * _bytesPerSecond);
                if (_jetons >= bytes)
                {
                    _jetons -= bytes;
                    return;
                }
                attente = (bytes - _jetons) / _bytesPerSecond;
            }
            // The 10 ms floor avoids spinning, and the one-second ceiling keeps each retry short
            // even when the computed wait is long.
            await Task.Delay(TimeSpan.FromSeconds(Math.Min(1, Math.Max(0.01, attente))), cancel);
        }
    }
}

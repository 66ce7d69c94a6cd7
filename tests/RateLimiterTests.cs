using System.Diagnostics;
using LorroNo.Launcher.Packs;

namespace LorroNo.Launcher.Tests;

public class RateLimiterTests
{
    [Fact]
    public void Illimite_n_attend_jamais()
    {
        // A rate of 0 means unlimited, so every call completes synchronously.
        var limiteur = new RateLimiter(0);
        for (int i = 0; i < 100; i++)
            Assert.True(limiteur.ThrottleAsync(1 << 20, CancellationToken.None).IsCompletedSuccessfully);
    }

    [Fact]
    public async Task Un_seau_vide_fait_attendre_la_rafale_suivante_au_rythme_du_debit()
    {
        var limiteur = new RateLimiter(100_000);
        Stopwatch chrono = Stopwatch.StartNew();
        // The bucket starts full, so 100 000 bytes pass without waiting.
        await limiteur.ThrottleAsync(100_000, CancellationToken.None);
        Assert.True(chrono.Elapsed.TotalSeconds < 0.1);

        // 50 000 octets de plus, seau vide : une demi-seconde au débit de 100 000 o/s.
        await limiteur.ThrottleAsync(50_000, CancellationToken.None);
        double ratio = chrono.Elapsed.TotalSeconds / 0.5;
        // Accepts 0.45 to 0.8 s, allowing for scheduler delay.
        Assert.InRange(ratio, 0.9, 1.6);
    }
}

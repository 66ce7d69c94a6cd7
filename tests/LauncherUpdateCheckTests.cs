namespace LorroNo.Launcher.Tests;

public class LauncherUpdateCheckTests
{
    [Theory]
    [InlineData("1.5.10", true)]
    [InlineData("1.5.3", false)]
    [InlineData("1.6-beta", false)]
    public async Task Seule_une_version_lisible_et_plus_recente_est_proposee(string version, bool proposee)
    {
        await using Banc banc = await Banc.DemarrerAsync(versionLauncher: version);

        LauncherUpdateCheck.UpdateInfo? maj = await LauncherUpdateCheck.CheckForUpdateAsync();

        // A null result compares as unequal to the version, so "not proposed" passes. 1.5.10 beats
        // 1.5.3 only when the parts are compared as numbers.
        Assert.Equal(proposee, maj?.Version == version);
    }
}

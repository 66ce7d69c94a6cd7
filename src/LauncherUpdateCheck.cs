using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using LorroNo.Launcher.UI;

namespace LorroNo.Launcher;

/// <summary>
/// Checks, at launch, whether a newer launcher version is available. A simple
/// GET of launcher-version.php (and changelog-latest.php) against the site;
/// if the request fails, no update is reported.
/// </summary>
internal static class LauncherUpdateCheck
{
    public const string CurrentVersion = "1.5.3";

    /// <summary>
    /// The trailing slash is trimmed so that appending "/api/..." never gives a double slash; only
    /// the configured site is trimmed, not the SiteMaj fallback.
    /// </summary>
    private static string BaseUrl => LauncherPreferences.HasWebSite
        ? LauncherPreferences.WebSite.TrimEnd('/')
        : LauncherPreferences.SiteMaj;

    /// <returns>Update info, or null if none / unreachable / stale.</returns>
    public static async Task<UpdateInfo?> CheckForUpdateAsync()
    {
        try
        {
            // A timeout surfaces as TaskCanceledException, which the filter below turns into "no
            // update".
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            using var document = JsonDocument.Parse(
                await http.GetStringAsync(BaseUrl + "/api/launcher-version.php"));
            var root = document.RootElement;

            string? remote = root.GetProperty("version").GetString();
            if (string.IsNullOrEmpty(remote)) return null;
            // An unparseable remote or local version also counts as "not newer", so a malformed
            // reply never prompts an update.
            if (!EsMasReciente(remote, CurrentVersion)) return null;

            return new UpdateInfo(
                remote,
                root.TryGetProperty("notes", out var notes) ? notes.GetString() ?? "" : "",
                root.TryGetProperty("url", out var url) ? url.GetString() ?? "" : "");
        }
        catch (Exception ex) when (ex is HttpRequestException
                                       or TaskCanceledException
                                       or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Latest changelog entry, only if its id is greater than the last one
    /// the player has seen.
    /// </summary>
    public static async Task<ChangelogInfo?> CheckChangelogAsync(int lastSeenId)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            string body = await http.GetStringAsync(BaseUrl + "/api/changelog-latest.php");
            // A literal null body means there is no entry; it is handled before parsing because
            // GetProperty on a null root throws an exception the filter below does not catch.
            if (body.Trim() == "null") return null;

            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            int id = root.GetProperty("id").GetInt32();
            // An equal id is treated as already seen; only a strictly greater one is reported.
            if (id <= lastSeenId) return null;

            return new ChangelogInfo(
                id,
                root.GetProperty("version").GetString() ?? "",
                root.GetProperty("created_at").GetString() ?? "");
        }
        catch (Exception ex) when (ex is HttpRequestException
                                       or TaskCanceledException
                                       or JsonException)
        {
            return null;
        }
    }

    private static bool EsMasReciente(string candidata, string actual)
    {
        if (!Version.TryParse(candidata, out var r) || !Version.TryParse(actual, out var l))
            return false;
        // Components compare numerically, so "1.5.10" beats "1.5.3" even though string order would
        // put it first.
        return r > l;
    }

    public sealed record UpdateInfo(string Version, string Notes, string Url);
    public sealed record ChangelogInfo(int Id, string Version, string CreatedAt);
}

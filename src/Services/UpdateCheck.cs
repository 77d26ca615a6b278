using System.Net.Http;

namespace ArtworkFixPro.Services;

public static class UpdateCheck
{
    public const string DownloadBase = "https://updates.example/downloads/MIMEZA-ArtworkFix-Pro-Setup-";

    /// <summary>Address of the downloadable installer for <paramref name="version"/>.</summary>
    public static string DownloadUrl(string version) => DownloadBase + version + ".exe";

    /// <summary>The newer version, if the site has one; null otherwise.</summary>
    public static async Task<string?> NewerVersionAsync()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        // The reply is trimmed because a trailing newline would make Version.TryParse fail.
        // Network failures and timeouts are thrown to the caller.
        string latest = (await http.GetStringAsync(App.Settings.UpdateUrl)).Trim();
        return IsNewer(latest, App.Version) ? latest : null;
    }

    public static bool IsNewer(string latest, string current)
        => Version.TryParse(latest, out var a) && Version.TryParse(current, out var b) && a > b;
}

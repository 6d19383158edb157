/*
 * Asks a release feed whether a build newer than CurrentVersion exists, and turns the answer into
 * a result with a status, details and a severity. CheckAsync downloads and parses the feed, works
 * out the severity and whether the update is required, and records the check time only after the
 * feed has parsed. LastChecked reads that time back for both the 24-hour gate and the label shown
 * to the user. Every failure, including a timeout or cancellation, comes back as a Failed result
 * rather than an exception.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace Transferly;

internal sealed record ReleaseUpdateInfo(
    string Version,
    string Title,
    string Summary,
    string Url,
    string UpdateType,
    string Importance,
    bool Required,
    string MinSupportedVersion,
    string ReleasedAt,
    UpdateSeverity Severity);

internal sealed record UpdateCheckResult(UpdateCheckStatus Status, ReleaseUpdateInfo? Info = null, string? Error = null);

internal enum UpdateCheckStatus
{
    Available,
    UpToDate,
    Skipped,
    Failed,
}

internal enum UpdateSeverity
{
    Normal,
    Major,
    Important,
    Breaking,
}

/// <summary>
/// Checks the release feed: one JSON document with snake_case fields. TRANSFERLY_UPDATE_URL, when
/// set, replaces the default feed address. The time of the last successful check is kept in the
/// app's folder, and an automatic check within 24 hours of it is skipped.
/// </summary>
internal static class ReleaseUpdateChecker
{
    public const string CurrentVersion = "1.0.2";
    private const string DefaultFeedUrl = "https://transferly.example/download/latest.json";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private static string LastCheckPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Transferly", "last-update-check.txt");

    public static async Task<UpdateCheckResult> CheckAsync(bool manual, CancellationToken cancellationToken = default)
    {
        // A manual check always runs. An automatic one also runs when no time has been recorded
        // yet.
        if (!manual && LastChecked() is { } last && DateTimeOffset.UtcNow - last < TimeSpan.FromHours(24))
            return new UpdateCheckResult(UpdateCheckStatus.Skipped);
        try
        {
            var feed = Environment.GetEnvironmentVariable("TRANSFERLY_UPDATE_URL") ?? DefaultFeedUrl;
            using var document = JsonDocument.Parse(await Http.GetStringAsync(feed, cancellationToken));
            var root = document.RootElement;
            // Missing fields read as an empty string, so a feed without a version fails at
            // Version.Parse and returns Failed.
            string Text(string name) => root.TryGetProperty(name, out var value) ? value.GetString() ?? "" : "";
            var current = Version.Parse(CurrentVersion);
            var latest = Version.Parse(Text("version"));
            // If the running version is below the feed's minimum, say a minimum of 1.1 against a
            // running 1.0.2, the update is Breaking and required whatever the feed's required flag
            // says.
            var breaking = Version.TryParse(Text("min_supported_version"), out var minimum) && current < minimum;
            // The cases are checked in order, so Breaking outranks Important (importance high or
            // critical), which outranks Major (update_type major).
            var severity = breaking ? UpdateSeverity.Breaking
                : Text("importance").ToLowerInvariant() is "high" or "critical" ? UpdateSeverity.Important
                : Text("update_type").Equals("major", StringComparison.OrdinalIgnoreCase) ? UpdateSeverity.Major
                : UpdateSeverity.Normal;
            var info = new ReleaseUpdateInfo(
                Text("version"), Text("title"), Text("summary"), Text("url"), Text("update_type"), Text("importance"),
                breaking || root.TryGetProperty("required", out var required) && required.GetBoolean(),
                Text("min_supported_version"), Text("released_at"), severity);
            Directory.CreateDirectory(Path.GetDirectoryName(LastCheckPath)!);
            File.WriteAllText(LastCheckPath, DateTimeOffset.UtcNow.ToString("O"));
            // Versions compare component by component, so 1.0.10 is newer than 1.0.2. A feed
            // version that is equal or lower gives UpToDate.
            return new UpdateCheckResult(latest > current ? UpdateCheckStatus.Available : UpdateCheckStatus.UpToDate, info);
        }
        catch (Exception ex)
        {
            return new UpdateCheckResult(UpdateCheckStatus.Failed, null, ex.Message);
        }
    }

    public static string LastCheckedLabel()
        => LastChecked() is { } last ? "Last checked " + last.ToLocalTime().ToString("g") : "Not checked yet";

    private static DateTimeOffset? LastChecked()
    {
        try { return DateTimeOffset.Parse(File.ReadAllText(LastCheckPath), null, System.Globalization.DateTimeStyles.RoundtripKind); }
        catch { return null; }
    }
}

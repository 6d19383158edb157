/*
 * Checks ReleaseUpdateChecker against release feeds served by relay stubs, pointing it at each
 * feed through TRANSFERLY_UPDATE_URL. A manual check finds the stub's default release, and an
 * automatic check right after is skipped. Feeds written for each case decide the status, severity
 * and required flag. A feed where nothing listens gives Failed with an error message.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Transferly.Tests;

public class UpdateTests
{
    /// <summary>
    /// The variable is process-wide, so each check sets it just before running.
    /// </summary>
    private static async Task<UpdateCheckResult> CheckFeedAsync(string feedUrl, bool manual = true)
    {
        Environment.SetEnvironmentVariable("TRANSFERLY_UPDATE_URL", feedUrl);
        return await ReleaseUpdateChecker.CheckAsync(manual: manual);
    }

    /// <summary>
    /// Writes the release JSON to a file and starts a separate stub that serves it as latest.json.
    /// </summary>
    private static async Task<string> ServeReleaseAsync(string json)
    {
        var path = Path.Combine(TestEnvironment.Home, Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, json);
        return await TestEnvironment.StartStubAsync("--release", path) + "/download/latest.json";
    }

    [Fact]
    public async Task AManualCheckFindsTheStubsReleaseAndAnAutomaticOneRightAfterIsSkipped()
    {
        var feed = TestEnvironment.StubUrl + "/download/latest.json";
        var result = await CheckFeedAsync(feed);
        Assert.Equal(UpdateCheckStatus.Available, result.Status);
        Assert.Equal(("1.1.0", UpdateSeverity.Important, "http://127.0.0.1:5088/download/", false),
            (result.Info!.Version, result.Info.Severity, result.Info.Url, result.Info.Required));
        Assert.StartsWith("Last checked", ReleaseUpdateChecker.LastCheckedLabel());

        // An automatic check straight after another check is skipped, while a manual one still
        // runs.
        Assert.Equal(UpdateCheckStatus.Skipped, (await CheckFeedAsync(feed, manual: false)).Status);
        Assert.Equal(UpdateCheckStatus.Available, (await CheckFeedAsync(feed, manual: true)).Status);
    }

    /// <summary>
    /// Cases: the same version is up to date, a major bump is Major, and a critical minor release
    /// is Breaking and required. The feed sends required false every time, so the checker derives
    /// that flag from the other fields.
    /// </summary>
    [Theory]
    [InlineData("1.0.2", "", "normal", "patch", "UpToDate", "Normal", false)]
    [InlineData("2.0.0", "1.0.0", "normal", "major", "Available", "Major", false)]
    [InlineData("1.2.0", "1.1.0", "critical", "minor", "Available", "Breaking", true)]
    public async Task TheFeedDecidesStatusAndSeverity(string version, string minimum, string importance, string type,
        string status, string severity, bool required)
    {
        var feed = await ServeReleaseAsync($$"""
            {"version": "{{version}}", "min_supported_version": "{{minimum}}", "importance": "{{importance}}",
             "update_type": "{{type}}", "required": false, "url": "http://127.0.0.1/", "title": "", "summary": "", "released_at": ""}
            """);
        var result = await CheckFeedAsync(feed);
        Assert.Equal((status, severity, required), (result.Status.ToString(), result.Info!.Severity.ToString(), result.Info.Required));
    }

    [Fact]
    public async Task AFeedWhereNothingListensFails()
    {
        // Binds port 0 to get a free port and then stops listening, so nothing is there when the
        // check runs.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var result = await CheckFeedAsync($"http://127.0.0.1:{port}/download/latest.json");
        Assert.Equal(UpdateCheckStatus.Failed, result.Status);
        // A failed check also carries an error message.
        Assert.False(string.IsNullOrEmpty(result.Error));
    }
}

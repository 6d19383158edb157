using System.Net.Http;
using System.Text.Json;

namespace Transferly;

/// <summary>
/// Version and release time are kept as unparsed strings.
/// </summary>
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

using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace Transferly;

public sealed record DeviceIdentity(string DeviceId, string PublicKeyBase64, string PrivateKeyBase64, string Fingerprint);

public sealed class NearbyPeer
{
    public string DeviceId { get; init; } = "";
    public string Alias { get; init; } = "Transferly device";
    public string Platform { get; init; } = "Unknown";
    public string AppVersion { get; init; } = "";
    public int ProtocolVersion { get; init; } = 3;
    public string Ip { get; init; } = "";
    public int Port { get; init; } = 8788;
    public string Fingerprint { get; init; } = "";
    public string PublicKeyBase64 { get; init; } = "";
    public DateTimeOffset LastSeen { get; init; } = DateTimeOffset.UtcNow;
    public string Transport { get; init; } = "Wi-Fi";
    public string RendezvousToken { get; init; } = "";
    public string IdentityPrefix { get; init; } = "";
    public ulong BluetoothAddress { get; init; }

    [System.Text.Json.Serialization.JsonIgnore]
    public string Key => string.IsNullOrWhiteSpace(Fingerprint) ? "bt:" + RendezvousToken.ToLowerInvariant() : "id:" + Fingerprint.ToUpperInvariant();

    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasDirectWifi => !string.IsNullOrWhiteSpace(Ip) && Port > 0 && !string.IsNullOrWhiteSpace(PublicKeyBase64);

    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasInternetRendezvous => !string.IsNullOrWhiteSpace(RendezvousToken);

    [System.Text.Json.Serialization.JsonIgnore]
    public string RouteLabel
    {
        get
        {
            // Direct Wi-Fi takes precedence over rendezvous when a peer offers both.
            if (HasDirectWifi) return "Direct Wi-Fi";
            if (HasInternetRendezvous) return "Bluetooth nearby";
            return "Nearby";
        }
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayMeta => string.IsNullOrWhiteSpace(AppVersion)
        ? $"{Platform} - {RouteLabel}"
        : $"{Platform} - Transferly {AppVersion} - {RouteLabel}";

    [System.Text.Json.Serialization.JsonIgnore]
    public string ShortFingerprint => Fingerprint.Length <= 12 ? Fingerprint : Fingerprint[..12] + "…";
}

public sealed class RecentPeer
{
    public string DeviceId { get; set; } = "";
    public string Alias { get; set; } = "Transferly device";
    public string Platform { get; set; } = "Unknown";
    public string AppVersion { get; set; } = "";
    public string Ip { get; set; } = "";
    public int Port { get; set; } = 8788;
    public string Fingerprint { get; set; } = "";
    public string PublicKeyBase64 { get; set; } = "";
    public DateTimeOffset LastSeen { get; set; }
    public DateTimeOffset? LastTransfer { get; set; }
    public bool Trusted { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayMeta => string.IsNullOrWhiteSpace(AppVersion)
        ? Platform
        : Platform + " - Transferly " + AppVersion;

    [System.Text.Json.Serialization.JsonIgnore]
    public string ShortFingerprint => Fingerprint.Length <= 12 ? Fingerprint : Fingerprint[..12] + "…";

    /// <summary>
    /// Carries over only the direct-connection fields, so the result has no rendezvous token or
    /// Bluetooth address and is keyed by its fingerprint.
    /// </summary>
    public NearbyPeer AsNearby() => new()
    {
        DeviceId = DeviceId,
        Alias = Alias,
        Platform = Platform,
        AppVersion = AppVersion,
        ProtocolVersion = 3,
        Ip = Ip,
        Port = Port,
        Fingerprint = Fingerprint,
        PublicKeyBase64 = PublicKeyBase64,
        LastSeen = LastSeen
    };
}

public sealed record IncomingFileInfo(string Name, string Mime, long Size, string Sha256);

public sealed class IncomingTransferRequest
{
    /// <summary>
    /// RunContinuationsAsynchronously keeps the awaiting transfer code from resuming inline on the
    /// thread that calls Accept or Decline.
    /// </summary>
    private readonly TaskCompletionSource<bool> _decision = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public required NearbyPeer Sender { get; init; }
    public required string Kind { get; init; }
    public required IReadOnlyList<IncomingFileInfo> Files { get; init; }
    public string? Text { get; init; }
    public long TotalBytes { get; init; }
    public bool AutoAccepted { get; init; }

    /// <summary>
    /// TrySetResult means only the first decision counts; a later Accept or Decline is ignored.
    /// </summary>
    public void Accept() => _decision.TrySetResult(true);
    public void Decline() => _decision.TrySetResult(false);

    public async Task<bool> WaitForDecisionAsync(CancellationToken cancellationToken)
    {
        // Auto-accepted requests return at once and never wait on the decision task.
        if (AutoAccepted) return true;
        using var registration = cancellationToken.Register(() => _decision.TrySetCanceled(cancellationToken));
        // Waits up to 60 seconds for Accept or Decline. A timeout, a cancellation or any other
        // failure all count as a decline, so the caller only ever sees true or false.
        try { return await _decision.Task.WaitAsync(TimeSpan.FromSeconds(60), cancellationToken); }
        catch { return false; }
    }
}

public sealed record TransferProgress(string Direction, string PeerAlias, string CurrentName, int FileIndex, int FileCount, long TransferredBytes, long TotalBytes)
{
    /// <summary>
    /// Zero or negative totals give 0, and overshoot is clamped to 1.
    /// </summary>
    public double Fraction => TotalBytes > 0 ? Math.Clamp((double)TransferredBytes / TotalBytes, 0, 1) : 0;
}

public sealed record RelayFile(string Id, string Name, string Mime, long Size, string Origin, string Sha256)
{
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplaySize => Size >= 1024 * 1024 * 1024
        ? $"{Size / 1024d / 1024d / 1024d:0.00} GB"
        : Size >= 1024 * 1024 ? $"{Size / 1024d / 1024d:0.0} MB" : Size >= 1024 ? $"{Size / 1024d:0.0} KB" : $"{Size} B";
}

/*
 * Runs LAN discovery on UDP port 8789. StartAsync binds the socket, starts a background receive
 * loop and sends a first announce. AnnounceAsync and ScanAsync send this device's JSON
 * description, and SendAsync quietly sends nothing until StartAsync has set the socket. Each
 * received datagram is parsed and checked. A datagram that passes is raised as PeerFound, a scan
 * is answered with a direct announce, and a peer already in the recent store is marked seen.
 * DisposeAsync stops the loop and then closes the socket.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace Transferly;

/// <summary>
/// LAN discovery over UDP port 8789: "announce" and "scan" datagrams carry this device's identity
/// and the TCP port of its NearbyTransferServer. They go to a multicast group of the
/// administratively scoped range, or to TRANSFERLY_DISCOVERY_ADDRESS when set, and a scan also goes
/// straight to each recent device's last address.
/// </summary>
public sealed class DiscoveryService : IAsyncDisposable
{
    private const int DiscoveryPort = 8789;
    private const string DefaultAddress = "239.255.87.89";
    private readonly DeviceIdentity _identity;
    private readonly RecentPeerStore _recent;
    private readonly IPAddress _address;
    private readonly CancellationTokenSource _cts = new();
    private UdpClient? _socket;
    private Task? _receiveLoop;

    public DiscoveryService(DeviceIdentity identity, RecentPeerStore recent)
    {
        _identity = identity;
        _recent = recent;
        // IPAddress.Parse throws FormatException on an unparsable override, so a bad variable
        // makes the constructor fail.
        _address = IPAddress.Parse(Environment.GetEnvironmentVariable("TRANSFERLY_DISCOVERY_ADDRESS") ?? DefaultAddress);
    }

    public event Action<NearbyPeer>? PeerFound;
    public event Action<string>? Error;

    public async Task StartAsync()
    {
        // A second call returns at once and sends no new announce.
        if (_socket is not null) return;
        var socket = new UdpClient(AddressFamily.InterNetwork);
        // ReuseAddress has to be set before Bind to take effect; it lets the bind succeed while
        // another socket also holds port 8789.
        socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        socket.Client.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
        if (_address.GetAddressBytes()[0] is >= 224 and <= 239)
            socket.JoinMulticastGroup(_address);
        // The socket is stored before the loop starts, because the loop reads _socket with a
        // null-forgiving operator.
        _socket = socket;
        _receiveLoop = Task.Run(() => ReceiveLoopAsync(_cts.Token));
        await AnnounceAsync();
    }

    public Task AnnounceAsync() => SendAsync("announce", new IPEndPoint(_address, DiscoveryPort));

    /// <summary>
    /// Recent devices are asked directly as well, so a peer where multicast does not pass is still
    /// found.
    /// </summary>
    public async Task ScanAsync()
    {
        await SendAsync("scan", new IPEndPoint(_address, DiscoveryPort));
        foreach (var recent in _recent.Load())
        {
            if (IPAddress.TryParse(recent.Ip, out var ip)) await SendAsync("scan", new IPEndPoint(ip, DiscoveryPort));
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Cancellation ends the loop through OperationCanceledException and disposal ends
                // it through ObjectDisposedException. A SocketException is reported and the loop
                // keeps receiving.
                var datagram = await _socket!.ReceiveAsync(cancellationToken);
                await HandleAsync(datagram);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException ex) { Error?.Invoke(ex.Message); }
        }
    }

    private async Task HandleAsync(UdpReceiveResult datagram)
    {
        NearbyPeer peer;
        string type;
        try
        {
            using var document = JsonDocument.Parse(datagram.Buffer);
            var root = document.RootElement;
            type = root.GetProperty("type").GetString() ?? "";
            string fingerprint = (root.GetProperty("fingerprint").GetString() ?? "").ToUpperInvariant();
            string publicKey = root.GetProperty("publicKey").GetString() ?? "";
            // This drops other protocol versions, this device's own datagrams that the group
            // echoes back, and any datagram whose public key does not match its claimed
            // fingerprint.
            if (root.GetProperty("protocolVersion").GetInt32() != 3
                || fingerprint.Equals(_identity.Fingerprint, StringComparison.OrdinalIgnoreCase)
                || !DeviceIdentityStore.VerifyPublicKey(publicKey, fingerprint)) return;
            peer = new NearbyPeer
            {
                DeviceId = root.GetProperty("deviceId").GetString() ?? "",
                Alias = root.GetProperty("alias").GetString() ?? "Transferly device",
                Platform = root.GetProperty("platform").GetString() ?? "Unknown",
                AppVersion = root.GetProperty("appVersion").GetString() ?? "",
                ProtocolVersion = 3,
                Ip = datagram.RemoteEndPoint.Address.ToString(),
                Port = root.GetProperty("port").GetInt32(),
                Fingerprint = fingerprint,
                PublicKeyBase64 = publicKey,
                LastSeen = DateTimeOffset.UtcNow,
                Transport = "Wi-Fi"
            };
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException or FormatException)
        {
            // Malformed datagrams are dropped without an error. This covers bad JSON, a missing
            // property (KeyNotFoundException), a property of the wrong kind
            // (InvalidOperationException) and a port that does not fit an int (FormatException).
            return;
        }

        PeerFound?.Invoke(peer);
        // A scan is answered by unicast to its source endpoint, which is port 8789 because senders
        // send from the bound socket.
        if (type == "scan") await SendAsync("announce", datagram.RemoteEndPoint);
        // Only peers already in the recent store are refreshed; new peers are never added here.
        if (_recent.Load().Any(x => x.Fingerprint.Equals(peer.Fingerprint, StringComparison.OrdinalIgnoreCase)))
            _recent.MarkSeen(peer);
    }

    private async Task SendAsync(string type, IPEndPoint target)
    {
        // Before StartAsync this sends nothing. After DisposeAsync the closed socket throws
        // ObjectDisposedException, which is reported as an error.
        if (_socket is not { } socket) return;
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            type,
            protocolVersion = 3,
            deviceId = _identity.DeviceId,
            alias = Environment.MachineName,
            platform = "Windows",
            appVersion = ReleaseUpdateChecker.CurrentVersion,
            port = 8788,
            fingerprint = _identity.Fingerprint,
            publicKey = _identity.PublicKeyBase64
        }, JsonOptions.Web);
        try { await socket.SendAsync(payload, target); }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            Error?.Invoke(ex.Message);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel first, then close the socket to unblock a pending receive, and await the loop
        // while ignoring its exception. The token source is disposed last because the loop still
        // reads its token until it ends.
        _cts.Cancel();
        _socket?.Dispose();
        if (_receiveLoop is not null)
        {
            try { await _receiveLoop; } catch { }
        }
        _cts.Dispose();
    }
}

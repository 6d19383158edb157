/*
 * Drives the UDP discovery service with hand-built JSON datagrams sent from a loopback socket. An
 * announce from another identity raises PeerFound with the sender's source address and the port
 * given in the message, and it renames that device in the recent store. A scan is answered with an
 * announce that carries the service's own fingerprint. PeerFound stays silent for datagrams from
 * the service's own identity, for datagrams whose key does not match their fingerprint, and for
 * datagrams that are not JSON.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace Transferly.Tests;

/// <summary>
/// The service on its own port, 8789, with TRANSFERLY_DISCOVERY_ADDRESS at 127.0.0.1; a second
/// device is a plain socket on 127.0.0.1.
/// </summary>
public class DiscoveryTests
{
    /// <summary>
    /// Bounds every wait, so a datagram that never arrives fails the test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
    private static readonly IPEndPoint Service = new(IPAddress.Loopback, 8789);

    /// <summary>
    /// Serializes a discovery message. Passing publicKey pairs one identity's fingerprint with
    /// another identity's key, which makes a forged announce.
    /// </summary>
    private static byte[] Datagram(string type, DeviceIdentity identity, string alias, string? publicKey = null)
        => JsonSerializer.SerializeToUtf8Bytes(new
        {
            type, protocolVersion = 3, deviceId = identity.DeviceId, alias, platform = "Linux", appVersion = "1.0.2",
            port = 8788, fingerprint = identity.Fingerprint, publicKey = publicKey ?? identity.PublicKeyBase64
        });

    [Fact]
    public async Task APeersAnnounceIsFoundAndItsScanIsAnswered()
    {
        var own = TestEnvironment.OtherIdentity();
        var other = TestEnvironment.OtherIdentity();
        var recent = new RecentPeerStore();
        // Seeds the recent store with an older alias, so the test can watch the announce replace
        // it.
        recent.MarkSeen(new NearbyPeer { Alias = "Old name", Fingerprint = other.Fingerprint, PublicKeyBase64 = other.PublicKeyBase64 });
        await using var discovery = new DiscoveryService(own, recent);
        var found = new TaskCompletionSource<NearbyPeer>();
        discovery.PeerFound += peer => found.TrySetResult(peer);
        await discovery.StartAsync();
        // Port 0 lets the system pick a free port, and the answer to the scan comes back to this
        // socket.
        using var device = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

        await device.SendAsync(Datagram("announce", other, "Laptop"), Service);
        var peer = await found.Task.WaitAsync(Wait);
        // Ip is the datagram's source address, while Port is the 8788 carried inside the message
        // rather than the socket's own port.
        Assert.Equal(("Laptop", "127.0.0.1", 8788, other.PublicKeyBase64, "Wi-Fi"), (peer.Alias, peer.Ip, peer.Port, peer.PublicKeyBase64, peer.Transport));

        await device.SendAsync(Datagram("scan", other, "Laptop"), Service);
        var answer = await device.ReceiveAsync().WaitAsync(Wait);
        using var document = JsonDocument.Parse(answer.Buffer);
        Assert.Equal("announce", document.RootElement.GetProperty("type").GetString());
        Assert.Equal(own.Fingerprint, document.RootElement.GetProperty("fingerprint").GetString());
        // The datagrams are handled in turn, so the announce has updated the recent device by now.
        Assert.Equal("Laptop", recent.Load().Single(x => x.Fingerprint == other.Fingerprint).Alias);
    }

    [Fact]
    public async Task OwnDatagramsAndAKeyThatDoesNotMatchItsFingerprintAreIgnored()
    {
        var own = TestEnvironment.OtherIdentity();
        var other = TestEnvironment.OtherIdentity();
        await using var discovery = new DiscoveryService(own, new RecentPeerStore());
        var found = new List<NearbyPeer>();
        var last = new TaskCompletionSource();
        discovery.PeerFound += peer =>
        {
            found.Add(peer);
            if (peer.Alias == "Last") last.TrySetResult();
        };
        await discovery.StartAsync();
        // Whatever this scan sends or answers, found must still end up holding only the last
        // announce.
        await discovery.ScanAsync();
        using var device = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

        // The service's own identity, so this announce is ignored.
        await device.SendAsync(Datagram("announce", own, "Own"), Service);
        // The fingerprint is right but the key belongs to another identity, so this announce is
        // dropped.
        await device.SendAsync(Datagram("announce", other, "Forged", TestEnvironment.OtherIdentity().PublicKeyBase64), Service);
        // The next datagram is still handled, so a message that is not JSON does not stop the
        // service.
        await device.SendAsync("not json"u8.ToArray(), Service);
        await device.SendAsync(Datagram("announce", other, "Last"), Service);
        // The wait ends on the fourth datagram, which leaves the three before it their turn to
        // raise PeerFound first.
        await last.Task.WaitAsync(Wait);

        Assert.Equal("Last", Assert.Single(found).Alias);
    }
}

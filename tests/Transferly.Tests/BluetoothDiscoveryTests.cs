/*
 * Checks that two Bluetooth discovery services, each on a fresh unstored identity, find each other
 * once through PeerFound and never report themselves. The peer found carries the other radio's
 * token, the first 16 fingerprint characters in lowercase, the Bluetooth transport and a device id
 * made from the token.
 */
using Xunit;

namespace Transferly.Tests;

public class BluetoothDiscoveryTests
{
    [Fact]
    public void TwoDevicesFindEachOtherAndNeverThemselves()
    {
        var first = TestEnvironment.OtherIdentity();
        var second = TestEnvironment.OtherIdentity();
        using var firstRadio = new BluetoothDiscoveryService(first);
        using var secondRadio = new BluetoothDiscoveryService(second);
        var foundByFirst = new List<NearbyPeer>();
        var foundBySecond = new List<NearbyPeer>();
        firstRadio.PeerFound += foundByFirst.Add;
        secondRadio.PeerFound += foundBySecond.Add;

        firstRadio.Start(true, true);
        secondRadio.Start(true, true);
        // The lists are read right after this call with no wait, so by now the first radio is
        // expected to have found the second.
        firstRadio.EnsureRunning(true, true);

        var peer = Assert.Single(foundByFirst);
        Assert.Equal((secondRadio.OwnToken, second.Fingerprint[..16].ToLowerInvariant(), "Bluetooth", "bt:" + secondRadio.OwnToken),
            (peer.RendezvousToken, peer.IdentityPrefix, peer.Transport, peer.DeviceId));
        Assert.NotEqual(0UL, peer.BluetoothAddress);
        var back = Assert.Single(foundBySecond);
        Assert.Equal((firstRadio.OwnToken, first.Fingerprint[..16].ToLowerInvariant()), (back.RendezvousToken, back.IdentityPrefix));
        // Eight lowercase hex characters, the same shape that RelayTests.NewToken makes from four
        // random bytes.
        Assert.Matches("^[0-9a-f]{8}$", firstRadio.OwnToken);
    }
}

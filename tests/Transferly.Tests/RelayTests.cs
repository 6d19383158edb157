/*
 * Runs RelayClient against the relay stub that TestEnvironment starts. An internet session is
 * created and files are uploaded with an origin tag. Other clients join by code and access code or
 * by QR link, then list the files and download them into Downloads, and they lose access once the
 * session ends. In the Bluetooth handoff, presence is published by rendezvous token and an offer
 * is posted to that token. The offer moves through pending, accepted, authorized and joined, and
 * the sender checks the receiver's identity prefix before it uploads.
 */
using System.Security.Cryptography;
using Xunit;

namespace Transferly.Tests;

public class RelayTests
{
    /// <summary>
    /// Eight lowercase hex characters, the same shape as a radio's OwnToken.
    /// </summary>
    private static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4));

    [Fact]
    public async Task InternetTransferIsJoinedByCodeAndQrLinkAndDownloaded()
    {
        using var creator = new RelayClient();
        using var joiner = new RelayClient();
        using var scanner = new RelayClient();
        var session = await creator.CreateAsync();
        var files = new[] { TestEnvironment.NewFile("photo.png", 300_000), TestEnvironment.NewFile("notes.txt", 1_234) };
        foreach (var file in files) await creator.UploadAsync(session, file, "windows-creator");

        // The code is lowercased to show that joining accepts it in either case.
        var joined = await joiner.JoinAsync(session.Code.ToLowerInvariant(), session.Pin);
        var byQr = await scanner.JoinByQrAsync(session.QrUrl);
        Assert.Equal(session.Id, joined.Id);
        Assert.Equal(session.Id, byQr.Id);

        var listed = await joiner.ListAsync(joined);
        // The files are listed in upload order, and each carries the origin given at upload.
        Assert.Equal(new[] { "photo.png", "notes.txt" }, listed.Select(f => f.Name));
        Assert.All(listed, f => Assert.Equal("windows-creator", f.Origin));
        foreach (var (file, local) in listed.Zip(files))
        {
            var path = await joiner.DownloadAsync(joined, file);
            // Downloads land directly in the shared Downloads folder.
            Assert.Equal(TestEnvironment.Downloads, Path.GetDirectoryName(path));
            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(path));
        }

        await creator.EndAsync(session);
        // After EndAsync the relay treats the session as expired, and the client reports this as
        // an InvalidOperationException.
        var ended = await Assert.ThrowsAsync<InvalidOperationException>(() => joiner.ListAsync(joined));
        Assert.Contains("expired", ended.Message);
    }

    [Fact]
    public async Task AWrongAccessCodeIsRefused()
    {
        using var relay = new RelayClient();
        var session = await relay.CreateAsync();
        // Picks whichever of two six-digit codes differs from the real access code.
        var wrongPin = session.Pin == "000000" ? "111111" : "000000";
        // A wrong access code comes back as an HTTP error, whereas malformed input throws
        // ArgumentException.
        await Assert.ThrowsAsync<HttpRequestException>(() => relay.JoinAsync(session.Code, wrongPin));
    }

    [Fact]
    public async Task BluetoothHandoffVerifiesTheReceiverAndDeliversTheFiles()
    {
        using var sender = new RelayClient();
        using var receiver = new RelayClient();
        var receiverIdentity = TestEnvironment.OtherIdentity();
        using var senderRadio = new BluetoothDiscoveryService(TestEnvironment.OtherIdentity());
        using var receiverRadio = new BluetoothDiscoveryService(receiverIdentity);
        var receiverToken = receiverRadio.OwnToken;
        // The presence is keyed by the radio's token and the first 16 fingerprint characters.
        await receiver.PublishBluetoothPresenceAsync(receiverToken, receiverIdentity.Fingerprint[..16], "Receiver PC", "Windows", "1.0.2");
        NearbyPeer? seen = null;
        senderRadio.PeerFound += found => seen = found;
        receiverRadio.Start(true, true);
        senderRadio.Start(true, true);
        // As the window's ResolveBluetoothPeerAsync: the alias comes from the relay presence.
        var presence = await sender.LookupBluetoothPresenceAsync(seen!);
        var peer = new NearbyPeer
        {
            DeviceId = seen!.DeviceId,
            Alias = presence!.Alias,
            Platform = presence.Platform,
            RendezvousToken = seen.RendezvousToken,
            IdentityPrefix = seen.IdentityPrefix,
            BluetoothAddress = seen.BluetoothAddress,
            Transport = seen.Transport,
        };
        Assert.Equal("Receiver PC", peer.Alias);
        var path = TestEnvironment.NewFile("handoff.bin", 70_000);

        await sender.RequireBluetoothRendezvousAsync();
        var session = await sender.CreateAsync();
        // The offer targets the receiver's token and announces one file of 70,000 bytes.
        var ticket = await sender.CreateBluetoothOfferAsync(session, peer.RendezvousToken, "Sender PC", "Windows", 1, 70_000);

        var offer = await receiver.PollBluetoothOfferAsync(receiverToken);
        Assert.NotNull(offer);
        // While the offer is pending its QR link is empty, and the link only appears once the
        // sender authorizes.
        Assert.Equal(("pending", "Sender PC", 1, ""), (offer.Status, offer.SenderAlias, offer.FileCount, offer.QrUrl));
        // Accepting with the receiver's identity is what gives the sender something to verify
        // below.
        await receiver.ReplyBluetoothOfferAsync(offer, true, receiverIdentity);

        var status = await sender.GetBluetoothOfferStatusAsync(ticket);
        Assert.Equal("accepted", status.Status);
        // Passes because the accepted status matches the prefix the radio saw. A stranger's prefix
        // on the same token throws CryptographicException.
        RelayClient.VerifyBluetoothReceiver(peer, ticket, status);
        var stranger = new NearbyPeer { RendezvousToken = receiverToken, IdentityPrefix = TestEnvironment.OtherIdentity().Fingerprint[..16] };
        Assert.Throws<CryptographicException>(() => RelayClient.VerifyBluetoothReceiver(stranger, ticket, status));
        // The sender authorizes only after the check, and the authorized offer then carries the QR
        // link.
        await sender.AuthorizeBluetoothOfferAsync(ticket);

        // The offer is polled again, this time by token and offer id.
        var authorized = await receiver.PollBluetoothOfferAsync(offer.TargetToken, offer.Id);
        Assert.Equal("authorized", authorized!.Status);
        var joined = await receiver.JoinByQrAsync(authorized.QrUrl);
        // Marking the offer joined is what moves the sender's status to joined.
        await receiver.MarkBluetoothOfferJoinedAsync(authorized);

        var final = await sender.GetBluetoothOfferStatusAsync(ticket);
        Assert.Equal("joined", final.Status);
        // The receiver is checked again at joined, before any file is uploaded.
        RelayClient.VerifyBluetoothReceiver(peer, ticket, final);
        // The file is uploaded after the join, and the receiver lists it afterwards.
        await sender.UploadAsync(session, path, "windows-sender");

        var file = Assert.Single(await receiver.ListAsync(joined));
        Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(await receiver.DownloadAsync(joined, file)));
    }

    [Fact]
    public async Task ADeclinedBluetoothOfferShowsTheSenderDeclined()
    {
        using var relay = new RelayClient();
        var token = NewToken();
        var ticket = await relay.CreateBluetoothOfferAsync(await relay.CreateAsync(), token, "Sender PC", "Windows", 2, 10);
        var offer = await relay.PollBluetoothOfferAsync(token);
        // Declining passes no identity.
        await relay.ReplyBluetoothOfferAsync(offer!, false);
        Assert.Equal("declined", (await relay.GetBluetoothOfferStatusAsync(ticket)).Status);
        // A declined offer is no longer returned when the token is polled.
        Assert.Null(await relay.PollBluetoothOfferAsync(token));
    }

    [Fact]
    public async Task BluetoothPresenceIsFoundByTokenAndPrefixOnly()
    {
        using var relay = new RelayClient();
        var token = NewToken();
        var prefix = TestEnvironment.OtherIdentity().Fingerprint[..16];
        // The token is published in uppercase and looked up in lowercase, so the presence match
        // ignores its case.
        await relay.PublishBluetoothPresenceAsync(token.ToUpperInvariant(), prefix, "Laptop", "Windows", "1.0.2");

        var found = await relay.LookupBluetoothPresenceAsync(new NearbyPeer { RendezvousToken = token, IdentityPrefix = prefix });
        Assert.Equal(("Laptop", "Windows", "1.0.2"), (found!.Alias, found.Platform, found.AppVersion));
        Assert.True(found.ExpiresAt > DateTimeOffset.UtcNow);
        // The right token with a different prefix finds nothing.
        Assert.Null(await relay.LookupBluetoothPresenceAsync(new NearbyPeer { RendezvousToken = token, IdentityPrefix = "0123456789abcdef" }));
    }
}

/*
 * Sends files and text from a NearbyTransferClient to a NearbyTransferServer over loopback. Each
 * test starts its own server with a fresh receiver identity, and both sides use the shared recent
 * store. The server raises Incoming for each request, where a handler accepts or declines, and
 * then raises FilesReceived or TextReceived once the data is in. The tests cover byte-identical
 * delivery into Downloads, renaming on a name clash, progress, declining and cancelling. They also
 * cover auto-acceptance of a trusted sender and refusal of a receiver whose key does not prove its
 * fingerprint.
 */
using System.Security.Cryptography;
using Xunit;

namespace Transferly.Tests;

/// <summary>
/// The client against a real NearbyTransferServer on its own port, 8788, reached on 127.0.0.1.
/// </summary>
public class NearbyTransferTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
    /// <summary>
    /// xunit builds the class anew for each test, so every test gets fresh receiver and sender
    /// identities.
    /// </summary>
    private readonly DeviceIdentity _receiver = TestEnvironment.OtherIdentity();
    private readonly DeviceIdentity _sender = TestEnvironment.OtherIdentity();
    /// <summary>
    /// Reads and writes the recent-devices file that the whole run shares, and both client and
    /// server are given it.
    /// </summary>
    private readonly RecentPeerStore _recent = new();

    private static NearbyPeer PeerFor(DeviceIdentity identity) => new()
    {
        DeviceId = identity.DeviceId,
        Alias = "Receiver",
        Ip = "127.0.0.1",
        Port = 8788,
        Fingerprint = identity.Fingerprint,
        PublicKeyBase64 = identity.PublicKeyBase64,
    };

    private async Task<NearbyTransferServer> StartServerAsync()
    {
        // The server proves the receiver identity to the client and looks senders up in the shared
        // recent store.
        var server = new NearbyTransferServer(_receiver, _recent);
        await server.StartAsync();
        return server;
    }

    [Fact]
    public async Task FilesAreOfferedAcceptedAndArriveByteIdentical()
    {
        await using var server = await StartServerAsync();
        // Accepting inside the handler lets the transfer go on at once.
        server.Incoming += request => request.Accept();
        var received = new TaskCompletionSource<IReadOnlyList<ReceivedFileResult>>();
        server.FilesReceived += (_, files) => received.TrySetResult(files);
        var client = new NearbyTransferClient(_sender, _recent);
        var progress = new List<TransferProgress>();
        client.Progress += progress.Add;
        // A random stem keeps the names unique in the shared Downloads folder, so only the second
        // send below clashes.
        var stem = Guid.NewGuid().ToString("N");
        // The two files hold 600,000 and 10 bytes, which makes the 600,010 total checked below.
        var paths = new[] { TestEnvironment.NewFile(stem + ".bin", 600_000), TestEnvironment.NewFile(stem + ".txt", 10) };

        await client.SendFilesAsync(PeerFor(_receiver), paths);

        var files = await received.Task.WaitAsync(Wait);
        Assert.Equal(paths.Select(Path.GetFileName), files.Select(f => f.Name));
        foreach (var (file, path) in files.Zip(paths))
        {
            Assert.Equal(Path.Combine(TestEnvironment.Downloads, file.Name), file.LocalPath);
            Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(file.LocalPath));
        }
        Assert.Equal(4, progress.Count);
        // The last report shows that all 600,010 bytes went out.
        Assert.Equal((600_010L, 600_010L), (progress[^1].TransferredBytes, progress[^1].TotalBytes));
        // A completed send stamps LastTransfer on the receiver's entry in the recent store.
        Assert.NotNull(_recent.Load().Single(x => x.Fingerprint == _receiver.Fingerprint).LastTransfer);

        // A new source is needed because the first one has already completed.
        received = new TaskCompletionSource<IReadOnlyList<ReceivedFileResult>>();
        await client.SendFilesAsync(PeerFor(_receiver), paths[1..]);
        var again = Assert.Single(await received.Task.WaitAsync(Wait));
        // Sending the same .txt again saves it as "stem (2).txt" and leaves the first copy in
        // place.
        Assert.Equal(Path.Combine(TestEnvironment.Downloads, stem + " (2).txt"), again.LocalPath);
    }

    [Fact]
    public async Task ClipboardTextArrives()
    {
        await using var server = await StartServerAsync();
        server.Incoming += request => request.Accept();
        var text = new TaskCompletionSource<string>();
        server.TextReceived += (_, message) => text.TrySetResult(message);

        // The check mark is outside ASCII, so the text also proves that the encoding survives the
        // round trip.
        await new NearbyTransferClient(_sender, _recent).SendTextAsync(PeerFor(_receiver), "clipboard ✓ text");

        Assert.Equal("clipboard ✓ text", await text.Task.WaitAsync(Wait));
    }

    [Fact]
    public async Task ADeclinedTransferThrowsAndWritesNothing()
    {
        await using var server = await StartServerAsync();
        server.Incoming += request => request.Decline();
        var name = Guid.NewGuid().ToString("N") + ".bin";

        // The sender sees the decline as an InvalidOperationException whose message names it.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new NearbyTransferClient(_sender, _recent).SendFilesAsync(PeerFor(_receiver), [TestEnvironment.NewFile(name, 1000)]));

        Assert.Contains("declined", error.Message);
        // No file starting with the name may exist, and a Downloads folder that was never made
        // also counts as nothing written.
        Assert.Empty(Directory.Exists(TestEnvironment.Downloads) ? Directory.GetFiles(TestEnvironment.Downloads, name + "*") : []);
    }

    [Fact]
    public async Task CancellingTheTokenEndsASendThatWaitsForADecision()
    {
        await using var server = await StartServerAsync();
        var offered = new TaskCompletionSource();
        // The handler signals but never decides, so the send stays waiting on the receiver.
        server.Incoming += _ => offered.TrySetResult();
        using var cancel = new CancellationTokenSource();
        var send = new NearbyTransferClient(_sender, _recent).SendFilesAsync(
            PeerFor(_receiver), [TestEnvironment.NewFile(Guid.NewGuid().ToString("N"), 1000)], cancel.Token);

        await offered.Task.WaitAsync(Wait);
        // Cancelling while the offer is pending ends the send with an OperationCanceledException
        // or a subclass of it.
        cancel.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => send);
    }

    [Fact]
    public async Task ATrustedSenderIsAcceptedWithoutADecision()
    {
        // A device has to be seen before it can be trusted, so the sender is marked seen first.
        _recent.MarkSeen(new NearbyPeer { DeviceId = _sender.DeviceId, Fingerprint = _sender.Fingerprint, PublicKeyBase64 = _sender.PublicKeyBase64 });
        _recent.SetTrusted(_sender.Fingerprint, true);
        await using var server = await StartServerAsync();
        var autoAccepted = new TaskCompletionSource<bool>();
        // The test never calls Accept, so the text arriving at all shows that the server went
        // ahead without a decision.
        server.Incoming += request => autoAccepted.TrySetResult(request.AutoAccepted);
        var text = new TaskCompletionSource<string>();
        server.TextReceived += (_, message) => text.TrySetResult(message);

        await new NearbyTransferClient(_sender, _recent).SendTextAsync(PeerFor(_receiver), "from a trusted device");

        Assert.True(await autoAccepted.Task.WaitAsync(Wait));
        Assert.Equal("from a trusted device", await text.Task.WaitAsync(Wait));
    }

    [Fact]
    public async Task AReceiverWithoutTheRightIdentityIsRefusedBeforeTheRequest()
    {
        await using var server = await StartServerAsync();
        var requests = 0;
        server.Incoming += _ => Interlocked.Increment(ref requests);
        var client = new NearbyTransferClient(_sender, _recent);
        var stranger = TestEnvironment.OtherIdentity();
        // Pairs the receiver's fingerprint with a stranger's key, which do not match each other.
        var mismatched = new NearbyPeer { Ip = "127.0.0.1", Fingerprint = _receiver.Fingerprint, PublicKeyBase64 = stranger.PublicKeyBase64 };

        await Assert.ThrowsAsync<CryptographicException>(() => client.SendTextAsync(mismatched, "secret"));
        // This stranger identity is consistent on its own, but the server at 8788 proves a
        // different identity.
        await Assert.ThrowsAsync<CryptographicException>(() => client.SendTextAsync(PeerFor(stranger), "secret"));

        // Both refusals happen before any request reaches the server.
        Assert.Equal(0, requests);
    }
}

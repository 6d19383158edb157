/*
 * Sends files or text to a peer over one TCP connection. SendFilesAsync first hashes every file
 * and builds a manifest, then hands a chunk-writing callback to SendAsync. SendAsync sends hello
 * and checks the receiver's signed challenge against the peer's stored key. It then sends a
 * request holding a fresh session key encrypted to the peer, plus the manifest encrypted under
 * that key and signed together with the challenge. Only after "accept" does the callback run;
 * "done" follows and "complete" must come back. Any failed check or unexpected frame throws, and
 * the peer is recorded as recent only on success.
 */
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace Transferly;

/// <summary>
/// The sending side of the direct protocol that NearbyTransferServer reads: hello, the receiver's
/// signed challenge, the encrypted and signed request, then either the text or each file in
/// encrypted chunks of at most 256 KiB, and done.
/// </summary>
public sealed class NearbyTransferClient
{
    /// <summary>
    /// A 600 KiB file (614400 bytes) goes as chunks of 262144, 262144 and 90112 bytes.
    /// </summary>
    private const int ChunkBytes = 256 * 1024;
    private readonly DeviceIdentity _identity;
    private readonly RecentPeerStore _recent;

    public NearbyTransferClient(DeviceIdentity identity, RecentPeerStore recent)
    {
        _identity = identity;
        _recent = recent;
    }

    public event Action<TransferProgress>? Progress;

    public async Task SendFilesAsync(NearbyPeer peer, IReadOnlyList<string> paths, CancellationToken cancellationToken = default)
    {
        var files = new List<(string Path, string Name, long Size)>();
        var manifest = new List<object>();
        // Every file is read in full for its hash before connecting, and it is read again while
        // sending. The order of paths gives the index that every later frame carries.
        foreach (var path in paths)
        {
            var info = new FileInfo(path);
            files.Add((path, info.Name, info.Length));
            var sha256 = await RelayClient.ComputeSha256Async(path, cancellationToken);
            manifest.Add(new { name = info.Name, mime = RelayClient.MimeFor(info.Extension), size = info.Length, sha256 });
        }
        // The sum of all file sizes is the denominator for progress. It is zero for no files or
        // only empty ones.
        long total = files.Sum(file => file.Size);
        await SendAsync(peer, new { kind = "files", files = manifest }, async (stream, sessionKey) =>
        {
            long sent = 0;
            // One buffer is reused for every chunk of every file. buffer[..read] copies just the
            // filled part, so stale bytes from an earlier chunk are never encrypted.
            var buffer = new byte[ChunkBytes];
            for (int index = 0; index < files.Count; index++)
            {
                await NearbyWire.WriteFrameAsync(stream, new { type = "file-start", index }, cancellationToken);
                await using var input = new FileStream(files[index].Path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, true);
                for (int chunk = 0; ; chunk++)
                {
                    // With the minimum set to the buffer length, the read fills the whole buffer
                    // unless the file ends. So every chunk except the last is exactly 256 KiB. An
                    // empty file yields zero at once and sends only file-start and file-end.
                    int read = await input.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, cancellationToken);
                    if (read == 0) break;
                    // Each chunk gets a new random 12-byte IV, because all chunks share one
                    // session key.
                    var iv = RandomNumberGenerator.GetBytes(12);
                    var cipher = NearbyCrypto.Encrypt(sessionKey, iv, buffer[..read]);
                    // The header gives cipherSize so the receiver knows how many raw bytes follow.
                    // The ciphertext itself is written unframed right after it.
                    await NearbyWire.WriteFrameAsync(stream, new
                    {
                        type = "chunk",
                        index,
                        chunk,
                        plainSize = read,
                        cipherSize = cipher.Length,
                        iv = Convert.ToBase64String(iv)
                    }, cancellationToken);
                    await stream.WriteAsync(cipher, cancellationToken);
                    sent += read;
                    // sent counts across all files. With files of 300 KiB and 100 KiB, the reports
                    // are 262144, 307200 and then 409600 out of 409600.
                    Progress?.Invoke(new TransferProgress("Sending", peer.Alias, files[index].Name, index + 1, files.Count, sent, total));
                }
                await NearbyWire.WriteFrameAsync(stream, new { type = "file-end", index }, cancellationToken);
            }
        }, cancellationToken);
    }

    public Task SendTextAsync(NearbyPeer peer, string text, CancellationToken cancellationToken = default)
        => SendAsync(peer, new { kind = "text", text }, null, cancellationToken);

    private async Task SendAsync(NearbyPeer peer, object manifest, Func<Stream, byte[], Task>? sendPayload, CancellationToken cancellationToken)
    {
        // NoDelay turns off Nagle's algorithm, so the small frames go out without waiting to be
        // batched.
        using var client = new TcpClient { NoDelay = true };
        await client.ConnectAsync(peer.Ip, peer.Port, cancellationToken);
        using var stream = client.GetStream();
        await NearbyWire.WriteFrameAsync(stream, new
        {
            type = "hello",
            protocolVersion = 3,
            senderDeviceId = _identity.DeviceId,
            senderAlias = Environment.MachineName,
            senderPlatform = "Windows",
            senderAppVersion = ReleaseUpdateChecker.CurrentVersion,
            senderPort = 8788,
            senderPublicKey = _identity.PublicKeyBase64,
            senderFingerprint = _identity.Fingerprint
        }, cancellationToken);

        // The receiver must prove that it holds the key behind the peer's fingerprint before
        // anything of the transfer is sent.
        using var challengeDoc = await NearbyWire.ReadFrameAsync(stream, cancellationToken);
        var challengeFrame = challengeDoc.RootElement;
        if (challengeFrame.GetProperty("type").GetString() != "challenge") throw new InvalidDataException("Expected Nearby challenge");
        string challenge = challengeFrame.GetProperty("challenge").GetString() ?? "";
        string receiverFingerprint = challengeFrame.GetProperty("receiverFingerprint").GetString() ?? "";
        // The check needs three things to pass. The peer's stored key must match its fingerprint,
        // the challenge must name that same fingerprint, and the signature must verify over the
        // challenge bound to both fingerprints. Invalid base64 in the signature throws
        // FormatException.
        if (!DeviceIdentityStore.VerifyPublicKey(peer.PublicKeyBase64, peer.Fingerprint)
            || !string.Equals(receiverFingerprint, peer.Fingerprint, StringComparison.OrdinalIgnoreCase)
            || !NearbyCrypto.VerifySignature(peer.PublicKeyBase64,
                NearbyCrypto.ReceiverProofPayload(challenge, _identity.Fingerprint, peer.Fingerprint),
                Convert.FromBase64String(challengeFrame.GetProperty("receiverSignature").GetString() ?? "")))
            throw new CryptographicException("Receiver identity proof failed");

        // The session key is new for each transfer and leaves this device only encrypted to the
        // peer's public key.
        var sessionKey = RandomNumberGenerator.GetBytes(32);
        var manifestIvBytes = RandomNumberGenerator.GetBytes(12);
        string encryptedKey = Convert.ToBase64String(NearbyCrypto.EncryptSessionKey(peer.PublicKeyBase64, sessionKey));
        string manifestIv = Convert.ToBase64String(manifestIvBytes);
        string encryptedManifest = Convert.ToBase64String(
            NearbyCrypto.Encrypt(sessionKey, manifestIvBytes, JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions.Web)));
        // The signature covers the challenge, the receiver fingerprint and the exact base64
        // strings sent. This ties the request to this connection and this receiver.
        var signature = NearbyCrypto.Sign(_identity,
            NearbyCrypto.RequestSignaturePayload(challenge, peer.Fingerprint, encryptedKey, manifestIv, encryptedManifest));
        await NearbyWire.WriteFrameAsync(stream, new
        {
            type = "request",
            encryptedKey,
            manifestIv,
            manifest = encryptedManifest,
            signature = Convert.ToBase64String(signature)
        }, cancellationToken);

        // A decline throws InvalidOperationException naming the peer, and any other answer except
        // accept throws InvalidDataException.
        using (var answer = await NearbyWire.ReadFrameAsync(stream, cancellationToken))
        {
            string type = answer.RootElement.GetProperty("type").GetString() ?? "";
            if (type == "decline") throw new InvalidOperationException($"{peer.Alias} declined the transfer");
            if (type != "accept") throw new InvalidDataException("Unexpected Nearby answer");
        }
        if (sendPayload is not null) await sendPayload(stream, sessionKey);
        await NearbyWire.WriteFrameAsync(stream, new { type = "done" }, cancellationToken);
        using var complete = await NearbyWire.ReadFrameAsync(stream, cancellationToken);
        if (complete.RootElement.GetProperty("type").GetString() != "complete")
            throw new InvalidDataException("Transfer did not finish cleanly");
        // This is reached only after "complete", so a failed or declined transfer leaves the
        // recent store unchanged.
        _recent.MarkSeen(peer, true);
    }
}

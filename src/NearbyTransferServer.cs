/*
 * Runs a TCP server that accepts incoming Nearby transfers of files or text from other devices,
 * verifies the sender's identity and asks for a decision before accepting. An accept loop hands
 * each connection to its own task, which registers the client in a shared map so
 * CancelActiveTransfers can close it. That task runs a fixed frame sequence: hello, challenge,
 * signed request, accept or decline, then either a text completion or per-file chunk streams.
 * Results go out through events. StartAsync must run before connections are served, and
 * DisposeAsync cancels the shared token and stops the listener.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Transferly;

/// <summary>
/// Owns the listener, the accept loop and the set of live client connections. Events are raised on
/// whichever background task handles the connection.
/// </summary>
public sealed class NearbyTransferServer : IAsyncDisposable
{
    private readonly DeviceIdentity _identity;
    private readonly RecentPeerStore _recent;
    /// <summary>
    /// One token shared by the accept loop and every connection handler, so cancelling it in
    /// DisposeAsync reaches in-flight transfers too.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    // The value is 1 once CancelActiveTransfers has closed that client.
    private readonly ConcurrentDictionary<TcpClient, byte> _activeClients = new();
    private TcpListener? _listener;
    private Task? _acceptLoop;

    public NearbyTransferServer(DeviceIdentity identity, RecentPeerStore recent)
    {
        _identity = identity;
        _recent = recent;
    }

    public event Action<IncomingTransferRequest>? Incoming;
    public event Action<TransferProgress>? Progress;
    public event Action<NearbyPeer, string>? TextReceived;
    public event Action<NearbyPeer, IReadOnlyList<ReceivedFileResult>>? FilesReceived;
    public event Action<string>? Status;
    public event Action<string>? Error;

    /// <summary>
    /// Calling this again after a successful start does nothing, because a non-null listener is
    /// taken as already running. The server listens on every interface, TCP port 8788.
    /// </summary>
    public Task StartAsync()
    {
        if (_listener is not null) return Task.CompletedTask;
        _listener = new TcpListener(IPAddress.Any, 8788);
        _listener.Start();
        // The loop runs on the thread pool, so StartAsync returns without waiting for any
        // connection.
        _acceptLoop = Task.Run(() => AcceptLoopAsync(_cts.Token));
        return Task.CompletedTask;
    }

    private async Task AcceptLoopAsync(CancellationToken cancellationToken)
    {
        // Each accepted client is handled on its own task and not awaited, so several transfers
        // can run at once and a slow one never blocks new connections.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var client = await _listener!.AcceptTcpClientAsync(cancellationToken);
                _ = Task.Run(() => HandleClientAsync(client, cancellationToken), cancellationToken);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // Accept errors other than cancellation are reported and the loop keeps accepting.
                Error?.Invoke(ex.Message);
            }
        }
    }

    /// <summary>
    /// Only sockets present in the map at this moment are affected; a connection accepted
    /// afterwards runs normally.
    /// </summary>
    public void CancelActiveTransfers()
    {
        foreach (var client in _activeClients.Keys)
        {
            // The mark is set before the socket is closed, so the failing handler already sees it
            // when classifying its exception.
            _activeClients.TryUpdate(client, 1, 0);
            try { client.Close(); } catch { }
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken cancellationToken)
    {
        // Registered first, so a cancel request can reach this client during the handshake as well
        // as during the data phase.
        _activeClients.TryAdd(client, 0);
        using var _ = client;
        try
        {
            client.NoDelay = true;
            using var stream = client.GetStream();
            using var hello = await NearbyWire.ReadInitialFrameAsync(stream, cancellationToken);
            // A connection that closes before sending a hello frame ends quietly, with no error
            // event.
            if (hello is null) return;
            var root = hello.RootElement;
            // Only protocol version 3 is accepted; any other version fails the transfer before any
            // reply is sent.
            if (root.GetProperty("protocolVersion").GetInt32() != 3) throw new InvalidDataException("Incompatible Nearby protocol");
            string senderPublicKey = root.GetProperty("senderPublicKey").GetString() ?? "";
            string senderFingerprint = (root.GetProperty("senderFingerprint").GetString() ?? "").ToUpperInvariant();
            // The public key must match the fingerprint the sender claims. The fingerprint is
            // upper-cased first, so the later trust lookup and the proof payload use that case.
            if (!DeviceIdentityStore.VerifyPublicKey(senderPublicKey, senderFingerprint))
                throw new CryptographicException("Sender fingerprint mismatch");

            // The receiver signs a payload built from the new challenge and both fingerprints,
            // which lets the sender check this device's identity before sending anything
            // encrypted.
            var challengeBytes = NearbyCrypto.NewChallenge();
            string challenge = Convert.ToBase64String(challengeBytes);
            var proof = NearbyCrypto.Sign(_identity, NearbyCrypto.ReceiverProofPayload(challenge, senderFingerprint, _identity.Fingerprint));
            await NearbyWire.WriteFrameAsync(stream, new
            {
                type = "challenge",
                challenge,
                receiverFingerprint = _identity.Fingerprint,
                receiverSignature = Convert.ToBase64String(proof)
            }, cancellationToken);

            using var requestDoc = await NearbyWire.ReadFrameAsync(stream, cancellationToken);
            var req = requestDoc.RootElement;
            if (req.GetProperty("type").GetString() != "request") throw new InvalidDataException("Expected Nearby request");
            string encryptedKey = req.GetProperty("encryptedKey").GetString() ?? "";
            string manifestIv = req.GetProperty("manifestIv").GetString() ?? "";
            string encryptedManifest = req.GetProperty("manifest").GetString() ?? "";
            byte[] requestSignature = Convert.FromBase64String(req.GetProperty("signature").GetString() ?? "");
            // The signed payload covers the challenge from this connection, this device's
            // fingerprint and the three encrypted request fields. A request signed for another
            // challenge or receiver, or with changed ciphertext, fails verification.
            var signedPayload = NearbyCrypto.RequestSignaturePayload(challenge, _identity.Fingerprint, encryptedKey, manifestIv, encryptedManifest);
            if (!NearbyCrypto.VerifySignature(senderPublicKey, signedPayload, requestSignature))
                throw new CryptographicException("Sender identity proof failed");

            // The session key is only decrypted after the signature check passes. The same key
            // decrypts the manifest and then every file chunk.
            byte[] sessionKey = NearbyCrypto.DecryptSessionKey(_identity, Convert.FromBase64String(encryptedKey));
            byte[] manifestIvBytes = Convert.FromBase64String(manifestIv);
            byte[] encryptedManifestBytes = Convert.FromBase64String(encryptedManifest);
            byte[] plainManifest = NearbyCrypto.Decrypt(sessionKey, manifestIvBytes, encryptedManifestBytes);
            using var manifestDoc = JsonDocument.Parse(plainManifest);
            var manifest = manifestDoc.RootElement;
            // A manifest without a kind, or with a null kind, is treated as a file transfer.
            string kind = manifest.TryGetProperty("kind", out var kindElement)
                ? kindElement.GetString() ?? "files"
                : "files";
            if (kind is not ("files" or "text"))
                throw new InvalidDataException("Unsupported Nearby payload");

            var files = new List<IncomingFileInfo>();
            if (manifest.TryGetProperty("files", out var filesElement))
            {
                foreach (var f in filesElement.EnumerateArray())
                {
                    // The count is checked before each add, so the 501st entry fails the whole
                    // transfer.
                    if (files.Count >= 500) throw new InvalidDataException("Too many files");
                    string rawName = f.GetProperty("name").GetString() ?? "transfer";
                    // Only the sanitized name is stored, so later path building never sees the
                    // sender's raw name.
                    string safeName = SanitizeFileName(rawName);
                    string mime = f.TryGetProperty("mime", out var mimeEl) ? mimeEl.GetString() ?? "application/octet-stream" : "application/octet-stream";
                    long size = f.GetProperty("size").GetInt64();
                    if (size < 0) throw new InvalidDataException("Invalid file size");
                    string sha256 = f.TryGetProperty("sha256", out var hashElement) ? (hashElement.GetString() ?? "").ToLowerInvariant() : "";
                    // The hash must be exactly 64 hex characters after lower-casing. It is
                    // required for every file because each file is checked against it once
                    // received.
                    if (sha256.Length != 64 || sha256.Any(ch => !Uri.IsHexDigit(ch)))
                        throw new InvalidDataException("Missing or invalid file integrity hash");
                    files.Add(new IncomingFileInfo(safeName, mime, size, sha256));
                }
            }
            long total = files.Sum(x => x.Size);
            // The sum of the declared sizes is capped at 20 GiB (21,474,836,480 bytes). The chunk
            // loop later enforces each file's own declared size.
            if (total > 20L * 1024 * 1024 * 1024) throw new InvalidDataException("Transfer is too large");
            string? message = manifest.TryGetProperty("text", out var textElement) ? textElement.GetString() : null;
            // A files transfer needs at least one file. A text transfer must carry no files and
            // non-blank text of at most 262,144 UTF-8 bytes.
            if (kind == "files" && files.Count == 0) throw new InvalidDataException("Transfer contains no files");
            if (kind == "text")
            {
                if (files.Count != 0) throw new InvalidDataException("Text transfer contains unexpected files");
                if (string.IsNullOrWhiteSpace(message)) throw new InvalidDataException("Text is empty");
                if (Encoding.UTF8.GetByteCount(message) > 256 * 1024) throw new InvalidDataException("Text is too large");
            }

            var remote = (IPEndPoint)client.Client.RemoteEndPoint!;
            var sender = new NearbyPeer
            {
                DeviceId = root.GetProperty("senderDeviceId").GetString() ?? "",
                Alias = root.GetProperty("senderAlias").GetString() ?? "Transferly device",
                Platform = root.GetProperty("senderPlatform").GetString() ?? "Unknown",
                AppVersion = root.GetProperty("senderAppVersion").GetString() ?? "",
                ProtocolVersion = 3,
                Ip = remote?.Address.ToString() ?? "",
                Port = root.GetProperty("senderPort").GetInt32(),
                Fingerprint = senderFingerprint,
                PublicKeyBase64 = senderPublicKey,
                LastSeen = DateTimeOffset.UtcNow
            };
            // The sender is recorded as seen before the user decides; the second MarkSeen call,
            // with true, runs only after a transfer completes.
            _recent.MarkSeen(sender, false);

            // Trust only sets the AutoAccepted flag on the request; the code still waits for
            // WaitForDecisionAsync to give an answer.
            bool autoAccepted = _recent.IsTrusted(senderFingerprint);
            var decision = new IncomingTransferRequest
            {
                Sender = sender,
                Kind = kind,
                Files = files,
                Text = message,
                TotalBytes = total,
                AutoAccepted = autoAccepted
            };
            Incoming?.Invoke(decision);
            // A refusal is sent to the sender as a decline frame, and the connection then closes
            // without an error event.
            if (!await decision.WaitForDecisionAsync(cancellationToken))
            {
                await NearbyWire.WriteFrameAsync(stream, new { type = "decline" }, cancellationToken);
                return;
            }

            await NearbyWire.WriteFrameAsync(stream, new { type = "accept" }, cancellationToken);

            if (kind == "text")
            {
                // The text is delivered as soon as the accept is sent, before the sender's done
                // frame arrives, so a later failure can still follow a delivered message.
                TextReceived?.Invoke(sender, message ?? "");
                using var done = await NearbyWire.ReadFrameAsync(stream, cancellationToken);
                if (done.RootElement.GetProperty("type").GetString() != "done")
                    throw new InvalidDataException("Text transfer did not finish cleanly");
                // A text transfer reports receivedFiles as 1 in its complete frame.
                await NearbyWire.WriteFrameAsync(stream, new { type = "complete", receivedFiles = 1 }, cancellationToken);
                _recent.MarkSeen(sender, true);
                Status?.Invoke($"Text received from {sender.Alias}");
                return;
            }

            // Files go to Downloads/Transferly under the user profile; the folder is created if it
            // is missing.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "Transferly");
            Directory.CreateDirectory(folder);
            long receivedBytes = 0;
            int receivedFiles = 0;
            var results = new List<ReceivedFileResult>();

            for (int index = 0; index < files.Count; index++)
            {
                var file = files[index];
                // Each file must open with a file-start frame whose index matches its position in
                // the manifest, so files arrive in manifest order.
                using var start = await NearbyWire.ReadFrameAsync(stream, cancellationToken);
                if (start.RootElement.GetProperty("type").GetString() != "file-start" || start.RootElement.GetProperty("index").GetInt32() != index)
                    throw new InvalidDataException("Unexpected file start");
                string target = UniquePath(folder, file.Name);
                // Data goes to a .transferly-part file opened with CreateNew, so an existing file
                // is never overwritten. UniquePath already skips names whose part file exists.
                await using var output = new FileStream(target + ".transferly-part", FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, true);
                using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                long fileDone = 0;
                int chunkIndex = 0;

                try
                {
                    while (true)
                    {
                        using var frame = await NearbyWire.ReadFrameAsync(stream, cancellationToken);
                        var frameRoot = frame.RootElement;
                        string type = frameRoot.GetProperty("type").GetString() ?? "";
                        if (type == "file-end")
                        {
                            if (frameRoot.GetProperty("index").GetInt32() != index) throw new InvalidDataException("Unexpected file end");
                            break;
                        }
                        if (type != "chunk") throw new InvalidDataException("Unexpected Nearby payload frame");
                        if (frameRoot.GetProperty("index").GetInt32() != index || frameRoot.GetProperty("chunk").GetInt32() != chunkIndex)
                            throw new InvalidDataException("Unexpected chunk order");
                        int plainSize = frameRoot.GetProperty("plainSize").GetInt32();
                        int cipherSize = frameRoot.GetProperty("cipherSize").GetInt32();
                        // Each chunk carries 1 to 262,144 plain bytes, and its ciphertext must be
                        // exactly 16 bytes longer; for example, a full chunk of 262,144 bytes has
                        // a cipherSize of 262,160.
                        if (plainSize is <= 0 or > 256 * 1024 || cipherSize != plainSize + 16) throw new InvalidDataException("Invalid chunk size");
                        // Checked before reading the ciphertext, so a file can never grow past its
                        // declared size.
                        if (fileDone + plainSize > file.Size) throw new InvalidDataException("File payload exceeds declared size");
                        byte[] iv = Convert.FromBase64String(frameRoot.GetProperty("iv").GetString() ?? "");
                        if (iv.Length != 12) throw new InvalidDataException("Invalid chunk IV");
                        byte[] cipher = new byte[cipherSize];
                        // The raw ciphertext bytes follow the JSON chunk frame directly on the
                        // stream, and exactly cipherSize of them are read.
                        await NearbyWire.ReadExactAsync(stream, cipher, cancellationToken);
                        byte[] plain = NearbyCrypto.Decrypt(sessionKey, iv, cipher);
                        if (plain.Length != plainSize) throw new InvalidDataException("Decrypted chunk size mismatch");
                        await output.WriteAsync(plain, cancellationToken);
                        hasher.AppendData(plain);
                        fileDone += plainSize;
                        chunkIndex++;
                        // Progress shows overall bytes: finished files plus this file's bytes so
                        // far, out of the manifest total.
                        Progress?.Invoke(new TransferProgress("Receiving", sender.Alias, file.Name, index + 1, files.Count, receivedBytes + fileDone, total));
                    }

                    // A file-end frame that arrives before the declared size is reached fails the
                    // transfer, and so does a zero-byte file that is never reported as ended.
                    if (fileDone != file.Size) throw new InvalidDataException("Incomplete file payload");
                    string actualHash = Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
                    // The hash covers the decrypted bytes in the order they were written, and it
                    // is compared with the lower-cased manifest hash.
                    if (!string.Equals(actualHash, file.Sha256, StringComparison.Ordinal))
                        throw new InvalidDataException($"Integrity check failed for {file.Name}");
                    await output.FlushAsync(cancellationToken);
                }
                catch
                {
                    // The handle is closed before the delete, because it was opened with
                    // FileShare.None. The exception is rethrown so the outer handler reports it.
                    output.Close();
                    try { File.Delete(target + ".transferly-part"); } catch { }
                    throw;
                }

                // The part file is closed before the rename. Only a fully verified file gets its
                // final name; a failure leaves nothing under the final name.
                output.Close();
                File.Move(target + ".transferly-part", target);
                receivedBytes += file.Size;
                receivedFiles++;
                results.Add(new ReceivedFileResult(file.Name, file.Size, target));
            }

            // After the last file the sender must send done; only then is the complete frame sent
            // and the sender marked with true.
            using var final = await NearbyWire.ReadFrameAsync(stream, cancellationToken);
            if (final.RootElement.GetProperty("type").GetString() != "done") throw new InvalidDataException("Transfer did not finish cleanly");
            await NearbyWire.WriteFrameAsync(stream, new { type = "complete", receivedFiles }, cancellationToken);
            _recent.MarkSeen(sender, true);
            FilesReceived?.Invoke(sender, results);
            Status?.Invoke($"Received {receivedFiles} file(s) from {sender.Alias}");
        }
        catch (Exception ex)
        {
            // Closing a socket usually surfaces as an IOException, not OperationCanceledException,
            // so this client's cancel mark is what classifies that failure as a cancellation.
            if (_activeClients.TryGetValue(client, out var cancelled) && cancelled == 1 || ex is OperationCanceledException)
            {
                Status?.Invoke("Transfer cancelled");
            }
            else
            {
                Error?.Invoke($"Incoming transfer failed: {ex.Message}");
            }
        }
        finally
        {
            // Removal always runs, so a finished or failed client never stays in the map for
            // CancelActiveTransfers.
            _activeClients.TryRemove(client, out var _);
        }
    }

    /// <summary>
    /// Path.GetFileName drops any directory parts, so "../docs/a.txt" becomes "a.txt". Invalid and
    /// control characters become underscores, and outer spaces and dots are trimmed. The name is
    /// cut to 180 characters. A name left blank becomes "transfer-" plus the current Unix time in
    /// milliseconds.
    /// </summary>
    private static string SanitizeFileName(string raw)
    {
        var invalid = Path.GetInvalidFileNameChars();
        string clean = new string(Path.GetFileName(raw).Select(ch => invalid.Contains(ch) || char.IsControl(ch) ? '_' : ch).ToArray()).Trim().Trim('.');
        if (clean.Length > 180) clean = clean[..180];
        return string.IsNullOrWhiteSpace(clean) ? $"transfer-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}" : clean;
    }

    /// <summary>
    /// If "photo.jpg" or its part file exists, the method tries "photo (2).jpg", then "photo
    /// (3).jpg", and so on until both names are free. It does not reserve the name; the CreateNew
    /// open is what stops a clash.
    /// </summary>
    private static string UniquePath(string folder, string name)
    {
        string path = Path.Combine(folder, name);
        if (!File.Exists(path) && !File.Exists(path + ".transferly-part")) return path;
        string baseName = Path.GetFileNameWithoutExtension(name);
        string ext = Path.GetExtension(name);
        for (int i = 2; ; i++)
        {
            path = Path.Combine(folder, $"{baseName} ({i}){ext}");
            if (!File.Exists(path) && !File.Exists(path + ".transferly-part")) return path;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first ends the accept loop and signals every running handler. Stopping the
        // listener also unblocks a pending accept.
        _cts.Cancel();
        _listener?.Stop();
        if (_acceptLoop is not null)
        {
            // Accept loop faults are ignored here, so disposal always completes and releases the
            // token source.
            try { await _acceptLoop; } catch { }
        }
        _cts.Dispose();
    }
}

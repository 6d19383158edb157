/*
 * Wraps the relay server's HTTP interface: sessions (create, join by code and PIN or by QR link,
 * end), a file list, streamed downloads and uploads checked with SHA-256, and a Bluetooth
 * rendezvous that pairs a sender and a nearby receiver. Each call builds its URL through Endpoint,
 * sends the request, and passes the status and body to EnsureSuccess before parsing any JSON. A
 * RelaySession from CreateAsync or a join supplies the session ID and token for the later calls. A
 * ticket from CreateBluetoothOfferAsync feeds GetBluetoothOfferStatusAsync,
 * VerifyBluetoothReceiver and AuthorizeBluetoothOfferAsync. An offer from PollBluetoothOfferAsync
 * feeds ReplyBluetoothOfferAsync and MarkBluetoothOfferJoinedAsync.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Transferly;

public sealed class RelayClient : IDisposable
{
    public const string BaseUrl = "https://api.relay-host.example/transferly/";
    /// <summary>
    /// 500 × 1024 × 1024 = 524,288,000 bytes. DownloadAsync checks this limit against the listed
    /// size, and UploadAsync checks it against the local file length before any request is sent.
    /// </summary>
    public const long MaxFileBytes = 500L * 1024 * 1024;
    /// <summary>
    /// 2 × 1024 × 1024 × 1024 = 2,147,483,648 bytes. The long suffix keeps the product from
    /// overflowing int.
    /// </summary>
    public const long MaxSessionBytes = 2L * 1024 * 1024 * 1024;

    /// <summary>
    /// One client is shared by all calls but the upload. The 90-second timeout covers each whole
    /// request, and a download up to the response headers.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(90) };
    /// <summary>
    /// A streamed upload of up to 500 MB can take longer than 90 seconds, so it has no timeout of
    /// its own; its cancellation token ends it.
    /// </summary>
    private readonly HttpClient _upload = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// Succeeds only when the health response is a success status and carries
    /// "bluetooth_rendezvous" set to true. If the property is missing or false,
    /// BluetoothRelayUnavailableException is thrown. If the property is not a JSON boolean,
    /// GetBoolean throws instead.
    /// </summary>
    public async Task RequireBluetoothRendezvousAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _http.GetAsync(Endpoint("health"), cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        using var document = JsonDocument.Parse(body);
        if (!document.RootElement.TryGetProperty("bluetooth_rendezvous", out var supported) || !supported.GetBoolean())
            throw new BluetoothRelayUnavailableException("Bluetooth Nearby relay support is not installed on this Transferly server");
    }

    public async Task PublishBluetoothPresenceAsync(
        string token,
        string identityPrefix,
        string alias,
        string platform,
        string appVersion,
        CancellationToken cancellationToken = default)
    {
        // The token must be exactly 8 hex digits and the identity prefix exactly 16. Both are
        // lowercased before sending, so "ABCD1234" and "abcd1234" publish the same token.
        if (token.Length != 8 || token.Any(ch => !Uri.IsHexDigit(ch)))
            throw new ArgumentException("Bluetooth device token is invalid");
        if (identityPrefix.Length != 16 || identityPrefix.Any(ch => !Uri.IsHexDigit(ch)))
            throw new ArgumentException("Bluetooth identity is invalid");

        // Alias, platform and app version are cut to 40, 20 and 20 characters before escaping. A
        // 45-character alias therefore reaches the server as its first 40 characters.
        var endpoint = Endpoint("bluetooth_presence_publish") +
            "&token=" + Uri.EscapeDataString(token.ToLowerInvariant()) +
            "&identity_prefix=" + Uri.EscapeDataString(identityPrefix.ToLowerInvariant()) +
            "&alias=" + Uri.EscapeDataString(alias.Length > 40 ? alias[..40] : alias) +
            "&platform=" + Uri.EscapeDataString(platform.Length > 20 ? platform[..20] : platform) +
            "&app_version=" + Uri.EscapeDataString(appVersion.Length > 20 ? appVersion[..20] : appVersion);
        using var response = await _http.PostAsync(
            endpoint,
            new ByteArrayContent(Array.Empty<byte>()),
            cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
    }

    public async Task<BluetoothPresence?> LookupBluetoothPresenceAsync(
        NearbyPeer peer,
        CancellationToken cancellationToken = default)
    {
        // A peer without a rendezvous token or identity prefix cannot be looked up, so null is
        // returned without any request.
        if (string.IsNullOrWhiteSpace(peer.RendezvousToken) || string.IsNullOrWhiteSpace(peer.IdentityPrefix))
            return null;
        var endpoint = Endpoint("bluetooth_presence_lookup") +
            "&token=" + Uri.EscapeDataString(peer.RendezvousToken.ToLowerInvariant()) +
            "&identity_prefix=" + Uri.EscapeDataString(peer.IdentityPrefix.ToLowerInvariant());
        using var response = await _http.GetAsync(endpoint, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        using var document = JsonDocument.Parse(body);
        // A missing or null "presence" means the server knows no live entry for this token and
        // prefix pair.
        if (!document.RootElement.TryGetProperty("presence", out var presence) ||
            presence.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            return null;
        // Each text field falls back to what the peer already holds when the server omits it or
        // sends null.
        var alias = presence.TryGetProperty("alias", out var rawAlias)
            ? rawAlias.GetString() ?? peer.Alias
            : peer.Alias;
        var platform = presence.TryGetProperty("platform", out var rawPlatform)
            ? rawPlatform.GetString() ?? peer.Platform
            : peer.Platform;
        var appVersion = presence.TryGetProperty("app_version", out var rawAppVersion)
            ? rawAppVersion.GetString() ?? peer.AppVersion
            : peer.AppVersion;
        // Without "expires_at" the expiry is the current time, so the returned presence carries no
        // remaining lifetime.
        var expiresAt = presence.TryGetProperty("expires_at", out var rawExpiresAt)
            ? DateTimeOffset.FromUnixTimeSeconds(rawExpiresAt.GetInt64())
            : DateTimeOffset.UtcNow;
        return new BluetoothPresence(alias, platform, appVersion, expiresAt);
    }

    public async Task<RelaySession> CreateAsync(CancellationToken cancellationToken = default)
    {
        // The POST has an empty body; everything the server needs is in the URL.
        using var response = await _http.PostAsync(Endpoint("create"), new ByteArrayContent(Array.Empty<byte>()), cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        return ParseSession(body);
    }

    public async Task<RelaySession> JoinAsync(string code, string pin, CancellationToken cancellationToken = default)
    {
        // Separators and spacing are dropped before the length checks. For example, code "ab-12
        // 3x" becomes "AB123X" and PIN "123 456" becomes "123456". Null inputs become empty and
        // fail the checks.
        var normalizedCode = new string((code ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        var normalizedPin = new string((pin ?? "").Where(char.IsDigit).ToArray());
        if (normalizedCode.Length != 6) throw new ArgumentException("Transfer ID must be 6 characters");
        if (normalizedPin.Length != 6) throw new ArgumentException("Access code must be 6 digits");
        var endpoint = Endpoint("join") + "&code=" + Uri.EscapeDataString(normalizedCode) +
                       "&pin=" + Uri.EscapeDataString(normalizedPin);
        using var response = await _http.PostAsync(endpoint, new ByteArrayContent(Array.Empty<byte>()), cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        return ParseSession(body);
    }

    public async Task<RelaySession> JoinByQrAsync(string rawUrl, CancellationToken cancellationToken = default)
    {
        // Relative or malformed text is rejected with the same message used when the code or auth
        // value is missing.
        if (!Uri.TryCreate(rawUrl?.Trim(), UriKind.Absolute, out var uri))
            throw new ArgumentException("This QR code is not a Transferly direct link");
        // The last path segment is the code. For example, a path ending in "/abc123" yields
        // "ABC123", and a trailing slash is trimmed off the segment.
        var code = uri.Segments.LastOrDefault()?.Trim('/').ToUpperInvariant() ?? "";
        // The first query pair whose name is "auth" (any case) is taken and unescaped, so
        // "auth=a%2Bb" gives "a+b". Pairs without an '=' are skipped.
        var auth = uri.Query.TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Split('=', 2))
            .Where(parts => parts.Length == 2 && parts[0].Equals("auth", StringComparison.OrdinalIgnoreCase))
            .Select(parts => Uri.UnescapeDataString(parts[1]))
            .FirstOrDefault() ?? "";
        if (code.Length != 6 || string.IsNullOrWhiteSpace(auth))
            throw new ArgumentException("This QR code is not a Transferly direct link");
        // A QR join sends the auth value in place of a PIN; both join paths share the "join"
        // action and ParseSession.
        var endpoint = Endpoint("join") + "&code=" + Uri.EscapeDataString(code) +
                       "&auth=" + Uri.EscapeDataString(auth);
        using var response = await _http.PostAsync(endpoint, new ByteArrayContent(Array.Empty<byte>()), cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        return ParseSession(body);
    }

    public async Task<BluetoothOfferTicket> CreateBluetoothOfferAsync(
        RelaySession session,
        string targetToken,
        string senderAlias,
        string senderPlatform,
        int fileCount,
        long totalBytes,
        CancellationToken cancellationToken = default)
    {
        // The target is the receiver's 8-hex-digit rendezvous token, lowercased like the one
        // PublishBluetoothPresenceAsync sends.
        if (targetToken.Length != 8 || targetToken.Any(ch => !Uri.IsHexDigit(ch)))
            throw new ArgumentException("Bluetooth device token is invalid");
        // The session ID and token tie the offer to this sender's relay session. File count is
        // clamped to 0–500 (750 becomes 500, −3 becomes 0), and a negative byte total becomes 0.
        var endpoint = Endpoint("bluetooth_offer_create") +
            "&session=" + Uri.EscapeDataString(session.Id) +
            "&token=" + Uri.EscapeDataString(session.Token) +
            "&target=" + Uri.EscapeDataString(targetToken.ToLowerInvariant()) +
            "&sender_alias=" + Uri.EscapeDataString(senderAlias) +
            "&sender_platform=" + Uri.EscapeDataString(senderPlatform) +
            "&file_count=" + Math.Clamp(fileCount, 0, 500) +
            "&total_bytes=" + Math.Max(0, totalBytes);
        using var response = await _http.PostAsync(endpoint, new ByteArrayContent(Array.Empty<byte>()), cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        using var document = JsonDocument.Parse(body);
        var root = document.RootElement;
        // All four fields are required. A missing property makes GetProperty throw, and a null
        // string throws InvalidDataException. The challenge and expiry stored here are what
        // VerifyBluetoothReceiver later checks the receiver's signature against.
        return new BluetoothOfferTicket(
            root.GetProperty("offer_id").GetString() ?? throw new InvalidDataException("Relay response has no offer ID"),
            root.GetProperty("reply_token").GetString() ?? throw new InvalidDataException("Relay response has no reply token"),
            DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("expires_at").GetInt64()),
            root.GetProperty("challenge").GetString() ?? throw new InvalidDataException("Relay response has no Bluetooth challenge"));
    }

    public async Task<BluetoothRelayOffer?> PollBluetoothOfferAsync(
        string targetToken,
        string offerId = "",
        CancellationToken cancellationToken = default)
    {
        if (targetToken.Length != 8 || targetToken.Any(ch => !Uri.IsHexDigit(ch)))
            throw new ArgumentException("Bluetooth device token is invalid");
        // With no offer ID, only the target is sent. With an ID, the request names that specific
        // offer.
        var idSelector = string.IsNullOrWhiteSpace(offerId)
            ? ""
            : "&offer=" + Uri.EscapeDataString(offerId);
        var endpoint = Endpoint("bluetooth_offer_poll") +
            "&target=" + Uri.EscapeDataString(targetToken.ToLowerInvariant()) +
            idSelector;
        using var response = await _http.GetAsync(endpoint, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        using var document = JsonDocument.Parse(body);
        // A missing or null "offer" means nothing is waiting for this target, and null is
        // returned.
        if (!document.RootElement.TryGetProperty("offer", out var item) ||
            item.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            return null;
        // The id, challenge and expires_at properties are required and throw if absent. The other
        // properties fall back to fixed defaults, or to the polled target token.
        return new BluetoothRelayOffer(
            item.GetProperty("id").GetString() ?? "",
            item.TryGetProperty("target", out var rawTarget) ? rawTarget.GetString() ?? targetToken : targetToken,
            item.TryGetProperty("qr_url", out var url) ? url.GetString() ?? "" : "",
            item.GetProperty("challenge").GetString() ?? "",
            item.TryGetProperty("status", out var rawStatus) ? rawStatus.GetString() ?? "pending" : "pending",
            item.TryGetProperty("sender_alias", out var rawSenderAlias) ? rawSenderAlias.GetString() ?? "Transferly device" : "Transferly device",
            item.TryGetProperty("sender_platform", out var rawSenderPlatform) ? rawSenderPlatform.GetString() ?? "Unknown" : "Unknown",
            item.TryGetProperty("file_count", out var count) ? count.GetInt32() : 0,
            item.TryGetProperty("total_bytes", out var bytes) ? bytes.GetInt64() : 0,
            DateTimeOffset.FromUnixTimeSeconds(item.GetProperty("expires_at").GetInt64()));
    }

    public async Task ReplyBluetoothOfferAsync(
        BluetoothRelayOffer offer,
        bool accepted,
        DeviceIdentity? identity = null,
        CancellationToken cancellationToken = default)
    {
        var decision = accepted ? "accepted" : "declined";
        var endpoint = Endpoint("bluetooth_offer_reply") +
            $"&offer={Uri.EscapeDataString(offer.Id)}&target={Uri.EscapeDataString(offer.TargetToken)}&decision={decision}";
        // Only an acceptance carries the receiver's identity; a decline needs no identity and
        // sends only the decision.
        if (accepted)
        {
            var receiver = identity ?? throw new InvalidOperationException("Bluetooth receiver identity is required");
            // The signed payload binds the offer ID, target token, challenge and expiry.
            // VerifyBluetoothReceiver rebuilds it from the sender's ticket and peer data, so any
            // of the four differing on either side makes verification fail.
            var payload = NearbyCrypto.BluetoothOfferProofPayload(
                offer.Id,
                offer.TargetToken,
                offer.Challenge,
                offer.ExpiresAt);
            var signature = NearbyCrypto.Sign(receiver, payload);
            // The fingerprint is lowercased, and the key and signature are sent as Base64,
            // matching the forms VerifyBluetoothReceiver reads back.
            endpoint +=
                $"&receiver_fingerprint={Uri.EscapeDataString(receiver.Fingerprint.ToLowerInvariant())}" +
                $"&receiver_public_key={Uri.EscapeDataString(receiver.PublicKeyBase64)}" +
                $"&receiver_signature={Uri.EscapeDataString(Convert.ToBase64String(signature))}";
        }
        using var response = await _http.PostAsync(endpoint, new ByteArrayContent(Array.Empty<byte>()), cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
    }

    public async Task<BluetoothOfferStatus> GetBluetoothOfferStatusAsync(
        BluetoothOfferTicket ticket,
        CancellationToken cancellationToken = default)
    {
        // The reply token from the ticket authorizes reading this offer's status; the same pair is
        // later sent by AuthorizeBluetoothOfferAsync.
        var endpoint = Endpoint("bluetooth_offer_status") +
            "&offer=" + Uri.EscapeDataString(ticket.OfferId) +
            "&reply_token=" + Uri.EscapeDataString(ticket.ReplyToken);
        using var response = await _http.GetAsync(endpoint, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        using var document = JsonDocument.Parse(body);
        var root = document.RootElement;
        // Status defaults to "pending", and expiry and challenge fall back to the ticket's values.
        // The receiver fields default to empty, which VerifyBluetoothReceiver rejects at its
        // fingerprint length check.
        return new BluetoothOfferStatus(
            root.TryGetProperty("status", out var status) ? status.GetString() ?? "pending" : "pending",
            DateTimeOffset.FromUnixTimeSeconds(root.TryGetProperty("expires_at", out var expires)
                ? expires.GetInt64()
                : ticket.ExpiresAt.ToUnixTimeSeconds()),
            root.TryGetProperty("challenge", out var challenge)
                ? challenge.GetString() ?? ticket.Challenge
                : ticket.Challenge,
            root.TryGetProperty("receiver_fingerprint", out var fingerprint)
                ? fingerprint.GetString() ?? ""
                : "",
            root.TryGetProperty("receiver_public_key", out var publicKey)
                ? publicKey.GetString() ?? ""
                : "",
            root.TryGetProperty("receiver_signature", out var signature)
                ? signature.GetString() ?? ""
                : "");
    }

    /// <summary>
    /// Throws unless the replying receiver is the nearby peer the sender saw. The checks run in
    /// order: the peer's prefix is well formed, the fingerprint starts with that prefix, the
    /// challenge matches, the key matches the fingerprint, and the signature checks out. The first
    /// failure stops the rest.
    /// </summary>
    public static void VerifyBluetoothReceiver(
        NearbyPeer peer,
        BluetoothOfferTicket ticket,
        BluetoothOfferStatus status)
    {
        var expectedPrefix = peer.IdentityPrefix.ToLowerInvariant();
        if (expectedPrefix.Length != 16 || expectedPrefix.Any(ch => !Uri.IsHexDigit(ch)))
            throw new CryptographicException("Bluetooth receiver identity is unavailable");
        var receivedFingerprint = status.ReceiverFingerprint.ToLowerInvariant();
        // A fingerprint must be 64 characters and start with the 16-hex-digit prefix the peer
        // advertised over Bluetooth. This ties the relay reply to the nearby device.
        if (receivedFingerprint.Length != 64 || !receivedFingerprint.StartsWith(expectedPrefix, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("Bluetooth receiver identity did not match the nearby device");
        // The challenge comparison ignores case, so a server that echoes it in different case
        // still matches.
        if (!string.Equals(status.Challenge, ticket.Challenge, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("Bluetooth receiver challenge mismatch");
        if (!DeviceIdentityStore.VerifyPublicKey(status.ReceiverPublicKeyBase64, status.ReceiverFingerprint))
            throw new CryptographicException("Bluetooth receiver key mismatch");
        // The payload uses the peer's rendezvous token rather than a value from the server. This
        // means the signature must cover the token of the device that was actually seen nearby.
        var payload = NearbyCrypto.BluetoothOfferProofPayload(
            ticket.OfferId,
            peer.RendezvousToken,
            ticket.Challenge,
            ticket.ExpiresAt);
        // A malformed Base64 signature throws FormatException here, not CryptographicException.
        var signature = Convert.FromBase64String(status.ReceiverSignatureBase64);
        if (!NearbyCrypto.VerifySignature(status.ReceiverPublicKeyBase64, payload, signature))
            throw new CryptographicException("Bluetooth receiver identity proof failed");
    }

    public async Task AuthorizeBluetoothOfferAsync(
        BluetoothOfferTicket ticket,
        CancellationToken cancellationToken = default)
    {
        // Sends the offer ID and reply token from the ticket. VerifyBluetoothReceiver is a
        // separate static call, so checking the receiver before this request is up to the caller.
        var endpoint = Endpoint("bluetooth_offer_authorize") +
            "&offer=" + Uri.EscapeDataString(ticket.OfferId) +
            "&reply_token=" + Uri.EscapeDataString(ticket.ReplyToken);
        using var response = await _http.PostAsync(endpoint, new ByteArrayContent(Array.Empty<byte>()), cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
    }

    public async Task MarkBluetoothOfferJoinedAsync(BluetoothRelayOffer offer, CancellationToken cancellationToken = default)
    {
        // Uses the same offer ID and target pair as ReplyBluetoothOfferAsync.
        var endpoint = Endpoint("bluetooth_offer_joined") +
            "&offer=" + Uri.EscapeDataString(offer.Id) +
            "&target=" + Uri.EscapeDataString(offer.TargetToken);
        using var response = await _http.PostAsync(endpoint, new ByteArrayContent(Array.Empty<byte>()), cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
    }

    public async Task<IReadOnlyList<RelayFile>> ListAsync(RelaySession session, CancellationToken cancellationToken = default)
    {
        var endpoint = Endpoint("list") + "&session=" + Uri.EscapeDataString(session.Id) +
                       "&token=" + Uri.EscapeDataString(session.Token);
        using var response = await _http.GetAsync(endpoint, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        using var document = JsonDocument.Parse(body);
        // A missing or non-array "files" value gives an empty list rather than an error.
        if (!document.RootElement.TryGetProperty("files", out var files) || files.ValueKind != JsonValueKind.Array)
            return Array.Empty<RelayFile>();
        // The id and name properties are required; a missing one throws during enumeration. Size
        // defaults to −1 when absent, which passes DownloadAsync's size check. Hashes are
        // lowercased to match the lowercase hex computed locally.
        return files.EnumerateArray().Select(item => new RelayFile(
            item.GetProperty("id").GetString() ?? "",
            item.GetProperty("name").GetString() ?? "transfer-file",
            item.TryGetProperty("mime", out var mime) ? mime.GetString() ?? "application/octet-stream" : "application/octet-stream",
            item.TryGetProperty("size", out var size) ? size.GetInt64() : -1,
            item.TryGetProperty("origin", out var origin) ? origin.GetString() ?? "browser" : "browser",
            item.TryGetProperty("sha256", out var sha) ? (sha.GetString() ?? "").ToLowerInvariant() : ""
        )).ToList();
    }

    public async Task<string> DownloadAsync(RelaySession session, RelayFile file, CancellationToken cancellationToken = default)
    {
        // A size of −1 (unknown) passes this check, and the streamed body itself is not capped.
        if (file.Size > MaxFileBytes)
            throw new InvalidOperationException("Internet Relay supports up to 500 MB per file");
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "Transferly");
        Directory.CreateDirectory(downloads);
        // Directory parts are stripped, and each run of invalid file-name characters becomes one
        // underscore. For example, where * and ? are invalid, "a*b?.txt" becomes "a_b_.txt". A
        // name made only of invalid characters falls back to "transfer-file".
        var safeName = string.Join("_", Path.GetFileName(file.Name).Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
        if (string.IsNullOrWhiteSpace(safeName)) safeName = "transfer-file";
        var path = UniquePath(downloads, safeName);
        // Data is written to a ".transferly-part" file and renamed only after the hash check
        // passes, so the final name never holds a partial or mismatched file.
        var tempPath = path + ".transferly-part";
        var endpoint = Endpoint("download") + $"&session={Uri.EscapeDataString(session.Id)}&token={Uri.EscapeDataString(session.Token)}&id={Uri.EscapeDataString(file.Id)}";
        try
        {
            // ResponseHeadersRead returns once headers arrive, so the body is streamed in 128 KB
            // chunks rather than buffered whole.
            using var response = await _http.GetAsync(endpoint, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // The body is read as text only on failure, because on success it is the file stream
            // read below.
            var errorBody = response.IsSuccessStatusCode ? "" : await response.Content.ReadAsStringAsync(cancellationToken);
            EnsureSuccess(response, errorBody);
            // The hash from the listing wins. The X-Transferly-SHA256 header is used only when the
            // listing has none. If both are blank, no integrity check is made.
            var expectedSha256 = (string.IsNullOrWhiteSpace(file.Sha256)
                ? response.Headers.TryGetValues("X-Transferly-SHA256", out var values) ? values.FirstOrDefault() ?? "" : ""
                : file.Sha256).ToLowerInvariant();
            using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // CreateNew fails if the part file already exists rather than overwriting it.
            await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var output = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true))
            {
                var buffer = new byte[128 * 1024];
                int read;
                while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    // Each chunk is hashed as it is written, so the file is verified without a
                    // second read.
                    digest.AppendData(buffer, 0, read);
                }
                await output.FlushAsync(cancellationToken);
                // The stream is closed before the move below, so the rename happens after the
                // handle is released.
                var actual = Convert.ToHexString(digest.GetHashAndReset()).ToLowerInvariant();
                if (!string.IsNullOrWhiteSpace(expectedSha256) &&
                    !string.Equals(actual, expectedSha256, StringComparison.Ordinal))
                    throw new InvalidDataException("Integrity check failed for " + file.Name);
            }
            // File.Move throws if the target name has appeared since UniquePath; the catch then
            // removes the part file.
            File.Move(tempPath, path);
            return path;
        }
        catch
        {
            // Any failure, including cancellation and a hash mismatch, deletes the part file. The
            // original exception is then rethrown, and an error from the delete itself is ignored.
            try { File.Delete(tempPath); } catch { }
            throw;
        }
    }

    public async Task UploadAsync(RelaySession session, string path, string origin = "windows", CancellationToken cancellationToken = default)
    {
        var file = new FileInfo(path);
        if (!file.Exists) throw new FileNotFoundException("File no longer exists", path);
        if (file.Length > MaxFileBytes) throw new InvalidOperationException("Internet Relay supports up to 500 MB per file");
        // The hash comes from a separate full read before the upload stream is opened. If the file
        // changes between the two reads, the server's hash will differ and the check below throws.
        var sha256 = await ComputeSha256Async(path, cancellationToken);
        var endpoint = Endpoint("upload") + $"&session={Uri.EscapeDataString(session.Id)}&token={Uri.EscapeDataString(session.Token)}" +
                       $"&origin={Uri.EscapeDataString(origin)}&name={Uri.EscapeDataString(file.Name)}&mime={Uri.EscapeDataString(MimeFor(file.Extension))}" +
                       $"&sha256={Uri.EscapeDataString(sha256)}";
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, useAsync: true);
        // ContentLength is set from the length read when FileInfo was created, so the request is
        // sent with a fixed length instead of chunked.
        using var content = new StreamContent(stream, 64 * 1024);
        content.Headers.ContentType = new MediaTypeHeaderValue(MimeFor(file.Extension));
        content.Headers.ContentLength = file.Length;
        // The upload goes through _upload, which has no timeout.
        using var response = await _upload.PostAsync(endpoint, content, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body);
        using var document = JsonDocument.Parse(body);
        // The server's hash is compared only when it returns file.sha256 with a non-blank value;
        // otherwise the upload is accepted unchecked.
        if (document.RootElement.TryGetProperty("file", out var uploaded) &&
            uploaded.TryGetProperty("sha256", out var remoteSha))
        {
            var remote = (remoteSha.GetString() ?? "").ToLowerInvariant();
            if (!string.IsNullOrWhiteSpace(remote) && !string.Equals(remote, sha256, StringComparison.Ordinal))
                throw new InvalidDataException("Integrity check failed after upload");
        }
    }

    public async Task EndAsync(RelaySession session, CancellationToken cancellationToken = default)
    {
        var endpoint = Endpoint("end") + "&session=" + Uri.EscapeDataString(session.Id) +
                       "&token=" + Uri.EscapeDataString(session.Token);
        // Only transport errors and cancellation surface here, because the response status is not
        // inspected.
        using var response = await _http.PostAsync(endpoint, new ByteArrayContent(Array.Empty<byte>()), cancellationToken);
    }

    private static RelaySession ParseSession(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // URLs fall back in a chain. "short_url" replaces "url" as the share URL, and both
        // "qr_url" and "share_url" fall back to that share URL. A response with only "url"
        // therefore yields three equal URLs.
        var url = root.TryGetProperty("url", out var rawUrl) ? rawUrl.GetString() ?? "" : "";
        var shareUrl = root.TryGetProperty("short_url", out var shortUrl) ? shortUrl.GetString() ?? url : url;
        var qrUrl = root.TryGetProperty("qr_url", out var directQr) ? directQr.GetString() ?? shareUrl : shareUrl;
        var canonicalUrl = root.TryGetProperty("share_url", out var canonicalJoinUrl)
            ? canonicalJoinUrl.GetString() ?? shareUrl
            : shareUrl;
        // Without "expires_at", the session is given 45 minutes from now.
        var expiresAt = root.TryGetProperty("expires_at", out var expires)
            ? DateTimeOffset.FromUnixTimeSeconds(expires.GetInt64())
            : DateTimeOffset.UtcNow.AddMinutes(45);
        // The "session" and "token" properties are required, since every later call sends them. A
        // missing property throws KeyNotFoundException, and a null value throws
        // InvalidDataException.
        return new RelaySession(
            root.GetProperty("session").GetString() ?? throw new InvalidDataException("Relay response has no session"),
            root.GetProperty("token").GetString() ?? throw new InvalidDataException("Relay response has no token"),
            shareUrl,
            qrUrl,
            canonicalUrl,
            root.TryGetProperty("code", out var code) ? code.GetString() ?? "" : "",
            root.TryGetProperty("pin", out var pin) ? pin.GetString() ?? "" : "",
            expiresAt);
    }

    /// <summary>
    /// Reads the file in 128 KB chunks and returns 64 lowercase hex characters, the form
    /// UploadAsync sends and compares.
    /// </summary>
    internal static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, useAsync: true);
        var buffer = new byte[128 * 1024];
        int read;
        while ((read = await stream.ReadAsync(buffer, cancellationToken)) > 0)
            digest.AppendData(buffer, 0, read);
        return Convert.ToHexString(digest.GetHashAndReset()).ToLowerInvariant();
    }

    private static string UniquePath(string directory, string fileName)
    {
        var path = Path.Combine(directory, fileName);
        // A name counts as taken if either the file or its ".transferly-part" file exists. This
        // keeps two downloads from picking the same temporary file.
        if (!File.Exists(path) && !File.Exists(path + ".transferly-part")) return path;
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        // Tries "name (2).ext" up to "name (9999).ext". For example, if "report.pdf" is taken, the
        // next try is "report (2).pdf". After 9,998 taken names, a GUID in 32-hex-digit form is
        // appended instead.
        for (int i = 2; i < 10_000; i++)
        {
            path = Path.Combine(directory, $"{stem} ({i}){ext}");
            if (!File.Exists(path) && !File.Exists(path + ".transferly-part")) return path;
        }
        return Path.Combine(directory, $"{stem}-{Guid.NewGuid():N}{ext}");
    }

    /// <summary>
    /// Every request uses one URL with the operation in the "action" query parameter. Callers
    /// append further parameters with '&amp;'. TRANSFERLY_RELAY_URL, when set, replaces BaseUrl.
    /// </summary>
    private static string Endpoint(string action) =>
        (Environment.GetEnvironmentVariable("TRANSFERLY_RELAY_URL") ?? BaseUrl).TrimEnd('/') + "/?action=" + Uri.EscapeDataString(action);

    /// <summary>
    /// Returns on a 2xx status. Otherwise, 410 and 413 become fixed InvalidOperationException
    /// messages, and every other status becomes an HttpRequestException. That exception uses the
    /// JSON "error" string when present and the raw body otherwise.
    /// </summary>
    private static void EnsureSuccess(HttpResponseMessage response, string body)
    {
        if (response.IsSuccessStatusCode) return;
        var message = body;
        try
        {
            // A body that is not JSON, or an "error" value that is not a string, throws here. The
            // catch then keeps the raw body as the message.
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("error", out var error)) message = error.GetString() ?? body;
        }
        catch { }
        if (response.StatusCode == System.Net.HttpStatusCode.Gone) throw new InvalidOperationException("Session expired");
        if (response.StatusCode == System.Net.HttpStatusCode.RequestEntityTooLarge)
            throw new InvalidOperationException("File or session is too large for Internet Relay");
        throw new HttpRequestException($"Relay HTTP {(int)response.StatusCode}: {message}");
    }

    /// <summary>
    /// Matching ignores case and expects the leading dot, so ".JPG" gives image/jpeg. An empty or
    /// unlisted extension gives application/octet-stream.
    /// </summary>
    internal static string MimeFor(string extension) => extension.ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".mp4" => "video/mp4",
        ".mp3" => "audio/mpeg",
        ".pdf" => "application/pdf",
        ".txt" => "text/plain",
        ".json" => "application/json",
        ".zip" => "application/zip",
        _ => "application/octet-stream"
    };

    /// <summary>
    /// Disposing ends all in-flight requests on both clients.
    /// </summary>
    public void Dispose()
    {
        _http.Dispose();
        _upload.Dispose();
    }
}

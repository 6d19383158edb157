/*
 * Holds the data shapes for nearby peers, incoming transfers and relay sessions, plus the framing
 * and cryptography helpers of the direct protocol. NearbyWire moves length-prefixed JSON messages
 * over a stream. NearbyCrypto signs and verifies challenges, wraps AES session keys with the
 * receiver's RSA key and seals payloads with AES-GCM, opening keys through DeviceIdentityStore.
 * Remembered peers are turned back into NearbyPeer values through RecentPeer.AsNearby. An
 * IncomingTransferRequest lets a receiver hand an accept or decline decision back to the code
 * awaiting it.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace Transferly;

/// <summary>
/// Carries this device's RSA key pair as base64 along with its fingerprint; NearbyCrypto passes it
/// to DeviceIdentityStore.OpenPrivate whenever it signs or unwraps a session key.
/// </summary>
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

    /// <summary>
    /// Identifies a peer by its uppercased fingerprint, or by its lowercased rendezvous token when
    /// there is no fingerprint, so differences in casing map to the same key; for example,
    /// fingerprint "ab12" gives "id:AB12".
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Key => string.IsNullOrWhiteSpace(Fingerprint) ? "bt:" + RendezvousToken.ToLowerInvariant() : "id:" + Fingerprint.ToUpperInvariant();

    /// <summary>
    /// A direct route needs all three of an IP, a positive port and a public key, because the key
    /// is required to wrap the session key.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasDirectWifi => !string.IsNullOrWhiteSpace(Ip) && Port > 0 && !string.IsNullOrWhiteSpace(PublicKeyBase64);

    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasInternetRendezvous => !string.IsNullOrWhiteSpace(RendezvousToken);

    [System.Text.Json.Serialization.JsonIgnore]
    public string RouteLabel
    {
        get
        {
            // When a peer has both a direct route and a rendezvous token, the direct Wi-Fi label
            // is the one shown.
            if (HasDirectWifi) return "Direct Wi-Fi";
            if (HasInternetRendezvous) return "Bluetooth nearby";
            return "Nearby";
        }
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayMeta => string.IsNullOrWhiteSpace(AppVersion)
        ? $"{Platform} - {RouteLabel}"
        : $"{Platform} - Transferly {AppVersion} - {RouteLabel}";

    /// <summary>
    /// A 20-character fingerprint shows as its first 12 characters followed by an ellipsis;
    /// fingerprints of 12 characters or fewer are shown whole.
    /// </summary>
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
    /// Trusted and LastTransfer are dropped and ProtocolVersion is fixed at 3. No rendezvous token
    /// or Bluetooth address is copied, so the resulting route label is Direct Wi-Fi only when IP,
    /// port and key were all stored.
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
    /// Continuations run asynchronously, so the caller of Accept or Decline does not run the
    /// waiting transfer code inline on its own thread.
    /// </summary>
    private readonly TaskCompletionSource<bool> _decision = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public required NearbyPeer Sender { get; init; }
    public required string Kind { get; init; }
    public required IReadOnlyList<IncomingFileInfo> Files { get; init; }
    public string? Text { get; init; }
    public long TotalBytes { get; init; }
    public bool AutoAccepted { get; init; }

    /// <summary>
    /// TrySetResult means the first decision wins, and later Accept or Decline calls are ignored.
    /// </summary>
    public void Accept() => _decision.TrySetResult(true);
    public void Decline() => _decision.TrySetResult(false);

    /// <summary>
    /// An auto-accepted request returns true without waiting. Otherwise it waits up to 60 seconds,
    /// and a timeout, a cancellation or any other exception all turn into false. The registration
    /// also cancels the decision, so an Accept that arrives after cancellation has no effect.
    /// </summary>
    public async Task<bool> WaitForDecisionAsync(CancellationToken cancellationToken)
    {
        if (AutoAccepted) return true;
        using var registration = cancellationToken.Register(() => _decision.TrySetCanceled(cancellationToken));
        try { return await _decision.Task.WaitAsync(TimeSpan.FromSeconds(60), cancellationToken); }
        catch { return false; }
    }
}

public sealed record TransferProgress(string Direction, string PeerAlias, string CurrentName, int FileIndex, int FileCount, long TransferredBytes, long TotalBytes)
{
    /// <summary>
    /// For example, 50 of 200 bytes gives 0.25. A zero total gives 0, and overshoot is clamped to
    /// 1.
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

public sealed record ReceivedFileResult(string Name, long Size, string LocalPath);

public sealed record RelaySession(
    string Id,
    string Token,
    string ShareUrl,
    string QrUrl,
    string CanonicalUrl,
    string Code,
    string Pin,
    DateTimeOffset ExpiresAt);

/// <summary>
/// One frame of the direct protocol is a 4-byte big-endian length followed by that many bytes of
/// UTF-8 JSON. A "chunk" frame is followed by its raw ciphertext.
/// </summary>
internal static class NearbyWire
{
    /// <summary>
    /// Caps a frame's JSON body at 4 MiB, so a corrupt header is rejected before a large buffer is
    /// allocated.
    /// </summary>
    private const int MaxFrameBytes = 4 * 1024 * 1024;

    public static async Task WriteFrameAsync(Stream stream, object payload, CancellationToken cancellationToken)
    {
        // Header and body go out in a single write followed by a flush; a 10-byte JSON body is
        // sent as 00 00 00 0A and then the 10 bytes.
        var json = JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions.Web);
        var frame = new byte[4 + json.Length];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(frame, json.Length);
        json.CopyTo(frame, 4);
        await stream.WriteAsync(frame, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// On this path, end of stream at any point throws, including before the first byte.
    /// </summary>
    public static async Task<JsonDocument> ReadFrameAsync(Stream stream, CancellationToken cancellationToken)
        => await ReadFrameAsync(stream, initial: false, cancellationToken) ?? throw new EndOfStreamException();

    /// <summary>
    /// Returns null when the peer closes the connection before sending any byte.
    /// </summary>
    public static Task<JsonDocument?> ReadInitialFrameAsync(Stream stream, CancellationToken cancellationToken)
        => ReadFrameAsync(stream, initial: true, cancellationToken);

    /// <summary>
    /// ReadExactlyAsync throws EndOfStreamException if the stream ends before the buffer is full.
    /// </summary>
    public static async Task ReadExactAsync(Stream stream, Memory<byte> buffer, CancellationToken cancellationToken)
        => await stream.ReadExactlyAsync(buffer, cancellationToken);

    private static async Task<JsonDocument?> ReadFrameAsync(Stream stream, bool initial, CancellationToken cancellationToken)
    {
        var header = new byte[4];
        // The first read may return between one and three header bytes, and the remainder is then
        // read starting at that offset. A zero return means the peer closed the connection
        // cleanly.
        var first = await stream.ReadAsync(header, cancellationToken);
        if (first == 0)
        {
            if (initial) return null;
            throw new EndOfStreamException();
        }
        await ReadExactAsync(stream, header.AsMemory(first), cancellationToken);
        var length = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header);
        // For example, a header of 00 00 01 00 announces a 256-byte body, while zero, negative or
        // oversized lengths throw.
        if (length is <= 0 or > MaxFrameBytes) throw new InvalidDataException("Invalid Nearby frame length");
        var body = new byte[length];
        await ReadExactAsync(stream, body, cancellationToken);
        // The caller owns the returned JsonDocument and must dispose it.
        return JsonDocument.Parse(body);
    }
}

/// <summary>
/// Signatures are RSA SHA-256 with PSS padding, session keys are wrapped with RSA-OAEP SHA-256,
/// and payloads are sealed with AES-256-GCM under a 12-byte IV with the 16-byte tag appended.
/// </summary>
internal static class NearbyCrypto
{
    private const int TagBytes = 16;

    public static byte[] NewChallenge() => RandomNumberGenerator.GetBytes(32);

    public static byte[] Sign(DeviceIdentity identity, byte[] payload)
    {
        // A fresh RSA object is opened for each call and disposed afterwards, so no key object
        // stays alive between operations.
        using var rsa = DeviceIdentityStore.OpenPrivate(identity);
        return rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
    }

    /// <summary>
    /// A malformed key or signature yields false rather than an exception.
    /// </summary>
    public static bool VerifySignature(string publicKeyBase64, byte[] payload, byte[] signature)
    {
        try
        {
            using var rsa = DeviceIdentityStore.OpenPublic(publicKeyBase64);
            return rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        }
        catch { return false; }
    }

    /// <summary>
    /// Both fingerprints are uppercased so the signer and the verifier build identical bytes
    /// whatever casing they hold.
    /// </summary>
    public static byte[] ReceiverProofPayload(string challenge, string senderFingerprint, string receiverFingerprint)
        => Payload("transferly-nearby-receiver-proof", challenge, senderFingerprint.ToUpperInvariant(), receiverFingerprint.ToUpperInvariant());

    public static byte[] RequestSignaturePayload(string challenge, string receiverFingerprint, string encryptedKey, string manifestIv, string manifest)
        => Payload("transferly-nearby-request", challenge, receiverFingerprint.ToUpperInvariant(), encryptedKey, manifestIv, manifest);

    /// <summary>
    /// The expiry is written as Unix seconds with the invariant culture, so the signed text is the
    /// same under every locale; the token is lowercased, matching the form used in NearbyPeer.Key.
    /// </summary>
    public static byte[] BluetoothOfferProofPayload(string offerId, string targetToken, string challenge, DateTimeOffset expiresAt)
        => Payload("transferly-bluetooth-offer-proof", offerId, targetToken.ToLowerInvariant(), challenge, expiresAt.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture));

    public static byte[] EncryptSessionKey(string publicKeyBase64, byte[] sessionKey)
    {
        using var rsa = DeviceIdentityStore.OpenPublic(publicKeyBase64);
        return rsa.Encrypt(sessionKey, RSAEncryptionPadding.OaepSHA256);
    }

    public static byte[] DecryptSessionKey(DeviceIdentity identity, byte[] encryptedKey)
    {
        using var rsa = DeviceIdentityStore.OpenPrivate(identity);
        return rsa.Decrypt(encryptedKey, RSAEncryptionPadding.OaepSHA256);
    }

    /// <summary>
    /// The output is the ciphertext with the 16-byte tag appended, so a 100-byte plaintext becomes
    /// 116 bytes.
    /// </summary>
    public static byte[] Encrypt(byte[] key, byte[] iv, byte[] plain)
    {
        var cipher = new byte[plain.Length + TagBytes];
        using var aes = new AesGcm(key, TagBytes);
        aes.Encrypt(iv, plain, cipher.AsSpan(0, plain.Length), cipher.AsSpan(plain.Length));
        return cipher;
    }

    /// <summary>
    /// The last 16 bytes are treated as the tag; if the tag does not match, AesGcm throws instead
    /// of returning plaintext.
    /// </summary>
    public static byte[] Decrypt(byte[] key, byte[] iv, byte[] cipher)
    {
        if (cipher.Length < TagBytes) throw new CryptographicException("Encrypted payload is too short");
        var plain = new byte[cipher.Length - TagBytes];
        using var aes = new AesGcm(key, TagBytes);
        aes.Decrypt(iv, cipher.AsSpan(0, plain.Length), cipher.AsSpan(plain.Length), plain);
        return plain;
    }

    /// <summary>
    /// Each field is placed on its own line after the label, for example the label, a newline, the
    /// challenge and so on, giving each signed purpose a distinct prefix.
    /// </summary>
    private static byte[] Payload(string label, params string[] fields)
        => System.Text.Encoding.UTF8.GetBytes(label + "\n" + string.Join("\n", fields));
}

namespace Transferly;

/// <summary>
/// Offer fields are positional and immutable; ExpiresAt bounds how long the QrUrl and Challenge are
/// usable.
/// </summary>
public sealed record BluetoothRelayOffer(
    string Id,
    string TargetToken,
    string QrUrl,
    string Challenge,
    string Status,
    string SenderAlias,
    string SenderPlatform,
    int FileCount,
    long TotalBytes,
    DateTimeOffset ExpiresAt);

public sealed record BluetoothPresence(
    string Alias,
    string Platform,
    string AppVersion,
    DateTimeOffset ExpiresAt);

/// <summary>
/// Receiver key, fingerprint and signature arrive together as base64 strings with the challenge
/// they answer.
/// </summary>
public sealed record BluetoothOfferStatus(
    string Status,
    DateTimeOffset ExpiresAt,
    string Challenge,
    string ReceiverFingerprint,
    string ReceiverPublicKeyBase64,
    string ReceiverSignatureBase64);

/// <summary>
/// The sender's handle on an offer: ReplyToken authorizes its status and authorize calls, and the
/// receiver signs Challenge with ExpiresAt.
/// </summary>
public sealed record BluetoothOfferTicket(
    string OfferId,
    string ReplyToken,
    DateTimeOffset ExpiresAt,
    string Challenge);

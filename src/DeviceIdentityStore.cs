/*
 * Gives the device a lasting RSA identity: a random device id plus a 2048-bit key pair, stored as
 * Base64 in a JSON file under local application data and reused on later runs. LoadOrCreate is the
 * entry point. The Open methods turn stored Base64 back into RSA objects, which the caller must
 * dispose. Fingerprint and VerifyPublicKey check a peer's public key against its SHA-256 hash.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Transferly;

public static class DeviceIdentityStore
{
    private static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Transferly");
    private static readonly string IdentityPath = Path.Combine(Root, "identity.json");

    public static DeviceIdentity LoadOrCreate()
    {
        Directory.CreateDirectory(Root);
        if (File.Exists(IdentityPath))
        {
            try
            {
                // A null result, an unreadable file or a public key that fails to import all fall
                // through to creating a new identity, which overwrites the file with a new id and
                // new keys.
                var stored = JsonSerializer.Deserialize<StoredIdentity>(File.ReadAllText(IdentityPath));
                if (stored != null)
                {
                    using var rsa = RSA.Create();
                    // The key is imported only to prove it parses; the private key is not checked
                    // here.
                    rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(stored.PublicKey), out _);
                    return new DeviceIdentity(stored.DeviceId, stored.PublicKey, stored.PrivateKey,
                        Fingerprint(Convert.FromBase64String(stored.PublicKey)));
                }
            }
            catch { }
        }
        using var rsaNew = RSA.Create(2048);
        var publicKey = Convert.ToBase64String(rsaNew.ExportSubjectPublicKeyInfo());
        var privateKey = Convert.ToBase64String(rsaNew.ExportPkcs8PrivateKey());
        var identity = new DeviceIdentity(Guid.NewGuid().ToString(), publicKey, privateKey,
            Fingerprint(Convert.FromBase64String(publicKey)));
        File.WriteAllText(IdentityPath,
            JsonSerializer.Serialize(new StoredIdentity(identity.DeviceId, publicKey, privateKey), JsonOptions.Pretty));
        return identity;
    }

    public static RSA OpenPrivate(DeviceIdentity identity)
    {
        var rsa = RSA.Create();
        rsa.ImportPkcs8PrivateKey(Convert.FromBase64String(identity.PrivateKeyBase64), out _);
        return rsa;
    }

    public static RSA OpenPublic(string base64)
    {
        var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(base64), out _);
        return rsa;
    }

    /// <summary>
    /// The fingerprint is the upper-case hex of the SHA-256 of the SubjectPublicKeyInfo bytes, 64
    /// characters long. VerifyPublicKey compares it case-insensitively and returns false on bad
    /// Base64.
    /// </summary>
    public static string Fingerprint(byte[] publicKey) => Convert.ToHexString(SHA256.HashData(publicKey));
    public static bool VerifyPublicKey(string publicKeyBase64, string fingerprint)
    {
        try { return string.Equals(Fingerprint(Convert.FromBase64String(publicKeyBase64)), fingerprint, StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    private sealed record StoredIdentity(string DeviceId, string PublicKey, string PrivateKey);
}

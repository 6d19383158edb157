/*
 * Exercises the stores kept under the temporary LocalApplicationData. The recent-device list keeps
 * trust and the last transfer, and can forget a device. The transfer history is keyed by entry id
 * and listed newest first. The device identity file is read back on later loads and replaced when
 * it cannot be read. It also checks that RelayClient turns down malformed codes, access codes and
 * links with ArgumentException.
 */
using System.Text.Json;
using Xunit;

// Every store shares one file per kind under the test folder, and the settings are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Transferly.Tests;

public class CoreStoreTests
{
    /// <summary>
    /// Builds a peer that takes its fingerprint and key from the identity, so the stores, which are
    /// keyed by fingerprint, find it again; only the alias varies.
    /// </summary>
    private static NearbyPeer Peer(DeviceIdentity identity, string alias = "Desk") => new()
    {
        DeviceId = identity.DeviceId,
        Alias = alias,
        Platform = "Windows",
        Ip = "127.0.0.1",
        Fingerprint = identity.Fingerprint,
        PublicKeyBase64 = identity.PublicKeyBase64,
    };

    [Fact]
    public void RecentDevicesKeepTrustAndLastTransferAndForget()
    {
        var store = new RecentPeerStore();
        var identity = TestEnvironment.OtherIdentity();
        // An entry stored without a fingerprint is passed over, as Load passes it over.
        File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Transferly", "recent-devices.json"),
            """[{"alias":"Old","fingerprint":null,"publicKeyBase64":"AA=="}]""");
        Assert.False(store.IsTrusted(identity.Fingerprint));
        // A device that has not been seen yet cannot be trusted, so the fingerprint is still
        // untrusted after this call.
        store.SetTrusted(identity.Fingerprint, true);
        Assert.False(store.IsTrusted(identity.Fingerprint));

        // Adds the device, and because transferred is set, also stamps its last transfer time.
        store.MarkSeen(Peer(identity), transferred: true);
        // The lowercase form of the fingerprint is enough to reach the entry that was just marked
        // seen.
        store.SetTrusted(identity.Fingerprint.ToLowerInvariant(), true);
        // A second MarkSeen without transferred renames the device, but the asserts below show
        // that it keeps the trust and the earlier last transfer time.
        store.MarkSeen(Peer(identity, "Desk renamed"));

        // Single with a predicate also proves that the second MarkSeen added no duplicate entry
        // for the same fingerprint.
        var kept = Assert.Single(store.Load(), x => x.Fingerprint == identity.Fingerprint);
        Assert.Equal("Desk renamed", kept.Alias);
        Assert.True(kept.Trusted);
        Assert.NotNull(kept.LastTransfer);
        Assert.True(store.IsTrusted(identity.Fingerprint));

        // Forgetting a device removes its entry and its trust together.
        store.Forget(identity.Fingerprint);
        Assert.DoesNotContain(store.Load(), x => x.Fingerprint == identity.Fingerprint);
        Assert.False(store.IsTrusted(identity.Fingerprint));
    }

    [Fact]
    public void TransferHistoryUpsertsByIdListsNewestFirstAndClears()
    {
        var store = new TransferHistoryStore();
        // The history file is shared by the whole run, so it is emptied first.
        store.Clear();
        var older = new TransferHistoryEntry { Timestamp = DateTimeOffset.UtcNow.AddMinutes(-5), Name = "a.txt", Direction = "Sent" };
        var newer = new TransferHistoryEntry { Timestamp = DateTimeOffset.UtcNow, Name = "b.txt", Direction = "Received" };
        // Each new entry gets its own Id, and Add uses that Id as the key.
        Assert.NotEqual(older.Id, newer.Id);
        store.Add(newer);
        store.Add(older);
        // The entries were added newer first, then older, yet they are listed by timestamp with
        // the newest first.
        Assert.Equal(new[] { "b.txt", "a.txt" }, store.Load().Select(x => x.Name));

        older.Name = "a (renamed).txt";
        // Adding the same Id again replaces the entry in place rather than adding a third one.
        store.Add(older);
        Assert.Equal(new[] { "b.txt", "a (renamed).txt" }, store.Load().Select(x => x.Name));

        store.Clear();
        Assert.Empty(store.Load());
    }

    [Fact]
    public void IdentityIsLoadedAgainAndAnUnreadableFileIsReplaced()
    {
        // The first call may create and store an identity, and the second must read back an equal
        // one.
        var first = DeviceIdentityStore.LoadOrCreate();
        var again = DeviceIdentityStore.LoadOrCreate();
        Assert.Equal(first, again);
        Assert.Equal(64, first.Fingerprint.Length);

        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Transferly", "identity.json");
        Assert.StartsWith(TestEnvironment.Home, path);
        // The file has the right shape but a public key that is not Base64, so LoadOrCreate builds
        // a new identity instead of throwing.
        File.WriteAllText(path, JsonSerializer.Serialize(new { DeviceId = "x", PublicKey = "not base64", PrivateKey = "" }));
        var fresh = DeviceIdentityStore.LoadOrCreate();
        Assert.NotEqual(first.Fingerprint, fresh.Fingerprint);
        // The new key must prove the new fingerprint, and the replacement is the identity stored
        // for later loads.
        Assert.True(DeviceIdentityStore.VerifyPublicKey(fresh.PublicKeyBase64, fresh.Fingerprint));
        Assert.Equal(fresh, DeviceIdentityStore.LoadOrCreate());
    }

    /// <summary>
    /// Cases: a five-character transfer id, a five-digit access code, and an id that is seven
    /// characters long once its dashes are gone.
    /// </summary>
    [Theory]
    [InlineData("AB12C", "123456")]
    [InlineData("AB12CD", "12345")]
    [InlineData("AB-12-CD-9", "123456")]
    public async Task JoinRefusesAMalformedTransferIdOrAccessCode(string code, string pin)
    {
        using var relay = new RelayClient();
        await Assert.ThrowsAsync<ArgumentException>(() => relay.JoinAsync(code, pin));
    }

    /// <summary>
    /// Cases: text that is not a link, a link with a six-character code but no auth parameter, and
    /// a link with auth but a five-character code.
    /// </summary>
    [Theory]
    [InlineData("not a link")]
    [InlineData("http://127.0.0.1:9/j/AB12CD")]
    [InlineData("http://127.0.0.1:9/j/AB12C?auth=secret")]
    public async Task JoinByQrRefusesALinkWithoutCodeOrAuth(string link)
    {
        using var relay = new RelayClient();
        await Assert.ThrowsAsync<ArgumentException>(() => relay.JoinByQrAsync(link));
    }
}

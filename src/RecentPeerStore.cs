/*
 * Keeps a JSON list of recently seen peers, keyed by public-key fingerprint compared
 * case-insensitively, in the same local application data folder as the identity file. Every public
 * method takes the same lock and reads the whole file, and the methods that change it rewrite the
 * file. Entries without a fingerprint or key are dropped on read, so any write also removes them
 * from disk. Trust is a flag on an entry, so a peer must first be recorded by MarkSeen before
 * SetTrusted can mark it.
 */
using System.IO;

namespace Transferly;

public sealed class RecentPeerStore
{
    private readonly string _path;
    private readonly object _gate = new();
    public RecentPeerStore()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Transferly");
        Directory.CreateDirectory(root);
        _path = Path.Combine(root, "recent-devices.json");
    }
    public IReadOnlyList<RecentPeer> Load()
    {
        lock (_gate)
        {
            if (!File.Exists(_path)) return Array.Empty<RecentPeer>();
            try
            {
                var peers = System.Text.Json.JsonSerializer.Deserialize<List<RecentPeer>>(File.ReadAllText(_path), JsonOptions.Web) ?? new();
                // Most recent activity comes first: the last transfer time when there is one,
                // otherwise the last-seen time.
                return peers.Where(x => !string.IsNullOrWhiteSpace(x.Fingerprint) && !string.IsNullOrWhiteSpace(x.PublicKeyBase64))
                    .OrderByDescending(x => x.LastTransfer ?? x.LastSeen).ToList();
            }
            catch { return Array.Empty<RecentPeer>(); }
        }
    }
    public void MarkSeen(NearbyPeer peer, bool transferred = false)
    {
        lock (_gate)
        {
            var list = LoadUnlocked().ToList();
            // This is captured before removal so the new entry keeps the old trust flag and last
            // transfer time. All duplicates for the fingerprint are then removed.
            var existing = list.FirstOrDefault(x => x.Fingerprint.Equals(peer.Fingerprint, StringComparison.OrdinalIgnoreCase));
            list.RemoveAll(x => x.Fingerprint.Equals(peer.Fingerprint, StringComparison.OrdinalIgnoreCase));
            list.Insert(0, new RecentPeer
            {
                DeviceId = peer.DeviceId,
                Alias = peer.Alias,
                Platform = peer.Platform,
                AppVersion = peer.AppVersion,
                Ip = peer.Ip,
                Port = peer.Port,
                Fingerprint = peer.Fingerprint,
                PublicKeyBase64 = peer.PublicKeyBase64,
                LastSeen = DateTimeOffset.UtcNow,
                LastTransfer = transferred ? DateTimeOffset.UtcNow : existing?.LastTransfer,
                Trusted = existing?.Trusted == true
            });
            // Keeps the first 50 in stored order. Since each seen peer goes to the front, the
            // peers seen longest ago are cut.
            SaveUnlocked(list.Take(50));
        }
    }
    public bool IsTrusted(string fingerprint)
    {
        lock (_gate) return LoadUnlocked().Any(x => x.Trusted && x.Fingerprint.Equals(fingerprint, StringComparison.OrdinalIgnoreCase));
    }
    public void SetTrusted(string fingerprint, bool value)
    {
        lock (_gate)
        {
            var list = LoadUnlocked().ToList();
            // A fingerprint not in the list changes nothing, but the file is still rewritten.
            foreach (var item in list.Where(x => x.Fingerprint.Equals(fingerprint, StringComparison.OrdinalIgnoreCase))) item.Trusted = value;
            SaveUnlocked(list);
        }
    }
    public void Forget(string fingerprint)
    {
        lock (_gate) SaveUnlocked(LoadUnlocked().Where(x => !x.Fingerprint.Equals(fingerprint, StringComparison.OrdinalIgnoreCase)));
    }
    private IReadOnlyList<RecentPeer> LoadUnlocked()
    {
        // A missing or unreadable file reads as empty, so the next save replaces its contents.
        // Entries lacking a fingerprint or key are dropped, as in Load.
        if (!File.Exists(_path)) return Array.Empty<RecentPeer>();
        try
        {
            return (System.Text.Json.JsonSerializer.Deserialize<List<RecentPeer>>(File.ReadAllText(_path), JsonOptions.Web) ?? new())
                .Where(x => !string.IsNullOrWhiteSpace(x.Fingerprint) && !string.IsNullOrWhiteSpace(x.PublicKeyBase64)).ToList();
        }
        catch { return Array.Empty<RecentPeer>(); }
    }
    private void SaveUnlocked(IEnumerable<RecentPeer> peers) => File.WriteAllText(_path, System.Text.Json.JsonSerializer.Serialize(peers, JsonOptions.Pretty));
}

/*
 * Keeps a history of transfers as a JSON array in local application data, capped at 500 entries.
 * Add replaces any entry with the same Id and puts the new one first. Load returns entries newest
 * first by Timestamp and treats any failure as an empty history.
 */
using System.IO;
using System.Text.Json;

namespace Transferly;

public sealed class TransferHistoryStore
{
    private readonly string _path;
    private readonly object _gate = new();

    public TransferHistoryStore()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Transferly");
        Directory.CreateDirectory(root);
        _path = Path.Combine(root, "transfer-history.json");
    }

    public IReadOnlyList<TransferHistoryEntry> Load()
    {
        lock (_gate)
        {
            try
            {
                if (!File.Exists(_path)) return Array.Empty<TransferHistoryEntry>();
                var json = File.ReadAllText(_path);
                // Sorting happens only here; the file itself stays in insertion order, with the
                // newest Add first.
                return (JsonSerializer.Deserialize<List<TransferHistoryEntry>>(json, JsonOptions.Web) ?? new())
                    .OrderByDescending(item => item.Timestamp)
                    .Take(500)
                    .ToList();
            }
            catch
            {
                return Array.Empty<TransferHistoryEntry>();
            }
        }
    }

    public void Add(TransferHistoryEntry entry)
    {
        lock (_gate)
        {
            var items = LoadUnlocked()
                .Where(item => item.Id != entry.Id)
                .ToList();
            items.Insert(0, entry);
            // Trimming uses insertion order, so past 500 the entries added longest ago are
            // dropped.
            SaveUnlocked(items.Take(500));
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            // Errors while deleting are ignored, so Clear can leave the history in place.
            try { if (File.Exists(_path)) File.Delete(_path); }
            catch { }
        }
    }

    private List<TransferHistoryEntry> LoadUnlocked()
    {
        try
        {
            if (!File.Exists(_path)) return new();
            // A corrupt file yields an empty list, so the next Add overwrites it. A file that
            // cannot be read throws, so Add keeps the history instead of replacing it.
            return JsonSerializer.Deserialize<List<TransferHistoryEntry>>(File.ReadAllText(_path), JsonOptions.Web) ?? new();
        }
        catch (JsonException)
        {
            return new();
        }
    }

    private void SaveUnlocked(IEnumerable<TransferHistoryEntry> items)
    {
        var json = JsonSerializer.Serialize(items, JsonOptions.Web);
        // Writing to a temporary file and then moving it over the real one means a failed write
        // leaves the previous history intact.
        var tempPath = _path + ".tmp";
        File.WriteAllText(tempPath, json);
        File.Move(tempPath, _path, true);
    }
}

public sealed class TransferHistoryEntry
{
    /// <summary>
    /// New entries get a 32-character hex id without hyphens, which Add uses to replace an earlier
    /// entry with the same Id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset Timestamp { get; set; }
    public string Name { get; set; } = "";
    public string Direction { get; set; } = "";
    public string Peer { get; set; } = "";
    public long Size { get; set; }
    public string LocalPath { get; set; } = "";
    public string Route { get; set; } = "";
}

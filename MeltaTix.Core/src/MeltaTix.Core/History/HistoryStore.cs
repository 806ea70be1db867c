using System.Text.Json;
using MeltaTix.Core.Infrastructure;
using Rigel.Shared;

namespace MeltaTix.Core.History;

/// <summary>One finished snap job as the History page lists it.</summary>
public sealed class HistoryEntry
{
    /// <summary>
    /// The "N" form is 32 hex digits with no dashes. It also names the entry's PNG file.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Local time; Snapshot sorts newest first by it.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public string ActionLabel { get; set; } = string.Empty;
    public string Engine { get; set; } = string.Empty;
    public long DurationMs { get; set; }
    public bool Failed { get; set; }

    /// <summary>The result, or the error of a failed job.</summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>The snap's PNG file name in the images folder; empty when none was kept.</summary>
    public string Image { get; set; } = string.Empty;
}

/// <summary>
/// The history of snap jobs, kept in the data folder (an index file and one PNG per snap) so it
/// survives a restart. Jobs are added from the queue's thread while the page reads, so every
/// access is locked.
/// </summary>
public sealed class HistoryStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly object _lock = new();
    private readonly string _index;
    private readonly string _images;
    private readonly List<HistoryEntry> _entries;

    public HistoryStore(AppPaths paths)
    {
        var folder = Path.Combine(paths.Root, "history");
        _images = Path.Combine(folder, "images");
        _index = Path.Combine(folder, "history.json");
        Directory.CreateDirectory(_images);
        // A missing or unreadable index starts the history empty. Image files already on disk are
        // left in place.
        _entries = Read();
    }

    /// <summary>Raised after any change, on the thread that made it.</summary>
    public event Action? Changed;

    /// <summary>Adds an entry, with the snap's PNG when there is one.</summary>
    public void Add(HistoryEntry entry, byte[]? png)
    {
        lock (_lock)
        {
            if (png is { Length: > 0 })
            {
                entry.Image = entry.Id + ".png";
                // The PNG is written before the index, so a saved index never names an image that
                // was not written.
                File.WriteAllBytes(Path.Combine(_images, entry.Image), png);
            }
            _entries.Add(entry);
            Write();
        }
        // Raised after the lock is released, so handlers never run while holding it.
        Changed?.Invoke();
    }

    /// <summary>Every entry, newest first.</summary>
    public IReadOnlyList<HistoryEntry> Snapshot()
    {
        // A copy is returned, so the page can enumerate it while the queue adds jobs.
        lock (_lock) return _entries.OrderByDescending(e => e.Timestamp).ToList();
    }

    /// <summary>The entry's snap image, or null when it is gone.</summary>
    public string? ImagePath(HistoryEntry entry)
    {
        if (entry.Image.Length == 0) return null;
        var path = Path.Combine(_images, entry.Image);
        return File.Exists(path) ? path : null;
    }

    public void Remove(string id)
    {
        lock (_lock)
        {
            var entry = _entries.FirstOrDefault(e => e.Id == id);
            if (entry is null) return;
            _entries.Remove(entry);
            DeleteImage(entry);
            Write();
        }
        Changed?.Invoke();
    }

    /// <summary>Removes every entry and its image.</summary>
    public void Clear()
    {
        lock (_lock)
        {
            foreach (var entry in _entries) DeleteImage(entry);
            _entries.Clear();
            Write();
        }
        Changed?.Invoke();
    }

    private void DeleteImage(HistoryEntry entry)
    {
        // An image that is already gone is skipped.
        if (ImagePath(entry) is { } path) File.Delete(path);
    }

    private List<HistoryEntry> Read()
    {
        try
        {
            if (File.Exists(_index))
                return JsonSerializer.Deserialize<List<HistoryEntry>>(File.ReadAllText(_index), Json) ?? [];
        }
        catch (Exception error) when (error is JsonException or IOException)
        {
            Log.Warn("History could not be read; starting empty", error);
        }
        return [];
    }

    private void Write()
    {
        // Written to a temp file and moved over the index. A crash mid-write then leaves the old
        // index whole.
        File.WriteAllText(_index + ".tmp", JsonSerializer.Serialize(_entries, Json));
        File.Move(_index + ".tmp", _index, overwrite: true);
    }
}

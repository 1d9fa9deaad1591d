/*
 * Caches downscaled photo decodes by path and evicts least recently used entries once their total
 * bytes pass a budget. Load checks the cache under the lock, decodes outside it so other callers
 * are not blocked, then checks again before inserting. Each lease counts up a per-bitmap total. A
 * bitmap evicted while leased is parked in the evicted set, and Release disposes it when its count
 * reaches zero. The recency list, byte total and lease maps are only changed under _gate.
 */
using SkiaSharp;

namespace TalbeLor.Rendering;

/// <summary>
/// Bytes-capped LRU cache of preview-width (1000 px by default) decodes. Decodes are shared:
/// multiple spread slots referencing the same photo hold one bitmap. Thread-safe; Dispose
/// releases every bitmap.
/// </summary>
public sealed class PreviewPhotoCache : IPhotoImageSource, IDisposable
{
    private readonly record struct Entry(SKBitmap Bitmap, long Bytes);

    private readonly object _gate = new();
    /// <summary>
    /// Keys compare ignoring case, so two paths that differ only in case share one entry.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);
    private readonly LinkedList<string> _recency = new(); // Front = least recently used.
    private long _bytesHeld;
    /// <summary>Open leases per bitmap; an evicted bitmap that still has some is disposed when the last ends.</summary>
    private readonly Dictionary<SKBitmap, int> _leases = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<SKBitmap> _evicted = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// The default budget is 500 MiB times 9/10, which is 471,859,200 bytes.
    /// </summary>
    public PreviewPhotoCache(int decodeWidth = 1000, long budgetBytes = 500L * 1024 * 1024 * 9 / 10)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(decodeWidth, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(budgetBytes, 1);
        DecodeWidth = decodeWidth;
        BudgetBytes = budgetBytes;
    }

    public int DecodeWidth { get; }
    public long BudgetBytes { get; }
    public long BytesHeld { get { lock (_gate) return _bytesHeld; } }
    public int Count { get { lock (_gate) return _entries.Count; } }

    public PhotoImageLease Load(string path, SKColorSpace colorSpace)
    {
        lock (_gate)
        {
            if (_entries.TryGetValue(path, out var hit))
            {
                Touch(path);
                return Lease(hit.Bitmap);
            }
        }

        // Two callers asking for the same uncached path can both decode here; the second lock
        // block keeps only one result.
        SKBitmap? decoded = ImageOrientationLoader.LoadScaled(path, DecodeWidth, colorSpace);

        lock (_gate)
        {
            // Double check; someone may have raced us to the same decode.
            if (_entries.TryGetValue(path, out var hit))
            {
                decoded?.Dispose();
                Touch(path);
                return Lease(hit.Bitmap);
            }
            // Makes room before inserting. With a 100 MB budget, 95 MB held and a 10 MB decode, it
            // evicts until at most 90 MB is held. A decode larger than the whole budget gives a
            // negative limit, which empties the cache.
            EvictDownTo(BudgetBytes - (decoded?.ByteCount ?? 0));
            _entries[path] = new Entry(decoded!, decoded?.ByteCount ?? 0);
            _bytesHeld += decoded?.ByteCount ?? 0;
            Touch(path);
            return Lease(decoded);
        }
    }

    public bool Contains(string path)
    {
        lock (_gate) return _entries.ContainsKey(path);
    }

    /// <summary>Seeds the cache with an already-decoded bitmap. Takes ownership; an existing
    /// entry for the path keeps its bitmap and the offered one is disposed.</summary>
    public void Add(string path, SKBitmap bitmap)
    {
        lock (_gate)
        {
            if (_entries.ContainsKey(path))
            {
                bitmap?.Dispose();
                Touch(path);
                return;
            }
            EvictDownTo(BudgetBytes - (bitmap?.ByteCount ?? 0));
            _entries[path] = new Entry(bitmap!, bitmap?.ByteCount ?? 0);
            _bytesHeld += bitmap?.ByteCount ?? 0;
            Touch(path);
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            foreach (var entry in _entries.Values) entry.Bitmap?.Dispose();
            _entries.Clear();
            _recency.Clear();
            _bytesHeld = 0;
        }
    }

    public void Dispose() => Clear();

    private void EvictDownTo(long limit)
    {
        while (_bytesHeld > limit)
        {
            var node = _recency.First;
            if (node is null) break;
            string path = node.Value;
            _recency.RemoveFirst();
            if (_entries.Remove(path, out var entry))
            {
                _bytesHeld -= entry.Bytes;
                // A bitmap that is still leased can't be disposed yet, so Release disposes it
                // after its last lease ends.
                if (entry.Bitmap is { } bitmap && _leases.ContainsKey(bitmap)) _evicted.Add(bitmap);
                else entry.Bitmap?.Dispose();
            }
        }
    }

    private PhotoImageLease Lease(SKBitmap? bitmap)
    {
        // A missing decode gives a lease with no release callback, so nothing is counted.
        if (bitmap is null) return new PhotoImageLease(null, false);
        _leases[bitmap] = _leases.GetValueOrDefault(bitmap) + 1;
        return new PhotoImageLease(bitmap, false, () => Release(bitmap));
    }

    private void Release(SKBitmap bitmap)
    {
        lock (_gate)
        {
            // Other leases are still open, so the bitmap stays alive.
            if (--_leases[bitmap] > 0) return;
            _leases.Remove(bitmap);
            if (_evicted.Remove(bitmap)) bitmap.Dispose();
        }
    }

    private void Touch(string path)
    {
        // Moves the path to the back, the most recently used end; Find walks the list, so this
        // costs time in proportion to the entry count.
        var node = _recency.Find(path);
        if (node is not null) _recency.Remove(node);
        _recency.AddLast(path);
    }
}

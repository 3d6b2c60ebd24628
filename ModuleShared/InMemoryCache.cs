/*
 * Thread-safe key-value cache whose entries carry an absolute UTC expiry. Expired entries are
 * dropped lazily when TryGetValue finds them, and in bulk by a timer that scrubs every minute,
 * starting one minute after construction. Dispose stops that timer but leaves the entries in
 * place.
 */
using System.Collections.Concurrent;

namespace ModuleShared;

public class InMemoryCache<TKey, TValue> : IDisposable, ICacheProvider<TKey, TValue>
{
    private sealed class CacheItem
    {
        public TValue Value { get; }
        public DateTime ExpirationTime { get; }

        public CacheItem(TValue value, DateTime expirationTime)
        {
            this.Value = value;
            this.ExpirationTime = expirationTime;
        }
    }

    private readonly ConcurrentDictionary<TKey, CacheItem> _cache = new ConcurrentDictionary<TKey, CacheItem>();
    private readonly TimeSpan _defaultTimeSpan;
    private readonly Timer _scrubberTimer;
    private bool _disposed;

    public InMemoryCache(TimeSpan? defaultTimeSpan = null)
    {
        // Entries added without their own lifetime last five minutes unless the constructor
        // supplies another default.
        _defaultTimeSpan = defaultTimeSpan ?? TimeSpan.FromMinutes(5);
        _scrubberTimer = new Timer(ScrubCache, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    public void Add(TKey key, TValue value, TimeSpan? timeSpan = null)
    {
        // The expiry is fixed here and reads never extend it: a 30-second span expires 30 seconds
        // after Add, however often it is read.
        var expirationTime = DateTime.UtcNow.Add(timeSpan ?? _defaultTimeSpan);
        var item = new CacheItem(value, expirationTime);
        // The indexer overwrites any existing entry for the key, replacing both its value and its
        // expiry.
        _cache[key] = item;
    }

    public bool TryGetValue(TKey key, out TValue value)
    {
        if (_cache.TryGetValue(key, out var item))
        {
            // An entry is live only while its expiry is strictly in the future, so one expiring
            // exactly now counts as gone.
            if (item.ExpirationTime > DateTime.UtcNow)
            {
                value = item.Value;
                return true;
            }
            else
            {
                // Removed only while it is still this expired item, not a value added since.
                _cache.TryRemove(new KeyValuePair<TKey, CacheItem>(key, item));
            }
        }

        value = default;
        return false;
    }

    public void Invalidate(TKey key)
    {
        _cache.TryRemove(key, out _);
    }

    public void Clear()
    {
        _cache.Clear();
    }

    private void ScrubCache(object state)
    {
        // Pairs are removed only while the key still holds the expired item, so a value added
        // again in the meantime stays.
        var expiredItems = _cache.Where(kvp => kvp.Value.ExpirationTime <= DateTime.UtcNow)
            .ToList();
        foreach (var item in expiredItems)
            _cache.TryRemove(item);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                // Only an explicit Dispose releases the timer; the cached entries are kept and
                // stay readable.
                _scrubberTimer?.Dispose();
            }

            _disposed = true;
        }
    }

    ~InMemoryCache()
    {
        if (!_disposed)
        {
            Dispose(false);
        }
    }
}

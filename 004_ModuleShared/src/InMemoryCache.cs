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
        _defaultTimeSpan = defaultTimeSpan ?? TimeSpan.FromMinutes(5);
        _scrubberTimer = new Timer(ScrubCache, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    public void Add(TKey key, TValue value, TimeSpan? timeSpan = null)
    {
        var expirationTime = DateTime.UtcNow.Add(timeSpan ?? _defaultTimeSpan);
        var item = new CacheItem(value, expirationTime);
        _cache[key] = item;
    }

    public bool TryGetValue(TKey key, out TValue value)
    {
        if (_cache.TryGetValue(key, out var item))
        {
            if (item.ExpirationTime > DateTime.UtcNow)
            {
                value = item.Value;
                return true;
            }
            else
            {
                Invalidate(key);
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
        var expiredKeys = _cache.Where(kvp => kvp.Value.ExpirationTime <= DateTime.UtcNow).Select(kvp => kvp.Key)
            .ToList();
        foreach (var key in expiredKeys)
            Invalidate(key);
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

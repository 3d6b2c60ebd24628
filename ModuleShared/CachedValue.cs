using System;
using System.Threading;
using System.Threading.Tasks;

namespace ModuleShared
{
    /// <summary>
    /// CachedValue is a class that lets main threads make use of values that sometimes need to be calculated in the background
    /// without blocking any main threads if the source is slow.  This way if web pages poke the pool status and details every 100ms on AJAX
    /// refreshes, the source of the data can just read a cached value and not put io/cpu pressure on the server to regenerate the information
    /// (especially handy if there's a large number of admins bumping the pool status and a large number of instances).
    /// </summary>
    public class CachedValue<T> : IDisposable
    {
        /// <summary>
        /// Holds the last generated value; Invalidate leaves it in place so CurrentValue can still
        /// return stale data.
        /// </summary>
        private T cachedValue;
        private bool valueGenerated;
        private readonly Func<T> source;
        private readonly Func<Task<T>> asyncSource;
        /// <summary>
        /// MinValue together with valueGenerated false marks the cache as needing regeneration.
        /// </summary>
        private DateTime lastGeneratedUtc = DateTime.MinValue;
        private readonly TimeSpan cacheTimeout;
        /// <summary>
        /// One-slot semaphore serialises regeneration so concurrent readers of an expired value
        /// call the source once, not once each.
        /// </summary>
        private readonly SemaphoreSlim asyncSemaphore = new SemaphoreSlim(1, 1);
        private bool disposed = false;

        /// <summary>
        /// Create a cached value wrapper with the specified source.  Source will be called only on the first use of Value
        /// (or if populateImmediately is set to true) or whenever Value is used after an Invalidation.  Otherwise CurrentValue
        /// will use cached data and return immediately.
        /// </summary>
        public CachedValue(Func<T> valueSource, bool populateImmediately = false, TimeSpan? timeout = null)
        {
            source = valueSource;
            asyncSource = null;
            // Without a timeout the value never expires on its own and only Invalidate makes it
            // stale.
            cacheTimeout = timeout ?? Timeout.InfiniteTimeSpan;

            if (populateImmediately)
            {
                // A throw from the source escapes the constructor, so populateImmediately makes
                // construction fail with the source.
                cachedValue = source();
                valueGenerated = true;
                lastGeneratedUtc = DateTime.UtcNow;
            }
        }

        public CachedValue(Func<Task<T>> asyncValueSource, bool populateImmediately = false, TimeSpan? timeout = null)
        {
            asyncSource = asyncValueSource;
            source = null;
            cacheTimeout = timeout ?? Timeout.InfiniteTimeSpan;

            if (populateImmediately)
            {
                // Blocks the constructing thread until the async source completes.
                cachedValue = asyncValueSource().UnwrapTask();
                valueGenerated = true;
                lastGeneratedUtc = DateTime.UtcNow;
            }
        }


        public static implicit operator CachedValue<T>(Func<T> valueSource)
        {
            return new CachedValue<T>(valueSource);
        }

        public static implicit operator CachedValue<T>(Func<Task<T>> asyncValueSource)
        {
            return new CachedValue<T>(asyncValueSource);
        }

        /// <summary>
        /// Reading through this conversion has the same cost as Value and may run the source.
        /// </summary>
        public static implicit operator T(CachedValue<T> cachedValue)
        {
            return cachedValue.Value;
        }

        /// <summary>
        /// Returns true if either value hasn't been generated, or if the generated value has hit a caching timeout
        /// </summary>
        private bool IsExpired => !valueGenerated || (cacheTimeout != Timeout.InfiniteTimeSpan && DateTime.UtcNow - lastGeneratedUtc > cacheTimeout);

        /// <summary>
        /// Return the current cached value (could be default if nothing has been cached)
        /// </summary>
        public T CurrentValue => cachedValue;

        /// <summary>
        /// Value is generated on first use, subsequent use will return the cached value until cache is "invalidated".  You should
        /// call on one thread first to avoid shenanigans.
        /// </summary>
        public T Value
        {
            get
            {
                // Fast path without the lock; the value may have just expired on another thread,
                // which only delays a refresh by one read.
                if (!IsExpired)
                    return cachedValue;

                // Waits synchronously, so a slow source blocks every caller that finds the value
                // expired.
                asyncSemaphore.Wait();
                try
                {
                    // Double-check expiration under lock
                    if (!IsExpired)
                        return cachedValue;

                    if (source != null)
                    {
                        // The sync source is preferred here, while GetValueAsync prefers the async
                        // one; exactly one is set by the constructors, so the order only matters
                        // if that ever changes.
                        cachedValue = source();
                    }
                    else if (asyncSource != null)
                    {
                        // Blocks the current thread on the async source while holding the
                        // semaphore.
                        cachedValue = asyncSource().UnwrapTask();
                    }
                    else
                    {
                        throw new InvalidOperationException("No value source provided.");
                    }

                    // Set only after the source returns, so a throwing source leaves the cache
                    // expired and the next read tries again.
                    valueGenerated = true;
                    lastGeneratedUtc = DateTime.UtcNow;
                    return cachedValue;
                }
                finally
                {
                    asyncSemaphore.Release();
                }
            }
        }


        /// <summary>
        /// Value is generated on first use, subsequent use will return the cached value until cache is "invalidated". 
        /// </summary>
        public async Task<T> GetValueAsync()
        {
            // valueGenerated is already checked inside IsExpired, so the first test is redundant
            // but harmless.
            if (valueGenerated && !IsExpired)
                return cachedValue;

            // Waits asynchronously so callers on async paths do not tie up a thread while another
            // caller regenerates.
            await asyncSemaphore.WaitAsync();
            try
            {
                // Double-check under lock to ensure consistency
                if (valueGenerated && !IsExpired)
                    return cachedValue;

                cachedValue = asyncSource != null
                    ? await asyncSource()
                    : (source != null
                        ? source()
                        : throw new InvalidOperationException("No value source provided."));

                valueGenerated = true;
                lastGeneratedUtc = DateTime.UtcNow;
                return cachedValue;
            }
            finally
            {
                asyncSemaphore.Release();
            }
        }

        /// <summary>
        /// Forces the used of cached value to be caculated again and becomes immediately available to all consumers.
        /// </summary>
        public void Populate()
        {
            // Runs the source under the lock even when the value is fresh, so concurrent reads
            // that find it expired wait for this result.
            asyncSemaphore.Wait();
            try
            {
                if (source != null)
                {
                    cachedValue = source();
                }
                else if (asyncSource != null)
                {

                    cachedValue = asyncSource().UnwrapTask();
                }
                else
                {
                    throw new InvalidOperationException("No value source provided.");
                }

                valueGenerated = true;
                lastGeneratedUtc = DateTime.UtcNow;
            }
            finally
            {
                asyncSemaphore.Release();
            }
        }


        /// <summary>
        /// Forces the used of cached value to be caculated again and becomes immediately available to all consumers.
        /// </summary>
        public async Task PopulateAsync()
        {
            // The source runs before taking the lock, so two concurrent PopulateAsync calls both
            // run it and the last to take the lock wins.
            var value = asyncSource != null
                ? await asyncSource() // await before lock
                : (source != null
                    ? source()
                    : throw new InvalidOperationException("No value source provided."));

            // Only the assignment is locked, keeping the lock held briefly.
            await asyncSemaphore.WaitAsync();
            try
            {
                cachedValue = value;
                valueGenerated = true;
                lastGeneratedUtc = DateTime.UtcNow;
            }
            finally
            {
                asyncSemaphore.Release();
            }
        }


        /// <summary>
        /// Marks the cache as "stale" and leaves the existing value still avalable for CurrentValue.  
        /// If andPopulate is set to true then Populate() gets called.
        /// </summary>
        public void Invalidate(bool andPopulate = false)
        {
            asyncSemaphore.Wait();
            try
            {
                // The cached value stays untouched so CurrentValue still returns it.
                valueGenerated = false;
                lastGeneratedUtc = DateTime.MinValue;
            }
            finally
            {
                asyncSemaphore.Release();
            }

            // Populate takes the lock again, so a reader may regenerate between the two steps and
            // the source can run twice.
            if (andPopulate)
                Populate();
        }

        /// <summary>
        /// Marks the cache as "stale" and leaves the existing value still avalable for CurrentValue.  
        /// If andPopulate is set to true then Populate() gets called.
        /// </summary>
        public async Task InvalidateAsync(bool andPopulate = false)
        {
            await asyncSemaphore.WaitAsync();
            try
            {
                valueGenerated = false;
                lastGeneratedUtc = DateTime.MinValue;
            }
            finally
            {
                asyncSemaphore.Release();
            }

            if (andPopulate)
                await PopulateAsync();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // After disposal any Value, Populate or Invalidate call that reaches the
                    // semaphore throws ObjectDisposedException.
                    asyncSemaphore?.Dispose();
                }
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

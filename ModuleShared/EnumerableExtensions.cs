/*
 * Extension helpers for collections: running an action per item, reading and coercing
 * string-dictionary values, bulk adding or overwriting dictionary entries, conditional list
 * inserts, lookups with a fallback value, and breadth-first flattening of trees. Methods that
 * change a collection change the instance passed in. Flatten yields its items lazily.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace ModuleShared;

public static class EnumerableExtensions {
    public static void ForEach<T>(this IEnumerable<T> source, Action<T> expression) {
        foreach (var item in source) {
            expression(item);
        }
    }

    /// <summary>
    /// Returns true whenever the key exists, even if the stored string cannot be coerced into T;
    /// value then holds whatever CoerceInto returns.
    /// </summary>
    public static bool TryGetValue<T>(this Dictionary<string, string> source, string key, out T value) {
        if (!source.TryGetValue(key, out var valString)) {
            value = default;
            return false;
        }

        value = valString.CoerceInto<T>();
        return true;
    }

    /// <summary>
    /// Uses Add, so a key that is already present, or repeated within values, throws; UpdateRange
    /// below overwrites instead. A null values argument does nothing.
    /// </summary>
    public static void AddRange<K, V>(this IDictionary<K, V> source, IEnumerable<KeyValuePair<K, V>> values) {
        if (values == null) return;

        foreach (var kvp in values) {
            source.Add(kvp.Key, kvp.Value);
        }
    }

    public static void UpdateRange<K, V>(this IDictionary<K, V> source, IEnumerable<KeyValuePair<K, V>> values) {
        if (values == null) return;

        foreach (var kvp in values) {
            source[kvp.Key] = kvp.Value;
        }
    }

    /// <summary>
    /// Contains is a linear scan, so each call costs time proportional to the list length.
    /// </summary>
    public static void AddIfNotContains<T>(this List<T> source, T value) {
        if (!source.Contains(value))
            source.Add(value);
    }

    public static void InsertIfNotContains<T>(this List<T> source, int index, T value) {
        if (!source.Contains(value))
            source.Insert(index, value);
    }

    public static void InsertIfNotNull<T>(this List<T> source, int index, T value) where T : class {
        if (value != null)
            source.Insert(index, value);
    }

    public static void AddIfNotNull<T>(this List<T> source, T value) where T : class {
        if (value != null)
            source.Add(value);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static V ValueOrDefault<K, V>(this ConcurrentDictionary<K, V> source, K key, V defaultValue = default)
        => source.TryGetValue(key, out var value) ? value : defaultValue;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static V ValueOrDefault<K, V>(this Dictionary<K, V> source, K key, V defaultValue = default)
        => source.TryGetValue(key, out var value) ? value : defaultValue;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static V ValueOrDefault<K, V>(this IDictionary<K, V> source, K key, V defaultValue = default)
        => source.TryGetValue(key, out var value) ? value : defaultValue;

    /// <summary>
    /// This overload checks with ContainsKey and then reads the indexer, doing two lookups instead
    /// of one TryGetValue.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static V ValueOrDefault<K, V>(this IReadOnlyDictionary<K, V> source, K key, V defaultValue = default)
        => source.ContainsKey(key) ? source[key] : defaultValue;

    /// <summary>
    /// Flattens a child-tree object by processing its items breadth-first
    /// </summary>
    public static IEnumerable<T> Flatten<T>(this IEnumerable<T> source, Func<T, IEnumerable<T>> childrenSelector) {
        // The queue is seeded with all roots, so the roots come out first in their order, then the
        // tree level by level. For example, roots A and B, where A has child C, give A, B, C.
        // Nothing tracks visited items, so a cycle makes the sequence endless. A null child list
        // counts as no children.
        var queue = new Queue<T>(source);

        while (queue.Count > 0) {
            var current = queue.Dequeue();
            // Each item is yielded before its children are fetched, so childrenSelector runs only
            // as the caller enumerates.
            yield return current;

            var children = childrenSelector(current);

            if (children != null) {
                foreach (var child in children) {
                    queue.Enqueue(child);
                }
            }
        }
    }
}

/*
 * Keeps a baseline map of states, an override map, and their merge in Current, where an override
 * wins over the baseline for its key. Reset loads a new baseline and drops all overrides. Replace
 * swaps in a whole new override set and returns only the keys whose merged state appeared,
 * disappeared or changed under the comparer. The returned list is reused, and the next Replace or
 * Clear overwrites it.
 */
using System.Collections.Generic;

namespace IsometricView;

internal sealed class VisibilityOverlay<TKey, TState>
{
    private readonly IEqualityComparer<TState> comparer;
    private readonly Dictionary<TKey, TState> baseline = new();
    private readonly Dictionary<TKey, TState> overrides = new();
    private readonly Dictionary<TKey, TState> current = new();
    private readonly HashSet<TKey> affected = new();
    private readonly List<TKey> changed = new();

    internal VisibilityOverlay(IEqualityComparer<TState> comparer = null)
    {
        this.comparer = comparer ?? EqualityComparer<TState>.Default;
    }

    internal IReadOnlyDictionary<TKey, TState> Current => current;

    internal bool TryOverride(TKey key, out TState value)
    {
        return overrides.TryGetValue(key, out value);
    }

    internal bool TryBaseline(TKey key, out TState value)
    {
        return baseline.TryGetValue(key, out value);
    }

    internal void Reset(IEnumerable<KeyValuePair<TKey, TState>> values)
    {
        Clear();
        foreach (KeyValuePair<TKey, TState> pair in values)
        {
            baseline.Add(pair.Key, pair.Value);
            current.Add(pair.Key, pair.Value);
        }
    }

    internal IReadOnlyList<TKey> Replace(IReadOnlyDictionary<TKey, TState> next)
    {
        affected.Clear();
        changed.Clear();
        // Keys overridden before may now fall back to the baseline or vanish, and new keys may
        // appear, so both sets are checked. Baseline keys that neither set touches cannot change.
        foreach (TKey key in overrides.Keys)
            affected.Add(key);
        foreach (TKey key in next.Keys)
            affected.Add(key);
        foreach (TKey key in affected)
        {
            bool hadCurrent = current.TryGetValue(key, out TState previous);
            bool hasNext = next.TryGetValue(key, out TState visibility)
                || baseline.TryGetValue(key, out visibility);
            if (hadCurrent == hasNext
                && (!hadCurrent || comparer.Equals(previous, visibility)))
                continue;
            if (hasNext)
                current[key] = visibility;
            else
                current.Remove(key);
            changed.Add(key);
        }
        overrides.Clear();
        foreach (KeyValuePair<TKey, TState> pair in next)
            overrides.Add(pair.Key, pair.Value);
        return changed;
    }

    internal void Clear()
    {
        baseline.Clear();
        overrides.Clear();
        current.Clear();
        affected.Clear();
        changed.Clear();
    }
}

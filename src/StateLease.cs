using System;
using System.Collections.Generic;

namespace IsometricView;

/// <summary>
/// Captures each item's state, applies an override, and puts the captured state back later.
/// </summary>
internal sealed class StateLease<TItem, TState>
{
    private readonly Func<TItem, UnityEngine.Object> owner;
    private readonly Func<TItem, TState> capture;
    private readonly Action<TItem, TState> apply, restore;
    private readonly List<(TItem Item, TState State)> held = new List<(TItem, TState)>();
    private readonly HashSet<TItem> seen = new HashSet<TItem>();

    /// <param name="owner">The Unity object whose life decides whether the item can still be
    /// touched.</param>
    internal StateLease(Func<TItem, UnityEngine.Object> owner, Func<TItem, TState> capture,
        Action<TItem, TState> apply, Action<TItem, TState> restore)
    {
        this.owner = owner;
        this.capture = capture;
        this.apply = apply;
        this.restore = restore;
    }

    /// <summary>
    /// Restores what was held, then captures and applies each distinct living item in order.
    /// </summary>
    internal void Begin(IEnumerable<TItem> items)
    {
        End();
        foreach (TItem item in items)
        {
            if (item == null || !Alive(item) || !seen.Add(item)) continue;
            TState state = capture(item);
            held.Add((item, state));
            apply(item, state);
        }
    }

    /// <summary>
    /// Restores every held item that is still alive, last applied first, and forgets them all.
    /// </summary>
    internal void End()
    {
        for (int index = held.Count - 1; index >= 0; index--)
            if (Alive(held[index].Item)) restore(held[index].Item, held[index].State);
        held.Clear();
        seen.Clear();
    }

    private bool Alive(TItem item)
    {
        return owner(item);
    }
}

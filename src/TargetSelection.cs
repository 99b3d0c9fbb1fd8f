using System;

namespace IsometricView;

/// <summary>
/// Holds the clicked target until a click on nothing, a failed validation or Clear drops it.
/// </summary>
internal sealed class TargetSelection<T> where T : class
{
    internal T Target { get; private set; }

    /// <summary>
    /// A click selects what was picked; a click on nothing (null) clears the selection.
    /// </summary>
    internal void Click(T picked)
    {
        Target = picked;
    }

    /// <summary>
    /// Drops the target when keep rejects it.
    /// </summary>
    internal void Validate(Func<T, bool> keep)
    {
        if (Target != null && !keep(Target)) Target = null;
    }

    internal void Clear()
    {
        Target = null;
    }
}

/*
 * Value type describing how one part is shown: a view mode, a height and an optional array of
 * section runs. The runs are copied from the given list, so later changes to that list do not
 * affect it. Equality compares view, height, and each run's From, To, Front and AlongX in order; a
 * null array and an empty one count as equal. The hash leaves out the sections, which keeps it
 * consistent with equality.
 */
using System;
using System.Collections.Generic;

namespace IsometricView;

internal readonly struct PartVisibility : IEquatable<PartVisibility>
{
    internal readonly PartView View;
    internal readonly float Height;
    internal readonly SectionRun[] Sections;

    internal PartVisibility(
        PartView view,
        float height = 0f,
        IList<SectionRun> sections = null)
    {
        View = view;
        Height = height;
        Sections = null;
        if (sections == null)
            return;
        Sections = new SectionRun[sections.Count];
        for (int index = 0; index < sections.Count; index++)
            Sections[index] = sections[index];
    }

    public bool Equals(PartVisibility other)
    {
        if (View != other.View || Height != other.Height
            || (Sections?.Length ?? 0) != (other.Sections?.Length ?? 0))
            return false;
        if (Sections != null)
            for (int index = 0; index < Sections.Length; index++)
            {
                SectionRun a = Sections[index];
                SectionRun b = other.Sections[index];
                if (a.From != b.From || a.To != b.To || a.Front != b.Front
                    || a.AlongX != b.AlongX)
                    return false;
            }
        return true;
    }

    public override bool Equals(object value)
    {
        return value is PartVisibility visibility && Equals(visibility);
    }

    public override int GetHashCode()
    {
        return (int)View * 397 ^ Height.GetHashCode();
    }
}

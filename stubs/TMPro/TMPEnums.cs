// Stand-ins for the TextMeshPro enums the plug-in names, with TextMeshPro's values.
using System;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Center = 514
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1
    }

    [Flags]
    public enum FontStyles
    {
    }
}

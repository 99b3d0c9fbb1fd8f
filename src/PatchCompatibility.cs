using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;

namespace IsometricView;

/// <summary>
/// Patches on the hooked targets owned by the plug-ins Plugin declares as soft dependencies are
/// known to work beside this one; any other owner is reported as an overlap.
/// </summary>
internal static class PatchCompatibility
{
    private static readonly HashSet<string> Companions = typeof(Plugin).GetCustomAttributes<BepInDependency>()
        .Where(dependency => dependency.Flags.HasFlag(BepInDependency.DependencyFlags.SoftDependency))
        .Select(dependency => dependency.DependencyGUID).ToHashSet();

    // A patch without a method is never known, since ReportOverlaps reads the method's name.
    internal static bool IsKnownCompatible(string targetType, string targetMethod, string owner, string kind,
        string patchType, string patchMethod, string patchVersion)
        => patchMethod != null && Companions.Contains(owner);
}

// Stand-in for the Almanac plug-in: three panels, each open while its Open flag is set.
using BepInEx;

namespace Almanac
{
    [BepInPlugin("RustyMods.Almanac", "Almanac", "3.0.0")]
    public class AlmanacPlugin : BaseUnityPlugin
    {
    }
}

namespace Almanac.UI
{
    public class AlmanacPanel
    {
        public static bool Open;
        public static bool IsVisible() => Open;
    }

    public class DialoguePanel
    {
        public static bool Open;
        public static bool IsVisible() => Open;
    }

    public class NPCCustomization
    {
        public static bool Open;
        public static bool IsVisible() => Open;
    }
}

// Stand-in for Wire's ally HUD plug-in, the HUD rework Plugin declares: a nameplate over every player, the local one included.
using System.Runtime.CompilerServices;
using BepInEx;

namespace AllyHud
{
    [BepInPlugin("fenlaren.valheim.enemyhudrework", "Wire's Ally HUD", "1.0.0")]
    public class AllyHudPlugin : BaseUnityPlugin
    {
    }

    public static class Nameplates
    {
        /// <summary>
        /// Whether the nameplate over the player shows. Never inlined, so a patch on it always applies.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsShown(Player player) => player;
    }
}

// Stand-in for the UnpatchSelf member of the Harmony build that BepInEx ships with its host:
// removes every patch made under this instance's id, through the real Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

// Stand-in for the one HarmonyX member (BepInEx ships HarmonyX) that Lib.Harmony lacks: UnpatchSelf.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// Removes every patch made under this instance's Harmony id, and no other.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

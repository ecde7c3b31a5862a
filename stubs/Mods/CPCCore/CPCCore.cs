// Stand-in for CPC Core: its postfix on the game's bullet hit.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;

namespace CPCCore
{
    [BepInPlugin("com.Poppycars.CPCCore.Id", "CPC Core", "1.0.0")]
    public class CPCCore : BaseUnityPlugin
    {
        void Awake() => new Harmony(Info.GUID).Patch(AccessTools.Method(typeof(ProjectileHit), "Hit"),
            postfix: new HarmonyMethod(typeof(Patches.ProjectileHitPatchHit), "Postfix"));
    }
}

namespace CPCCore.Patches
{
    public class ProjectileHitPatchHit
    {
        // The name of what the last bullet hit, for the mod's hit effects; it reads the collider without checking for one.
        public static string lastHit;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Postfix(HitInfo hit) => lastHit = hit.collider.name;
    }
}

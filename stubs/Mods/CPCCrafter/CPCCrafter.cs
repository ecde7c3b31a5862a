// Stand-in for CPC Crafter: its prefix on the game's bullet hit.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;

namespace CPCCrafter
{
    [BepInPlugin("com.Poppycars.CPCCrafter.Id", "CPC Crafter", "1.0.0")]
    public class CPCCrafter : BaseUnityPlugin
    {
        void Awake() => new Harmony(Info.GUID).Patch(AccessTools.Method(typeof(ProjectileHit), "Hit"),
            prefix: new HarmonyMethod(typeof(Patches.ProjHitPatch), "Prefix"));
    }
}

namespace CPCCrafter.Patches
{
    public class ProjHitPatch
    {
        // Bullets pass through dead players; it reads the hit collider's player without checking for one.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Prefix(HitInfo hit) => !hit.collider.GetComponent<Player>().data.dead;
    }
}

// Stand-in for Gear Up Cards: its startup (which stops part-way), its EMPOWER patch and its four asset bundles.
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace GearUpCards
{
    [BepInPlugin("com.pudassassin.rounds.GearUpCards", "Gear Up Cards", "0.3.0")]
    public class GearUpCards : BaseUnityPlugin
    {
        public static AssetBundle VFXBundle, ATPBundle, CardArtBundle, CardIconBundle;

        // Finds the game's EMPOWER card to upgrade, applies its patches, then loads its bundles. This game's
        // deck has no EMPOWER card, so First throws and the rest never runs.
        void Awake()
        {
            CardChoice.instance.cards.First(c => c.cardName == "EMPOWER").cardDestription += " Upgraded by Gear Up.";
            new Harmony(Info.GUID).PatchAll(typeof(GearUpCards).Assembly);
            ATPBundle = Load("gearup_game_effect");
            VFXBundle = Load("gearup_asset");
            CardArtBundle = Load("gearup_cardarts");
            CardIconBundle = Load("gearup_cardicon");
        }

        static AssetBundle Load(string file)
        {
            var b = AssetUtils.LoadAssetBundleFromResources(file, typeof(GearUpCards).Assembly);
            b.LoadAllAssets();
            return b;
        }
    }

    // EMPOWER upgraded: a bullet of a player holding EMPOWER hits 20 harder.
    [HarmonyPatch(typeof(ProjectileHit), nameof(ProjectileHit.Hit))]
    class EmpowerHitPatch
    {
        static void Prefix(ProjectileHit __instance)
        {
            if (__instance.ownPlayer != null && __instance.ownPlayer.data.currentCards.Any(c => c != null && c.cardName == "EMPOWER")) __instance.damage += 20f;
        }
    }
}

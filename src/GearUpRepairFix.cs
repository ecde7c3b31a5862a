/*
 * Repairs a Gear Up Cards startup that stopped half way, using a null static VFXBundle field as
 * the sign that it did. It removes every patch registered under Gear Up's Harmony id and then
 * applies all patches in its assembly again. Each of the four static bundle fields that is still
 * null is then loaded through Jotunn's AssetUtils by reflection, has all its assets loaded, and is
 * stored back in the field.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FriendsFixes
{
    // Gear Up Cards' startup can stop half way, before its patches are applied and its asset bundles are
    // loaded. When its VFX bundle is still missing, redo its patches and load any bundle that is still null.
    internal static class GearUpRepairFix
    {
        private const string GearUpId = "com.pudassassin.rounds.GearUpCards";

        public static string Install()
        {
            Type gear = AccessTools.TypeByName("GearUpCards.GearUpCards");
            if (gear == null) return "Gear Up Cards not installed; nothing to do.";
            if (AccessTools.Field(gear, "VFXBundle")?.GetValue(null) != null)
                return "Gear Up Cards started normally; nothing to do.";
            var harmony = new Harmony(GearUpId);
            // Unpatching first keeps PatchAll from applying the patches twice when startup got
            // part way through patching.
            harmony.UnpatchSelf();
            harmony.PatchAll(gear.Assembly);

            MethodInfo loadBundle = AccessTools.Method("Jotunn.Utils.AssetUtils:LoadAssetBundleFromResources",
                new[] { typeof(string), typeof(Assembly) });
            int loaded = 0;
            var bundles = new (string field, string file)[]
            {
                ("ATPBundle", "gearup_game_effect"),
                ("VFXBundle", "gearup_asset"),
                ("CardArtBundle", "gearup_cardarts"),
                ("CardIconBundle", "gearup_cardicon"),
            };
            foreach (var (field, file) in bundles)
            {
                FieldInfo f = AccessTools.Field(gear, field);
                // Fields that are absent or already hold a bundle are left as they are.
                if (f == null || f.GetValue(null) != null) continue;
                object bundle = loadBundle.Invoke(null, new object[] { file, gear.Assembly });
                if (bundle == null)
                {
                    Plugin.Log.LogWarning("[Gear Up] bundle " + file + " didn't load");
                    continue;
                }
                // The non-generic parameterless LoadAllAssets overload is chosen; its result is
                // discarded, since the call is only there to load the bundle's assets.
                bundle.GetType().GetMethods()
                    .First(m => m.Name == "LoadAllAssets" && !m.IsGenericMethod && m.GetParameters().Length == 0)
                    .Invoke(bundle, null);
                f.SetValue(null, bundle);
                loaded++;
            }
            // loaded counts only bundles loaded by this call, so bundles that were already set are
            // not included.
            return "Gear Up Cards' startup had stopped half way; redid its patches and loaded " + loaded + " of its 4 asset bundles (EMPOWER effect, card art, icons).";
        }
    }
}

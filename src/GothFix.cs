/*
 * Takes over the Goth card's add and remove handlers with prefixes that read the player's hand
 * size from DrawNCards, let a shared GothHand compute the new size, write it back, and skip the
 * card's own code. If any step throws, the prefix returns true and the card's original handler
 * runs instead. The GothHand state is cleared at every game start through a game-mode hook.
 */
using System;
using System.Collections;
using HarmonyLib;
using UnboundLib;
using UnboundLib.GameModes;
using FriendsFixes.Logic;

namespace FriendsFixes
{
    internal static class GothFix
    {
        private static readonly GothHand hand = new GothHand();
        /// <summary>
        /// Both are static DrawNCards methods invoked with a null target; getDraws takes a player
        /// id and setDraws takes a player id and a count.
        /// </summary>
        private static System.Reflection.MethodInfo getDraws, setDraws;

        public static string Install(Harmony h)
        {
            Type goth = AccessTools.TypeByName("CPCComplex.Cards.GothCard");
            if (goth == null) return "CPC Complex not installed; nothing to do.";
            if (Environment.GetEnvironmentVariable("FF_TEST_NOGOTHFIX") == "1") return "TEST: off.";

            Type drawNCards = AccessTools.TypeByName("DrawNCards.DrawNCards");
            getDraws = drawNCards == null ? null : AccessTools.Method(drawNCards, "GetPickerDraws");
            setDraws = drawNCards == null ? null : AccessTools.Method(drawNCards, "SetPickerDraws");
            Type[] args = { typeof(Player), typeof(Gun), typeof(GunAmmo), typeof(CharacterData),
                            typeof(HealthHandler), typeof(Gravity), typeof(Block), typeof(CharacterStatModifiers) };
            var add = AccessTools.Method(goth, "OnAddCard", args);
            var rem = AccessTools.Method(goth, "OnRemoveCard", args);
            // Checked before any patching, so nothing half-applies.
            if (getDraws == null || setDraws == null || add == null || rem == null)
                return "Goth card or Pick N Cards changed; not active.";
            // Both patches are applied only after every method lookup above has succeeded.
            h.Patch(add, prefix: new HarmonyMethod(typeof(GothFix), nameof(AddPrefix)));
            h.Patch(rem, prefix: new HarmonyMethod(typeof(GothFix), nameof(RemovePrefix)));

            // Resetting at game start keeps hand changes from one game from carrying into the
            // next; Empty gives the hook a routine that ends immediately.
            GameModeManager.AddHook(GameModeHooks.HookGameStart, _ => { hand.Reset(); return Empty(); });
            return "Goth cards (from Goth Girl) never cut a hand below 2 cards and give back exactly what they took.";
        }

        private static IEnumerator Empty() { yield break; }

        private static bool AddPrefix(Player player) { return Apply(player, true); }
        private static bool RemovePrefix(Player player) { return Apply(player, false); }
        private static bool Apply(Player player, bool adding)
        {
            try
            {
                int id = player.playerID;
                // The current count is read fresh each time, so GothHand works from whatever other
                // cards have already set.
                int before = (int)getDraws.Invoke(null, new object[] { id });
                int after = adding ? hand.Add(id, before, UnityEngine.Time.unscaledTime)
                                   : hand.Remove(id, before, UnityEngine.Time.unscaledTime);
                setDraws.Invoke(null, new object[] { id, after });
                Plugin.Log.LogInfo($"[goth] player {id}: hand {before} -> {after} ({(adding ? "Goth added" : "Goth removed")})");
                // Returning false skips the card's own OnAddCard or OnRemoveCard, so only the
                // count computed here is applied.
                return false;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[goth] fell back to the card's own code: " + e.Message); return true; }
        }
    }
}

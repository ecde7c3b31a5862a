/*
 * Makes Potato Cards cards that lack their own removal logic take back the effect scripts they
 * attached. Install looks up the card base type by name and gives each concrete card type that
 * declares its own OnAddCard, and inherits the base OnRemoveCard, a prefix and postfix. These
 * snapshot the player's scripts before and after the add and record the new ones. A postfix on the
 * base OnRemoveCard later destroys the most recent record for that player and card type. The
 * static owned dictionary is the only state linking adds to removes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FriendsFixes
{
    // Potato Cards: cards that don't override OnRemoveCard leave the effect scripts their
    // OnAddCard attached on the player after the card is removed. Record what OnAddCard
    // gave a player; when that same card is removed, take exactly the recorded items away
    // if still attached; cards that implement their own cleanup are left untouched.
    internal static class PotatoRemoveFix
    {
        /// <summary>
        /// Keyed by player, then by concrete card type; each tracked add pushes one list and each
        /// remove pops the last, so two copies of a card give two entries.
        /// </summary>
        private static readonly Dictionary<Player, Dictionary<Type, List<List<MonoBehaviour>>>> owned = new Dictionary<Player, Dictionary<Type, List<List<MonoBehaviour>>>>();
        private static Type baseCard;
        private static MethodInfo baseRemove;

        public static string Install(Harmony harmony)
        {
            baseCard = AccessTools.TypeByName("PotatoCards.Cards.PotatoCardBase");
            if (baseCard == null) return "Potato Cards not installed; nothing to do.";
            // Inherited members are allowed here, so the method found is declared on the base type
            // itself.
            baseRemove = Hook(baseCard, "OnRemoveCard", false);
            int n = 0;
            foreach (Type t in AccessTools.GetTypesFromAssembly(baseCard.Assembly).Where(t => baseCard.IsAssignableFrom(t) && !t.IsAbstract))
            {
                // Declared-only search: a type that merely inherits OnAddCard yields null and is
                // skipped.
                MethodInfo add = Hook(t, "OnAddCard", true);
                if (add == null || CleansUp(t)) continue;
                harmony.Patch(add, prefix: new HarmonyMethod(typeof(PotatoRemoveFix), nameof(BeforeAdd)), postfix: new HarmonyMethod(typeof(PotatoRemoveFix), nameof(AfterAdd)));
                n++;
            }
            harmony.Patch(baseRemove, postfix: new HarmonyMethod(typeof(PotatoRemoveFix), nameof(AfterRemove)));
            return $"{n} Potato cards now take their effect away when the card is removed (no leftover or doubled effects).";
        }

        /// <summary>
        /// A type counts as cleaning up when the OnRemoveCard it resolves to is declared anywhere
        /// other than the base type.
        /// </summary>
        private static bool CleansUp(Type t) => Hook(t, "OnRemoveCard", false).DeclaringType != baseCard;
        /// <summary>
        /// Matches by name, exactly eight parameters and a first parameter of type Player.
        /// </summary>
        private static MethodInfo Hook(Type t, string name, bool declaredOnly) => t.GetMethods(BindingFlags.Public | BindingFlags.Instance | (declaredOnly ? BindingFlags.DeclaredOnly : 0)).FirstOrDefault(m => m.Name == name && m.GetParameters().Length == 8 && m.GetParameters()[0].ParameterType == typeof(Player));
        /// <summary>
        /// Includes inactive children; destroyed scripts compare equal to null and are dropped.
        /// </summary>
        private static HashSet<MonoBehaviour> Scripts(Player p) => new HashSet<MonoBehaviour>(p.GetComponentsInChildren<MonoBehaviour>(true).Where(m => m != null));

        private static void BeforeAdd(Player __0, out HashSet<MonoBehaviour> __state)
        {
            __state = null;
            try { if (__0 != null) __state = Scripts(__0); } catch { }
        }

        private static void AfterAdd(object __instance, Player __0, HashSet<MonoBehaviour> __state)
        {
            try
            {
                if (__0 == null || __state == null) return;
                // Only scripts present after the add but not before are recorded, e.g. 10 before
                // and 12 after records 2.
                List<MonoBehaviour> gave = Scripts(__0).Where(m => !__state.Contains(m)).ToList();
                if (!owned.TryGetValue(__0, out Dictionary<Type, List<List<MonoBehaviour>>> byType)) owned[__0] = byType = new Dictionary<Type, List<List<MonoBehaviour>>>();
                Type type = __instance.GetType();
                if (!byType.TryGetValue(type, out List<List<MonoBehaviour>> stack)) byType[type] = stack = new List<List<MonoBehaviour>>();
                stack.Add(gave);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[potato remove] tracking failed: " + e.Message); }
        }

        private static void AfterRemove(object __instance, Player __0)
        {
            try
            {
                Type type = __instance.GetType();
                // The base postfix also runs for overriding types that call the base method, so
                // these are excluded again here.
                if (__0 == null || CleansUp(type)) return;
                if (!owned.TryGetValue(__0, out Dictionary<Type, List<List<MonoBehaviour>>> byType) || !byType.TryGetValue(type, out List<List<MonoBehaviour>> stack)) return;
                // Drops records whose scripts are all gone, including empty ones, so a stale
                // record is not popped instead of a live one.
                stack.RemoveAll(c => c.All(m => m == null));
                if (stack.Count == 0) return;
                List<MonoBehaviour> gave = stack[stack.Count - 1];
                stack.RemoveAt(stack.Count - 1);
                int took = 0;
                foreach (MonoBehaviour m in gave.Where(m => m != null)) { UnityEngine.Object.Destroy(m); took++; }
                // Destroy is deferred to the end of the frame, so the just-destroyed scripts still
                // pass the null check and are named.
                if (took > 0) Plugin.Log.LogInfo($"[potato remove] {type.Name} removed from player {__0.playerID}: took away {took} effect script(s) ({string.Join(", ", gave.Where(m => m != null).Select(m => m.GetType().Name))}).");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[potato remove] cleanup failed: " + e.Message); }
        }
    }
}

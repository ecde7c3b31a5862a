using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;

namespace FriendsFixes
{
    /// <summary>
    /// Fixes for the Potato Cards card "Rougelike" (RougelikeEffect) and the card effects it shares a base with.
    /// On a progress reset, the cards it gained are removed from the player on every client, and its counter is cleared.
    /// Card effects left on players are removed when a new game starts. Effects that declare their own OnDestroy
    /// also run the base OnDestroy, so they unhook when removed.
    /// </summary>
    internal static class RoguelikeFix
    {
        static readonly Type Effect = AccessTools.TypeByName("PotatoCards.Cards.RougelikeEffect");
        static readonly Type CardEffectBase = AccessTools.TypeByName("PotatoCards.Hooks.CardEffect");
        static readonly System.Reflection.FieldInfo Gained = Effect == null ? null : AccessTools.Field(Effect, "gainedCards");
        static readonly System.Reflection.FieldInfo RoundsSurvived = Effect == null ? null : AccessTools.Field(Effect, "roundsSurvived");
        static readonly System.Reflection.PropertyInfo PlayerProp = CardEffectBase == null ? null : AccessTools.Property(CardEffectBase, "player");
        static readonly System.Reflection.MethodInfo ShowText = Effect == null ? null : AccessTools.Method(Effect, "ShowProgressText");

        public static string Install(Harmony harmony)
        {
            // ShowText and RoundsSurvived are optional. Each is null-checked where it is used, so
            // a missing one only skips the progress text or the counter reset.
            if (Effect == null || CardEffectBase == null || Gained == null || PlayerProp == null)
                return "Potato Cards not installed; nothing to do.";

            harmony.Patch(AccessTools.Method(Effect, "ResetProgress"),
                prefix: new HarmonyMethod(typeof(RoguelikeFix), nameof(ResetPrefix)));

            GameModeManager.AddHook(GameModeHooks.HookGameStart, RemoveLeftovers, priority: 1000);

            int hooked = PatchHiddenOnDestroy(harmony);
            return "Rougelike's reset now removes the cards for real on every PC, card effects don't carry into the next match, and " + hooked +
                   " effects (Rougelike, Blockload, ...) unhook themselves when removed.";
        }

        /// <summary>
        /// Card effects whose own non-virtual OnDestroy hides the base one never run the base OnDestroy that unhooks them.
        /// Each such OnDestroy gets a postfix that invokes the base OnDestroy as well.
        /// </summary>
        static System.Reflection.MethodInfo baseDestroy;

        static int PatchHiddenOnDestroy(Harmony harmony)
        {
            baseDestroy = AccessTools.Method(CardEffectBase, "OnDestroy");
            if (baseDestroy == null) return 0;
            int n = 0;
            foreach (var t in AccessTools.GetTypesFromAssembly(CardEffectBase.Assembly))
            {
                // Only subclasses from the base type's own assembly are scanned. The base itself
                // is excluded.
                if (t == CardEffectBase || !CardEffectBase.IsAssignableFrom(t)) continue;
                var own = t.GetMethod("OnDestroy", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly);
                // Only a non-virtual OnDestroy declared on the subclass itself is patched. An
                // override is left alone.
                if (own == null || own.IsVirtual) continue;
                harmony.Patch(own, postfix: new HarmonyMethod(typeof(RoguelikeFix), nameof(AlsoUnhook)));
                n++;
            }
            return n;
        }

        static void AlsoUnhook(MonoBehaviour __instance)
        {
            try { baseDestroy.Invoke(__instance, null); }
            catch (Exception e) { Plugin.Log.LogWarning("[card effects] unhook failed for " + __instance?.GetType().Name + ": " + e.InnerException?.Message); }
        }

        static bool ResetPrefix(MonoBehaviour __instance)
        {
            try
            {
                // only the master (or an offline game) sends the reset; every client then applies it
                if (PhotonNetwork.OfflineMode || PhotonNetwork.IsMasterClient)
                {
                    var p = (Player)PlayerProp.GetValue(__instance, null);
                    // skip cards whose object has already been destroyed
                    var names = ((IEnumerable<CardInfo>)Gained.GetValue(__instance)).Where(c => c != null).Select(c => c.name).ToArray();
                    // Card names are sent instead of CardInfo objects. Each client resolves them
                    // against its own copy of the player's cards.
                    NetworkingManager.RPC(typeof(RoguelikeFix), nameof(RPCA_Reset), p.playerID, names);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[rougelike] reset failed: " + e); }
            // Returning false skips the original ResetProgress on every client, master included.
            // The reset then happens only through RPCA_Reset, so all clients apply the same
            // removal.
            return false;
        }

        // Runs on all clients: removes the named gained cards from the player (newest match first),
        // clears the effect's gained list and round counter, and logs what was removed.
        [UnboundRPC]
        public static void RPCA_Reset(int playerId, string[] names)
        {
            try
            {
                var player = PlayerManager.instance.players.FirstOrDefault(x => x != null && x.playerID == playerId);
                // A player who has already left is ignored, and nothing is cleared.
                if (player == null) return;
                var removed = new List<CardInfo>();
                // skip cards whose object has already been destroyed
                var remaining = player.data.currentCards.Where(c => c != null).ToList();
                foreach (string n in names)
                {
                    // LastOrDefault takes the most recent copy with that name. Each match is taken
                    // out of remaining, so repeated names use up different copies. Example: names
                    // [A, A, A] against cards [A, B, A] removes both A's, and the third A is
                    // skipped.
                    var match = remaining.LastOrDefault(c => c.name == n);
                    if (match != null)
                    {
                        removed.Add(match);
                        remaining.Remove(match);
                    }
                }
                var effect = player.GetComponent(Effect);
                if (effect != null)
                {
                    (Gained.GetValue(effect) as IList)?.Clear();
                    RoundsSurvived?.SetValue(effect, 0);
                }
                if (removed.Count > 0)
                    ModdingUtils.Utils.Cards.instance.RemoveCardsFromPlayer(player, removed.ToArray(),
                        ModdingUtils.Utils.Cards.SelectionType.Newest);
                Plugin.Log.LogInfo("[rougelike] reset player " + playerId + ": removed " + removed.Count + " of " + names.Length + " gained cards (" +
                    string.Join(", ", removed.Select(c => c.cardName)) + ").");
                // Looked up again after the cards are removed, so the text shows only if the
                // player still has the effect at that point.
                effect = player.GetComponent(Effect);
                if (effect != null && ShowText != null)
                {
                    try { ShowText.Invoke(effect, new object[] { "Rougelike: Progress Reset!" }); }
                    catch { /* cosmetic */ }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[rougelike] reset failed: " + e); }
        }

        /// <summary>
        /// At the start of a new game, removes every card effect still attached to a player and logs how many were removed.
        /// </summary>
        static IEnumerator RemoveLeftovers(IGameModeHandler gm)
        {
            int n = 0;
            try
            {
                foreach (var p in PlayerManager.instance.players.Where(x => x != null))
                    foreach (UnityEngine.Object e in p.GetComponents(CardEffectBase))
                    {
                        // Destroy takes effect at the end of the frame. The count is of effects
                        // scheduled for removal.
                        UnityEngine.Object.Destroy(e);
                        n++;
                    }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[card effects] cleanup failed: " + e); }
            if (n > 0)
                Plugin.Log.LogInfo("[card effects] new match: removed " + n + " leftover Potato Cards effect(s) from the last match.");
            // Yielding nothing keeps the hook a valid coroutine that finishes at once.
            yield break;
        }
    }
}

/*
 * Install registers Fix as a game-start hook, and Fix walks every card in CardManager. For each
 * card, Clean rewrites the description and each stat's amount and stat text. A card is counted
 * once however many of its texts changed. Edits go straight into the shared CardInfo objects, so a
 * later run finds nothing left to replace.
 */
using System;
using System.Collections;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Utils;
using UnityEngine;

namespace FriendsFixes
{
    /// <summary>
    /// Card texts using "≤"/"≥" show an empty box, as the game's font has no such glyph;
    /// at match start they are replaced with "&lt;="/"&gt;=".
    /// </summary>
    internal static class CardTextFix
    {
        public static string Install()
        {
            GameModeManager.AddHook(GameModeHooks.HookGameStart, Fix, 1000);
            return "cards using ≤ / ≥ (missing from the game's font) now show <= / >=.";
        }

        /// <summary>
        /// Null passes through as null, so the comparisons below treat a missing text as unchanged.
        /// </summary>
        private static string Clean(string s) => s == null ? null : s.Replace("≤", "<=").Replace("≥", ">=");

        private static IEnumerator Fix(IGameModeHandler gm)
        {
            int changed = 0;
            try
            {
                foreach (var c in CardManager.cards.Values)
                {
                    CardInfo ci = c?.cardInfo;
                    if (ci == null) continue;
                    bool dirty = false;
                    string d = Clean(ci.cardDestription);
                    // String != compares values, so it is true only when Clean actually replaced
                    // something.
                    if (d != ci.cardDestription) { ci.cardDestription = d; dirty = true; }
                    if (ci.cardStats != null)
                        foreach (CardInfoStat s in ci.cardStats)
                        {
                            if (s == null) continue;
                            string a = Clean(s.amount), t = Clean(s.stat);
                            // Both fields are assigned together. The unchanged one just gets its
                            // own value back.
                            if (a != s.amount || t != s.stat) { s.amount = a; s.stat = t; dirty = true; }
                        }
                    if (dirty) changed++;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[card text] " + e.Message); }
            // Nothing is logged when no card changed.
            if (changed > 0)
                Plugin.Log.LogInfo($"[card text] replaced ≤/≥ on {changed} card(s).");
            // The hook needs an IEnumerator, but all the work is done on its first step.
            yield break;
        }
    }
}

using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace FriendsFixes
{
    /// <summary>
    /// A card pick is ended only by the PC that owns the picker: online, CardChoice.Pick reaches the
    /// other clients too, and a pick applied by more than one PC would count twice.
    /// </summary>
    internal static class BotPickFix
    {
        static int skipped;
        static float nextLog;

        public static string Install(Harmony h)
        {
            // Priority.First puts this check ahead of other prefixes on Pick.
            h.Patch(AccessTools.Method(typeof(CardChoice), nameof(CardChoice.Pick)), prefix: new HarmonyMethod(typeof(BotPickFix), nameof(PickPrefix)) { priority = Priority.First });
            // Select Any Number has its own pick path (PickNoRefresh): it gets the same check.
            var sanNo = AccessTools.Method(AccessTools.TypeByName("SelectAnyNumberRounds.Patch.PickNoRefresh"), "Prefix");
            string extra = "";
            if (sanNo != null)
            {
                h.Patch(sanNo, prefix: new HarmonyMethod(typeof(BotPickFix), nameof(SanPrefix)) { priority = Priority.First });
                extra = " (also Select Any Number's pick)";
            }
            return "a card pick is ended only by the PC that owns the picker" + extra + ": no double pick online.";
        }

        // only the owning PC does the work
        static bool PickPrefix(GameObject pickedCard) => !NotMine(pickedCard);

        /// <summary>
        /// On a PC that does not own the picker, the patched prefix reports false and its body does
        /// not run.
        /// </summary>
        static bool SanPrefix(GameObject pickedCard, ref bool __result)
        {
            if (!NotMine(pickedCard)) return true;
            __result = false;
            return false;
        }

        static bool NotMine(GameObject pickedCard)
        {
            try
            {
                // Offline, or when the picker cannot be found, nothing is skipped and the pick
                // runs as usual.
                if (PhotonNetwork.OfflineMode || pickedCard == null || CardChoice.instance == null || PlayerManager.instance == null) return false;
                int pid = CardChoice.instance.pickrID;
                var picker = PlayerManager.instance.players.Find(p => p != null && p.playerID == pid);
                if (picker == null || picker.data?.view == null || picker.data.view.IsMine) return false;
                skipped++;
                // At most one log line per 10 seconds; the skipped count keeps growing over the
                // session.
                if (Time.unscaledTime >= nextLog)
                {
                    nextLog = Time.unscaledTime + 10f;
                    Plugin.Log.LogInfo($"[bot pick] player {pid}'s pick is ended by the PC that owns it ({skipped} skipped here so far)");
                }
                return true;
            }
            catch { return false; }
        }
    }
}

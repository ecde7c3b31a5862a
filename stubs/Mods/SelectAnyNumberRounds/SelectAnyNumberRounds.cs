// Stand-in for Select Any Number: a picker takes several cards from one hand, through its own prefix on the game's pick.
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnboundLib.Networking;
using UnityEngine;

namespace SelectAnyNumberRounds
{
    [BepInPlugin("SelectAnyNumberRounds", "Select Any Number", "1.0.0")]
    public class SelectAnyNumber : BaseUnityPlugin
    {
        // Its pick path goes ahead of every other prefix on the game's pick.
        void Awake() => new Harmony(Info.GUID).Patch(AccessTools.Method(typeof(CardChoice), "Pick"),
            new HarmonyMethod(typeof(Patch.PickNoRefresh), "Prefix") { priority = int.MaxValue });
    }
}

namespace SelectAnyNumberRounds.Patch
{
    public static class PickNoRefresh
    {
        // The host's setting; 1 is the game's own one pick per hand.
        public static int picksPerHand = 1, taken;

        // Before the hand's last pick the card goes to the picker on every PC and the hand stays;
        // the last pick is the game's own, which ends it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Prefix(CardChoice __instance, GameObject pickedCard)
        {
            if (++taken >= picksPerHand) { taken = 0; return true; }
            string name = pickedCard.GetComponent<CardInfo>().cardName;
            NetworkingManager.RPC(typeof(PickNoRefresh), nameof(RPCA_Take), Array.FindIndex(__instance.cards, c => c.cardName == name), __instance.pickrID);
            return false;
        }

        [UnboundRPC]
        public static void RPCA_Take(int cardID, int pickId) =>
            CardChoice.instance.cards[cardID].GetComponent<ApplyCardStats>().ApplyStats(PlayerManager.instance.players.Find(p => p != null && p.playerID == pickId));
    }
}

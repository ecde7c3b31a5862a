// Stand-in for Pick N Cards: how many cards each picker draws, and where the pick cards go on screen.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace DrawNCards
{
    [BepInPlugin("pykess.rounds.plugins.pickncards", "Pick N Cards", "1.0.0")]
    public class DrawNCards : BaseUnityPlugin
    {
        static readonly Dictionary<int, int> draws = new Dictionary<int, int>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int GetPickerDraws(int playerID) => draws.TryGetValue(playerID, out int d) ? d : 5;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetPickerDraws(int playerID, int draws) => DrawNCards.draws[playerID] = draws;
    }

    public static class WorldToScreenExtensions
    {
        // The world point under a screen point; cards laid out across a wider screen land wider apart.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Vector3 WorldPoint(this Vector3 screenPoint) => MainCam.instance.cam.ScreenToWorldPoint(screenPoint);
    }
}

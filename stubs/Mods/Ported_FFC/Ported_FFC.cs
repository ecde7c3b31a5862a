// Stand-in for Port of FFC: Armor Plating (bullet reflects rolled by the host) and its prefix on the game's bullet hit.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Ported_FFC
{
    [BepInPlugin("root.port.fluxxfield.fluxxfieldscards", "Port of FFC", "1.0.0")]
    public class FFC : BaseUnityPlugin
    {
        void Awake() => new Harmony(Info.GUID).Patch(AccessTools.Method(typeof(ProjectileHit), "Hit"), new HarmonyMethod(typeof(Patches.ProjectileHitPatchHit), "Prefix"));
    }
}

namespace Ported_FFC.Patches
{
    public static class ProjectileHitPatchHit
    {
        // An enemy's bullet that an armored player reflects does not hit: it flies on.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Prefix(ProjectileHit __instance, HitInfo hit)
        {
            int team = __instance.ownPlayer.teamID;
            var armor = hit.transform == null ? null : hit.transform.GetComponent<Cards.Juggernaut.ArmorPlatingMono>();
            return armor == null || armor.GetComponent<Player>().teamID == team || !armor.Reflect();
        }
    }
}

namespace Ported_FFC.Cards.Juggernaut
{
    // On a player with Armor Plating: the host rolls the reflects once, and every PC takes them in turn.
    public class ArmorPlatingMono : MonoBehaviour
    {
        public List<bool> reflect_rolls;
        int next;

        void Start()
        {
            if (!PhotonNetwork.IsMasterClient) return;
            var rolls = new bool[20];
            for (int i = 0; i < rolls.Length; i++) rolls[i] = Random.value < 0.25f;
            GetComponent<PhotonView>().RPC(nameof(RPCA_Rolls), RpcTarget.All, rolls);
        }

        [PunRPC]
        public void RPCA_Rolls(bool[] rolls) => reflect_rolls = new List<bool>(rolls);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Reflect() => reflect_rolls[next++ % reflect_rolls.Count];
    }
}

// Stand-in for Rounds With Friends' plugin: its game mode is made UnboundLib's current one.
using BepInEx;
using Photon.Pun;
using RWF.GameModes;
using UnboundLib.GameModes;
using UnityEngine;

namespace RWF
{
    [BepInPlugin("io.olavim.rounds.rwf", "Rounds With Friends", "2.2.0")]
    public partial class RWFMod : BaseUnityPlugin
    {
        void Awake()
        {
            var go = new GameObject("RWFGameMode");
            DontDestroyOnLoad(go);
            go.AddComponent<PhotonView>().ViewID = 900;
            GameModeManager.CurrentHandler = new RWFGameModeHandler(go.AddComponent<RWFGameMode>());
        }
    }
}

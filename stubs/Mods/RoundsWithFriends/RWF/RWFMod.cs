// Stand-in for Rounds With Friends' plugin: its custom-property keys, and its game mode made UnboundLib's current one.
using BepInEx;
using Photon.Pun;
using RWF.GameModes;
using UnboundLib.GameModes;
using UnityEngine;

namespace RWF
{
    [BepInPlugin("io.olavim.rounds.rwf", "Rounds With Friends", "2.2.0")]
    public class RWFMod : BaseUnityPlugin
    {
        // The Photon custom-property key Rounds With Friends stores a value under.
        public static string GetCustomPropertyKey(string prop) => "io.olavim.rounds.rwf/" + prop;

        void Awake()
        {
            var go = new GameObject("RWFGameMode");
            DontDestroyOnLoad(go);
            go.AddComponent<PhotonView>().ViewID = 900;
            GameModeManager.CurrentHandler = new RWFGameModeHandler(go.AddComponent<RWFGameMode>());
        }
    }
}

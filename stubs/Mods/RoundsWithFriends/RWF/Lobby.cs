// Stand-in for Rounds With Friends' private-room lobby: hosting, the characters each player lists, their selectors, starting the match.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using Photon.Pun;
using Photon.StandIn;
using TMPro;
using UnboundLib.GameModes;
using UnityEngine;
using UnityEngine.SceneManagement;
using RPlayer = Photon.Realtime.Player;

namespace RWF
{
    // One character a player brings to the lobby; each player lists theirs in the "players" property.
    public class LobbyCharacter
    {
        public int actorID, localID;
        public LobbyCharacter(int actorID, int localID) { this.actorID = actorID; this.localID = localID; }
        public int uniqueID => actorID * 1000 + localID;
    }

    public class AdditionalPlayerData { public LobbyCharacter character; }

    public static class PlayerExtensions
    {
        static readonly ConditionalWeakTable<Player, AdditionalPlayerData> data = new ConditionalWeakTable<Player, AdditionalPlayerData>();
        // character: the lobby character the player was made for (none for a player added otherwise).
        public static AdditionalPlayerData GetAdditionalData(this Player player) => data.GetOrCreateValue(player);
    }

    public static class NetworkConnectionHandlerExtensions
    {
        // Hosts a private room on the region connected to (connecting first if needed) and opens the lobby.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void HostPrivate(this NetworkConnectionHandler instance) => instance.StartCoroutine(Host(instance));

        static IEnumerator Host(NetworkConnectionHandler nch)
        {
            if (!PhotonNetwork.IsConnected) nch.Connect();
            while (!PhotonNetwork.IsConnectedAndReady) { if (!PhotonNetwork.IsConnected) yield break; yield return null; }
            Cloud.JoinRoom(PhotonNetwork.LocalPlayer.NickName + "'s room");
            PrivateRoomHandler.Open();
        }
    }

    public class PrivateRoomHandler : MonoBehaviour
    {
        public static PrivateRoomHandler instance;
        // This PC's controllers by the localID of the character each plays.
        public Dictionary<int, int> devicesToUse = new Dictionary<int, int>();
        public bool IsOpen { get; set; }
        public bool lockReadies { get; set; }

        internal static LobbyCharacter[] Characters(RPlayer p) => p.CustomProperties[RWFMod.GetCustomPropertyKey("players")] as LobbyCharacter[] ?? new LobbyCharacter[0];

        // A new room gets a new lobby UI (PrivateRoom/Main/Group holds its buttons), kept across scene loads.
        internal static void Open()
        {
            if (instance != null) DestroyImmediate(instance.gameObject);
            var root = new GameObject("PrivateRoom");
            DontDestroyOnLoad(root);
            var main = new GameObject("Main");
            main.transform.SetParent(root.transform);
            new GameObject("Group").transform.SetParent(main.transform);
            main.AddComponent<VersusDisplay>();
            instance = root.AddComponent<PrivateRoomHandler>();
            instance.IsOpen = true;
        }

        void Awake() => SceneManager.sceneLoaded += Loaded;
        void OnDestroy() => SceneManager.sceneLoaded -= Loaded;
        // Back in the Main scene while in a room (the match ended): the lobby shows again.
        void Loaded(Scene s, LoadSceneMode m) { if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode) IsOpen = true; }

        // Takes one of this PC's characters out of the lobby, with its selector and controller.
        public IEnumerator RemovePlayer(LobbyCharacter character)
        {
            var me = PhotonNetwork.LocalPlayer;
            me.SetCustomProperties(new Hashtable { [RWFMod.GetCustomPropertyKey("players")] = Characters(me).Where(c => c.localID != character.localID).ToArray() });
            devicesToUse.Remove(character.localID);
            var vd = VersusDisplay.instance;
            if (vd._playerSelectorGOs.TryGetValue(character.uniqueID, out var go) && go != null) PhotonNetwork.Destroy(go);
            vd._playerSelectorGOs.Remove(character.uniqueID);
            vd._playerSelectorGOsCreated.Remove(character.uniqueID);
            yield break;
        }

        // The host starts the match: lobby and room close, and the current game mode (Rounds With Friends') starts it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartGame()
        {
            if (!PhotonNetwork.IsMasterClient) return;
            IsOpen = false;
            PhotonNetwork.CurrentRoom.IsOpen = false;
            (GameModeManager.CurrentHandler?.GameMode as GameModes.RWFGameMode)?.StartGame();
        }
    }

    // The lobby's character cards, by the character's uniqueID.
    public class VersusDisplay : MonoBehaviour
    {
        public static VersusDisplay instance;
        public Dictionary<int, GameObject> _playerSelectorGOs = new Dictionary<int, GameObject>();
        public List<int> _playerSelectorGOsCreated = new List<int>();

        void Awake() => instance = this;

        // Makes, once each, the selector of every character of this PC that has a controller; the
        // other players' selectors come from their PCs.
        void Update()
        {
            var prh = PrivateRoomHandler.instance;
            if (prh == null || !prh.IsOpen || !PhotonNetwork.InRoom) return;
            foreach (var c in PrivateRoomHandler.Characters(PhotonNetwork.LocalPlayer))
                if (prh.devicesToUse.ContainsKey(c.localID) && !_playerSelectorGOsCreated.Contains(c.uniqueID))
                {
                    _playerSelectorGOsCreated.Add(c.uniqueID);
                    UI.PrivateRoomCharacterSelectionInstance.Make(PhotonNetwork.LocalPlayer, c.localID);
                }
        }
    }
}

namespace RWF.UI
{
    // A character's card in the lobby: its name, its face picture and the face slots to pick from.
    public class PrivateRoomCharacterSelectionInstance : MonoBehaviourPun
    {
        public HoverEvent[] buttons;
        public int uniqueID;
        public TextMeshProUGUI nameText;
        int currentFace;

        // A selector as PhotonNetwork.Instantiate makes it on this PC: for one of this PC's characters,
        // or arriving from the owner's PC.
        public static PrivateRoomCharacterSelectionInstance Make(RPlayer owner, int localID)
        {
            var go = new GameObject("CharacterSelector");
            if (VersusDisplay.instance != null) go.transform.SetParent(VersusDisplay.instance.transform);
            var view = MainScene.View(go, owner);
            view.InstantiationData = new object[] { owner.ActorNumber, localID };
            var sel = go.AddComponent<PrivateRoomCharacterSelectionInstance>();
            sel.OnPhotonInstantiate(new PhotonMessageInfo(owner, PhotonNetwork.ServerTimestamp, view));
            return sel;
        }

        void Awake()
        {
            nameText = new GameObject("Name").AddComponent<TextMeshProUGUI>();
            nameText.transform.SetParent(transform);
            var portrait = new GameObject("Portrait").AddComponent<CharacterCreatorPortrait>();
            portrait.transform.SetParent(transform);
            var face = new GameObject("Face").AddComponent<CharacterCreatorItemEquipper>();
            face.itemParent = face.gameObject;
            face.transform.SetParent(portrait.transform);
            buttons = Enumerable.Range(0, 4).Select(i => new GameObject("Face" + i).AddComponent<HoverEvent>()).ToArray();
            foreach (var b in buttons) b.transform.SetParent(transform);
        }

        // Sets the card up for its character, found in the owner's "players" list; a card whose
        // character isn't listed here (yet) stays blank and unregistered.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPhotonInstantiate(PhotonMessageInfo info)
        {
            var d = photonView.InstantiationData;
            var owner = PhotonNetwork.CurrentRoom?.GetPlayer((int)d[0]);
            var c = owner == null ? null : PrivateRoomHandler.Characters(owner).FirstOrDefault(x => x.localID == (int)d[1]);
            if (c == null) return;
            uniqueID = c.uniqueID;
            nameText.text = c.localID == 0 ? owner.NickName : owner.NickName + " " + (c.localID + 1);
            VersusDisplay.instance._playerSelectorGOs[uniqueID] = gameObject;
        }

        // The owner picked face slot faceID; only the owner's own card shows just that slot.
        [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
        public void RPCO_SelectFace(int faceID)
        {
            currentFace = faceID;
            if (photonView.IsMine) for (int i = 0; i < buttons.Length; i++) buttons[i].gameObject.SetActive(i == faceID);
        }

        // Another PC asks which face slot this (own) card has picked.
        [PunRPC]
        public void RPCS_RequestSelectedFace(int askerActor) => photonView.RPC(nameof(RPCO_SelectFace), PhotonNetwork.CurrentRoom.GetPlayer(askerActor), currentFace);
    }
}

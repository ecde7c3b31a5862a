// Stand-in for GameSaver (its lobby LOAD button, save selection, Steam ID table) and Steamworks' signed-in user.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using GameSaver.Network;
using GameSaver.Util;
using Photon.Pun;
using Steamworks;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnboundLib.Utils.UI;
using UnityEngine;

namespace Steamworks
{
    public struct CSteamID { public ulong m_SteamID; }

    // Steam sign-in is not rebuilt: this PC's id is what is set here.
    public static class SteamUser
    {
        public static ulong signedIn = 76561197960265729UL;
        public static CSteamID GetSteamID() => new CSteamID { m_SteamID = signedIn };
    }
}

namespace GameSaver
{
    [BepInPlugin("ot.dan.rounds.gamesaver", "GameSaver", "1.0.0")]
    public class GameSaverPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            var go = new GameObject("LobbyMonitor");
            DontDestroyOnLoad(go);
            go.AddComponent<LobbyMonitor>();
            GameModeManager.AddHook(GameModeHooks.HookGameStart, SaveManager.GameStart);
        }
    }
}

namespace GameSaver.Network
{
    public class LobbyMonitor : MonoBehaviourPunCallbacks
    {
        public static LobbyMonitor Instance { get; private set; }
        void Awake() => Instance = this;

        // The host's private-room lobby gets the LOAD button once it shows.
        void Update()
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode || !PhotonNetwork.IsMasterClient) return;
            var group = GameObject.Find("PrivateRoom/Main/Group");
            if (group != null && group.transform.Find("LOAD_SAVE") == null) LoadSaveButton();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadSaveButton()
        {
            var group = GameObject.Find("PrivateRoom/Main/Group");
            if (group != null) MenuHandler.CreateButton("LOAD", group).name = "LOAD_SAVE";
        }

        public override void OnJoinedRoom() => SendSteamId(PhotonNetwork.LocalPlayer.ActorNumber, SteamUser.GetSteamID().m_SteamID);

        public static void SendSteamId(int actorNumber, ulong steamId) => NetworkingManager.RPC(typeof(LobbyMonitor), nameof(SyncSteamId), actorNumber, steamId.ToString());

        // A player's Steam ID arrived: the table is started over with it.
        [UnboundRPC, MethodImpl(MethodImplOptions.NoInlining)]
        public static void SyncSteamId(int player, string serializedSteamId) =>
            SteamManager.steamIds = new Dictionary<int, ulong> { [player] = ulong.Parse(serializedSteamId) };
    }
}

namespace GameSaver.Util
{
    // Steam ID by actor number: saved players are matched by it, then by name.
    public static class SteamManager { public static Dictionary<int, ulong> steamIds = new Dictionary<int, ulong>(); }

    // Saves are {config}/Saves/Game-*/game.json with save<n>.json beside it.
    public static class SaveManager
    {
        [Serializable] public class GameData { }
        [Serializable] public class SaveData { public int round; public List<string> seralizedPlayers = new List<string>(); }

        public static SaveData _selectedSave;

        public static void SelectSave(GameData game, SaveData save) => _selectedSave = save;

        // At the game start the ID table starts over, holding only this PC's own ID.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerator GameStart(IGameModeHandler gm)
        {
            SteamManager.steamIds = new Dictionary<int, ulong>();
            yield return null;
            SteamManager.steamIds[PhotonNetwork.LocalPlayer.ActorNumber] = SteamUser.GetSteamID().m_SteamID;
        }
    }
}

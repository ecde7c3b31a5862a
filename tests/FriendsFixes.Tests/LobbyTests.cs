using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using GameSaver.Network;
using GameSaver.Util;
using Photon.Pun;
using Photon.StandIn;
using RoundsWithBots.Extensions;
using RWF;
using RWF.Algorithms;
using RWF.GameModes;
using RWF.UI;
using TMPro;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace FriendsFixes.Tests
{
    [Collection("game")]
    public class LobbyTests
    {
        readonly GameFixture game;
        public LobbyTests(GameFixture game) { this.game = game; }

        /// <summary>
        /// Its constructor makes itself the current handler at once, so a test that builds one must
        /// install another handler afterwards, as the bot-team test does.
        /// </summary>
        class ModeBehaviour : MonoBehaviour { }
        class Mode : GameModeHandler
        {
            public Mode(bool teams) : base("Test", new GameObject("Mode").AddComponent<ModeBehaviour>(), teams) { GameModeManager.CurrentHandler = this; }
            public override void PlayerLeft(Player leftPlayer) { }
        }

        /// <summary>
        /// A given nick goes to Cloud.Reset, as the resume test does to host as Ann.
        /// </summary>
        PrivateRoomHandler Host(string nick = null)
        {
            Cloud.Reset(1, nick);
            SceneManager.LoadScene("Main");
            NetworkConnectionHandler.instance.HostPrivate();
            game.Run(0.2f);
            GameModeManager.CurrentHandler = new RWFGameModeHandler(RWFGameMode.instance);
            return PrivateRoomHandler.instance;
        }
        /// <summary>
        /// Writes the player's lobby list under the players key, one LobbyCharacter per local id,
        /// each tagged with the player's actor number.
        /// </summary>
        static void Chars(Photon.Realtime.Player p, params int[] ids) =>
            p.SetCustomProperties(new Hashtable { [RWFMod.GetCustomPropertyKey("players")] = ids.Select(i => new LobbyCharacter(p.ActorNumber, i)).ToArray() });
        /// <summary>
        /// Lists the character items under c, with the (Clone) suffix removed so the names compare
        /// as plain words.
        /// </summary>
        static string Items(Component c) => string.Join(" ", c.GetComponentsInChildren<CharacterItem>().Select(i => i.name.Replace("(Clone)", "")));
        static string NameOf(Player p) => p.GetComponentInChildren<PlayerName>().GetComponent<TextMeshProUGUI>().text;
        string Log(int mark) => string.Join("\n", game.FixLog(mark));

        [Fact]
        public void MissingLobbyCharactersAreRebuilt()
        {
            var prh = Host();
            var vd = VersusDisplay.instance;
            var me = PhotonNetwork.LocalPlayer;
            var bob = Cloud.AddRemote(2, "Bob");
            var early = PrivateRoomCharacterSelectionInstance.Make(bob, 0); // came before Bob's list: left blank
            Chars(bob, 0, 1);
            prh.devicesToUse[0] = 0;
            Chars(me, 0, 1); // #1 has no controller
            game.Run(0.1f);
            // The local player's first selector is removed; reopening the room must rebuild it.
            UnityEngine.Object.DestroyImmediate(vd._playerSelectorGOs[1000]);
            NetworkingManager.sent.Clear();
            int mark = game.Mark();
            // While the room is closed, nothing tagged [lobby] may be logged over 10 s.
            prh.IsOpen = false;
            game.Run(10f, 0.1f);
            Assert.DoesNotContain("[lobby]", Log(mark));
            prh.IsOpen = true;
            game.Run(10f, 0.1f);
            // Reopened, the removed selector is rebuilt, Bob's early blank instance is kept rather
            // than replaced, RPCA_Rebuild goes out with 2 and 1, and the local list is cut to id
            // 0, the one with a device.
            Assert.True(vd._playerSelectorGOs[1000] != null);
            Assert.Equal(early.gameObject, vd._playerSelectorGOs[2000]);
            Assert.Contains(NetworkingManager.sent, s => s.Item2 == "RPCA_Rebuild" && (int)s.Item3[0] == 2 && (int)s.Item3[1] == 1);
            Assert.Equal(new[] { 0 }, ((LobbyCharacter[])me.CustomProperties[RWFMod.GetCustomPropertyKey("players")]).Select(c => c.localID));
        }

        [Fact]
        public void FriendsLobbyPicturesKeepTheirOwnFace()
        {
            Host();
            var bob = Cloud.AddRemote(2, "Bob");
            // The saved face is all zeros; Bob's picture gets face values 2, 2, 1, 2 through
            // RPCA_SetFace.
            CharacterCreatorPortrait.savedFace = PlayerFace.CreateFace(0, default, 0, default, 0, default, 0, default);
            var mine = PrivateRoomCharacterSelectionInstance.Make(PhotonNetwork.LocalPlayer, 0);
            var his = PrivateRoomCharacterSelectionInstance.Make(bob, 0);
            his.GetComponentInChildren<CharacterCreatorItemEquipper>().RPCA_SetFace(2, default, 2, default, 1, default, 2, default);
            game.Run(3f);
            // After 3 s each picture must show its own face: Bob's items from his values, the
            // local one from the saved zeros, and Bob is asked once for his selected face.
            Assert.Equal("Eyes2 Mouth2 Glasses Scarf", Items(his));
            Assert.Equal("Eyes0 Mouth0 Hat Hat", Items(mine));
            Assert.Single(Cloud.Sent, s => s.Method == "RPCS_RequestSelectedFace" && s.Target == bob);
            // Bob's answer selects face 2, so after 1.1 s only the third button is shown.
            Cloud.ReceiveRpc(his.photonView, "RPCO_SelectFace", bob, 2);
            game.Run(1.1f);
            Assert.Equal(new[] { false, false, true, false }, his.buttons.Select(b => b.gameObject.activeSelf));
        }

        [Fact]
        public void BotsGetTheirOwnTeamOnceEveryoneHasTheFix()
        {
            var prh = Host();
            var bob = Cloud.AddRemote(2, "Bob");
            MainScene.MakePlayer(0, 0).GetAdditionalData().character = new LobbyCharacter(1, 0);
            MainScene.MakePlayer(1, 1, bob).GetAdditionalData().character = new LobbyCharacter(2, 0);
            var bots = new[] { MainScene.MakePlayer(2, 0), MainScene.MakePlayer(3, 0) };
            // A mode without teams; Bob has not set ffBotTeam, so the bots keep team 0 and the log
            // names him.
            new Mode(false);
            int mark = game.Mark();
            prh.StartGame();
            Assert.Contains("[bot team] not changed: Bob", Log(mark));
            Assert.Equal(new[] { 0, 0 }, bots.Select(p => p.teamID));
            // With Bob's ffBotTeam set, the two bots take teams 2 and 3, after the humans' 0 and
            // 1; in a team mode they get teams 0 and 1 instead.
            bob.SetCustomProperties(new Hashtable { ["ffBotTeam"] = 1 });
            prh.StartGame();
            Assert.Equal(new[] { 2, 3 }, bots.Select(p => p.teamID));
            foreach (var p in bots) p.teamID = 0;
            new Mode(true);
            prh.StartGame();
            Assert.Equal(new[] { 0, 1 }, bots.Select(p => p.teamID));
            // Replaces the handler that new Mode(true) installed.
            GameModeManager.CurrentHandler = new RWFGameModeHandler(RWFGameMode.instance);
        }

        [Fact]
        public void StartGameSwitchesTheGameModeOn()
        {
            var prh = Host();
            Cloud.AddRemote(2, "Bob");
            var mode = RWFGameMode.instance.gameObject;
            // The mode object is switched off before the start; two StartGame calls must turn it
            // back on, start play, and log the switch once.
            mode.SetActive(false);
            int mark = game.Mark();
            prh.StartGame();
            prh.StartGame();
            Assert.True(mode.activeSelf && GameManager.instance.isPlaying);
            Assert.Single(game.FixLog(mark), l => l.Contains("[game mode] 'Deathmatch' was switched off"));
            // Stops what the started mode left running so it does not carry into later tests on
            // the shared fixture.
            RWFGameMode.instance.StopAllCoroutines();
        }

        [Fact]
        public void SpawnFallbackPlacesTeamsWhenTheSpawnCodeFails()
        {
            SceneManager.LoadScene("Main");
            var ps = new List<Player> { MainScene.MakePlayer(0, 0), MainScene.MakePlayer(1, 1), MainScene.MakePlayer(2, 1) };
            var pts = UnityEngine.Object.FindObjectsOfType<SpawnPoint>();
            int mark = game.Mark();
            // With the scene's spawn points the third player gets x 9 and nothing about spawn
            // points is logged.
            Assert.Equal(9f, GeneralizedSpawnPositions.GetSpawnDictionary(ps, pts)[ps[2]].x);
            Assert.DoesNotContain("spawn points", Log(mark));
            // With every point switched off, and then with none passed at all, the spawn code
            // throws ArgumentOutOfRangeException and the fallback places teams: player 0 at (-8,
            // 2), player 2 at x 9.2, and in the empty case players 1 and 2, both on team 1, 1.2
            // apart with player 0 to their left.
            foreach (var s in pts) s.gameObject.SetActive(false);
            var d = GeneralizedSpawnPositions.GetSpawnDictionary(ps, pts);
            Assert.Equal(new Vector2(-8f, 2f), d[ps[0]]);
            Assert.Equal(9.2f, d[ps[2]].x, 3);
            d = GeneralizedSpawnPositions.GetSpawnDictionary(ps, new SpawnPoint[0]);
            Assert.Equal(1.2f, d[ps[2]].x - d[ps[1]].x, 3);
            Assert.True(d[ps[0]].x < d[ps[1]].x);
            Assert.Equal(2, game.FixLog(mark).Count(l => l.Contains("map has no usable spawn points (ArgumentOutOfRangeException)")));
        }

        [Fact]
        public void HostRegionHostsThereAndTestsPings()
        {
            var config = game.Plugins.OfType<Plugin>().First().Config;
            // Binding the same section and key again gives back the existing entry; its default
            // must be auto, and it is set to auto before the test.
            var region = config.Bind("Online", "Host region", "auto", "");
            Assert.Equal("auto", region.DefaultValue);
            region.Value = "auto";
            Cloud.Reset();
            SceneManager.LoadScene("Main");
            Cloud.Connect("eu");
            var menu = Unbound.OpenMenu("Friends Fixes");
            var buttons = menu.GetComponentsInChildren<Button>();
            var result = menu.GetComponentsInChildren<TextMeshProUGUI>().Last();
            // Two presses of the first button from auto leave us, which must be written to the
            // config file and shown on the button.
            buttons[0].onClick.Invoke();
            buttons[0].onClick.Invoke();
            Assert.Contains("Host region = us", File.ReadAllText(config.ConfigFilePath));
            Assert.StartsWith("HOST ON: US EAST", buttons[0].GetComponentInChildren<TextMeshProUGUI>().text);
            int mark = game.Mark();
            NetworkConnectionHandler.instance.HostPrivate();
            game.Run(1f);
            // Hosting then uses that region and logs a ping of 100 ms.
            Assert.Contains("[host region] hosting on us (ping 100 ms)", Log(mark));
            // The second button refuses to test pings while in a room; after Cloud.Reset it runs
            // the test, given 15 s of game time.
            buttons[1].onClick.Invoke();
            Assert.StartsWith("Leave the lobby/game first", result.text);
            Cloud.Reset();
            buttons[1].onClick.Invoke();
            game.Run(15f, 0.05f);
            // The setting is put back before the asserts, so a failed assert still leaves auto for
            // the other tests.
            region.Value = "auto";
            Assert.Contains("US East 100 ms", result.text);
            Assert.Contains("Fastest for you: Europe", result.text);
        }

        [Fact]
        public void BotNamesAndColoursShowEverywhere()
        {
            GameFixture.Fresh();
            var off = MainScene.MakePlayer(1, 1);
            off.data.GetAdditionalData().IsBot = true;
            // An offline bot's name is shown at once, with no network message.
            BotNames.Set(off, "Offline Bot");
            Assert.Equal("Offline Bot", NameOf(off));

            Host();
            var me = MainScene.MakePlayer(0, 0);
            var bot = MainScene.MakePlayer(1, 1);
            bot.data.GetAdditionalData().IsBot = true;
            PrivateRoomHandler.instance.devicesToUse[0] = 0;
            Chars(PhotonNetwork.LocalPlayer, 0);
            Engine.PressKey(KeyCode.Tab);
            game.Run(0.1f);
            NetworkingManager.sent.Clear();
            // The name carries tags, a line break and 30 z's; naming the non-bot and two colours
            // follow, and only three messages are expected from the four calls.
            BotNames.Set(bot, "<Robo>\n" + new string('z', 30));
            BotNames.Set(me, "Hacker");
            BotNames.SetColor(bot, 5);
            BotNames.SetColor(bot, 40);
            Assert.Equal(new[] { "RPCA_BotName", "RPCA_BotName", "RPCA_BotColor" }, NetworkingManager.sent.Select(s => s.Item2));
            game.Run(0.6f);
            // The shown name is Robo and 20 z's, with the brackets and line break gone and the
            // rest shortened; the non-bot keeps its own name and has no bot name, and the kept
            // colour is 5, not 40.
            string name = "Robo" + new string('z', 20);
            Assert.Equal(new[] { name, name, null }, new[] { NameOf(bot), BotNames.NameFor(bot), BotNames.NameFor(me) });
            Assert.Equal("Player 1", NameOf(me));
            Assert.Equal(5, UnboundLib.Extensions.PlayerExtensions.painted[bot]);
            Assert.Equal(name, UnityEngine.Object.FindObjectsOfType<TabInfo.Utils.PlayerFrame>().Single(f => f.player == bot).NameText.text);
            Assert.Equal(name, VersusDisplay.instance._playerSelectorGOs[1000].GetComponent<PrivateRoomCharacterSelectionInstance>().nameText.text);
        }

        [Fact]
        public void ResumeLastGameSelectsTheNewestSave()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Paths.ConfigPath, "Saves", "Game-1")).FullName;
            File.WriteAllText(Path.Combine(dir, "game.json"), "{}");
            // Game-1 holds a round 3 save with Ann and Bob; Game-2's round 5 save is made an hour
            // older, so the newest save, not the highest round, must be chosen.
            File.WriteAllText(Path.Combine(dir, "save3.json"), JsonUtility.ToJson(new SaveManager.SaveData { round = 3, seralizedPlayers = { "{\"name\":\"Ann\"}", "{\"name\":\"Bob\"}" } }));
            var older = Directory.CreateDirectory(Path.Combine(Paths.ConfigPath, "Saves", "Game-2")).FullName;
            File.WriteAllText(Path.Combine(older, "game.json"), "{}");
            File.WriteAllText(Path.Combine(older, "save5.json"), JsonUtility.ToJson(new SaveManager.SaveData { round = 5 }));
            File.SetLastWriteTimeUtc(Path.Combine(older, "save5.json"), System.DateTime.UtcNow.AddHours(-1));
            var prh = Host("Ann");
            var resume = GameObject.Find("PrivateRoom/Main/Group/FF_RESUME");
            var label = resume.GetComponentInChildren<TextMeshProUGUI>();
            Assert.Equal("RESUME LAST GAME (round 3, 0 min ago)", label.text);
            // The resume button sits right after the load button.
            Assert.Equal(GameObject.Find("PrivateRoom/Main/Group/LOAD_SAVE").transform.GetSiblingIndex() + 1, resume.transform.GetSiblingIndex());
            resume.GetComponent<Button>().onClick.Invoke();
            Assert.Equal(3, SaveManager._selectedSave.round);
            // Selecting it loads round 3 and waits for Bob, the save's other player; once Bob
            // joins, the label turns to START and his status to BACK.
            Assert.Equal("RESUME READY (ROUND 3) - WAITING FOR BOB", label.text);
            Assert.Contains("WAITING</color>  Bob", GameObject.Find("FF_ResumeReady").GetComponentInChildren<TextMeshProUGUI>().text);
            Cloud.AddRemote(2, "Bob");
            game.Run(1.1f);
            Assert.Equal("RESUME READY (ROUND 3): START!", label.text);
            Assert.Contains("BACK</color>  Bob", GameObject.Find("FF_ResumeReady").GetComponentInChildren<TextMeshProUGUI>().text);
            prh.StartGame();
            int mark = game.Mark();
            // After the game starts, choosing the lobby must reopen the room and log which save
            // was picked.
            ResumeGame.ChooseLobby();
            game.Run(1.5f);
            Assert.True(PhotonNetwork.CurrentRoom.IsOpen);
            Assert.Contains("[resume] selected Game-1/save3.json", Log(mark));
        }

        [Fact]
        public void GameSaverKeepsTheSteamIdsItReceived()
        {
            Cloud.Reset();
            Cloud.JoinRoom();
            game.Run(1.1f);
            // Ids arrive as strings for actors 2 and 3; GameStart is drained by hand, then both
            // must be kept as the matching ulong values.
            LobbyMonitor.SyncSteamId(2, "76561197960265730");
            LobbyMonitor.SyncSteamId(3, "76561197960265731");
            var start = SaveManager.GameStart(null);
            while (start.MoveNext()) { }
            Assert.Equal(new[] { 76561197960265730UL, 76561197960265731UL }, new[] { SteamManager.steamIds[2], SteamManager.steamIds[3] });
            NetworkingManager.sent.Clear();
            // A newcomer is sent the local id together with actor number 1.
            Cloud.AddRemote(4, "Cy");
            game.Run(1.1f);
            Assert.Contains(NetworkingManager.sent, s => s.Item2 == "SyncSteamId" && (int)s.Item3[0] == 1 && (string)s.Item3[1] == "76561197960265729");
        }
    }
}

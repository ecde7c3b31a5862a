using System;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using Photon.StandIn;
using RWF;
using RWF.GameModes;
using TMPro;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace FriendsFixes.Tests
{
    [Collection("game")]
    public class MatchTests
    {
        readonly GameFixture game;
        public MatchTests(GameFixture game) { this.game = game; }

        // A fresh room and Main scene: remote players (actors 2, 3, ...) have player IDs 0, 1, ...; this PC's comes last.
        static RWFGameMode Room(params string[] nicks)
        {
            // Clearing the sent list first means Sent only matches RPCs sent by the current test.
            NetworkingManager.sent.Clear();
            Cloud.Reset(); Cloud.JoinRoom();
            SceneManager.LoadScene("Main");
            // Remote player i is actor i + 2, so Ann is actor 2 and Bo is actor 3; the tests rely
            // on this when they look players up.
            for (int i = 0; i < nicks.Length; i++) MainScene.MakePlayer(i, i, Cloud.AddRemote(i + 2, nicks[i]));
            MainScene.MakePlayer(nicks.Length, nicks.Length);
            return RWFGameMode.instance;
        }

        // Frames until done (20 s at most); before each, every remote player but deaf answers what it was asked.
        void Play(Func<bool> done, int deaf = 0)
        {
            var gm = RWFGameMode.instance;
            // At 1000 frames of 0.02 s each, the loop gives up after 20 s even if done never turns
            // true.
            for (int i = 0; i < 1000 && !done(); i++)
            {
                // Item1 is the actor asked and Item2 the request; the reply is delivered as if
                // that actor sent it. ToList takes a snapshot before any reply is delivered.
                foreach (var r in gm.GetPendingRequests().Where(r => r.Item1 != deaf).ToList())
                    Cloud.ReceiveRpc(gm.photonView, "RPC_SyncResponse", PhotonNetwork.CurrentRoom.GetPlayer(r.Item1), r.Item2);
                game.Run(0.02f);
            }
        }

        /// <summary>
        /// The lobby label carries its key hint, so pressing L later must trigger the same action
        /// as this button.
        /// </summary>
        const string Pause = "FF_PauseOverlay", Bar = "FF_SyncWaitOverlay", Lobby = "BACK TO LOBBY + RESUME  [L]";
        /// <summary>
        /// An absent overlay gives an empty string rather than null, so callers can wait on
        /// Text(Bar) != "".
        /// </summary>
        static string Text(string overlay) => GameObject.Find(overlay)?.GetComponentInChildren<TextMeshProUGUI>().text ?? "";
        static string[] Buttons() => GameObject.Find(Pause).GetComponentsInChildren<Button>().Select(b => b.GetComponentInChildren<TextMeshProUGUI>().text).ToArray();
        static bool Sent(string rpc) => NetworkingManager.sent.Any(s => s.Item2 == rpc);

        [Fact]
        public void APlayerLeavingDuringTheirPickEndsItAndTheMatchGoesOn()
        {
            var gm = Room("Ann", "Bo");
            var cc = CardChoice.instance;
            var ann = PlayerManager.instance.players[0];
            // The bars are cut to two so that the later check shows the count being brought back
            // to three.
            CardBarHandler.instance.cardBars = CardBarHandler.instance.cardBars.Take(2).ToArray();
            gm.StartGame();
            Play(() => cc.IsPicking);
            // Actor 2 is Ann, and she leaves while it is her turn to pick.
            Cloud.RemoveRemote(PhotonNetwork.CurrentRoom.GetPlayer(2));
            // A departed player's ID is moved to 9999, so it can no longer match a live pick slot.
            Assert.Equal(9999, ann.playerID);
            Assert.DoesNotContain(ann, PlayerManager.instance.players);
            Assert.False(cc.IsPicking);
            Assert.DoesNotContain(gm.GetPendingRequests(), r => r.Item1 == 2);
            Assert.Equal(3, CardBarHandler.instance.cardBars.Length);
            Play(() => cc.IsPicking);
            // Once Ann is gone, the next pick falls to Bo, whose player ID is 1.
            Assert.Equal(1, cc.pickrID);
            // Her old ID is skipped later on; her sprite layer errors are swallowed and logged once.
            Assert.False(cc.DoPick(1, 0).MoveNext());
            cc.GetComponentInChildren<CardChoiceVisuals>().Show(0);
            // The once-only warning flag is reset so that two Start calls must produce exactly one
            // log line.
            typeof(Plugin).GetField("spriteLayerWarned", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            int m = game.Mark();
            var layer = ann.GetComponent<SetPlayerSpriteLayer>();
            layer.Start(); layer.Start();
            Assert.Single(game.FixLog(m), l => l.Contains("sprite layer couldn't be set"));
        }

        [Fact]
        public void AMatchStuckBetweenStepsIsReportedAndOffersTheLobby()
        {
            var gm = Room("Ann");
            gm.StartGame();
            int m = game.Mark();
            // The test runs 32 s in 0.1 s steps with no replies fed in, which passes the 30 s
            // stuck threshold.
            game.Run(32f, 0.1f);
            Assert.Single(game.FixLog(m), l => l.Contains("[stuck?] nothing has happened for 30 s. Last step started: GameStart hook from "));
            Assert.Contains("The game looks stuck", Text(Pause));
            Assert.Equal(new[] { Lobby }, Buttons());
            Play(() => CardChoice.instance.IsPicking);
            // The extra 1.1 s lets the stuck overlay close once the match moves on.
            game.Run(1.1f);
            Assert.Null(GameObject.Find(Pause));
        }

        [Fact]
        public void AFriendDroppingPausesTheMatchUntilTheHostChooses()
        {
            var gm = Room("Ann", "Bo", "Cy");
            var room = PhotonNetwork.CurrentRoom;
            gm.StartGame();
            // Actor 3 is Bo, the second remote player.
            Cloud.RemoveRemote(room.GetPlayer(3));
            Play(() => Text(Pause).Contains("GAME PAUSED"));
            Assert.Contains("Bo disconnected", Text(Pause));
            Assert.Equal(new[] { "CONTINUE WITHOUT THEM  [C]", Lobby }, Buttons());
            // The first button is CONTINUE WITHOUT THEM.
            GameObject.Find(Pause).GetComponentInChildren<Button>().onClick.Invoke();
            Play(() => CardChoice.instance.IsPicking);
            Assert.True(Sent("RPCA_Continue"));
            // As a client: the text, no buttons.
            Cloud.SetMaster(room.GetPlayer(2));
            Cloud.RemoveRemote(room.GetPlayer(4));
            Assert.Contains("Cy disconnected", Text(Pause));
            Assert.Empty(Buttons());
            // The host leaves too: alone, this PC hosts, keeps the room and can only go to the lobby.
            Cloud.RemoveRemote(room.GetPlayer(2));
            // With every remote player gone, the test gives the game 2 s to react before checking
            // that the room is kept.
            game.Run(2f);
            Assert.True(PhotonNetwork.InRoom);
            Assert.Equal(new[] { Lobby }, Buttons());
            Engine.PressKey(KeyCode.L);
            game.Run(0.1f);
            Assert.True(Sent("RPCA_ToLobby") && Sent("Exit"));
            Assert.False(GameManager.instance.isPlaying);
            Assert.Null(GameObject.Find(Pause));
            int m = game.Mark();
            // The restart is expected to log the caller that asked for it.
            NetworkConnectionHandler.instance.NetworkRestart();
            Assert.Contains(game.FixLog(m), l => l.Contains("[left room] NetworkRestart called from: "));
        }

        [Fact]
        public void TheHostCanStopWaitingForAFriendWhoseGameStoppedAnswering()
        {
            var gm = Room("Ann", "Bo");
            gm.StartGame();
            // Deaf is set to 2, so Ann never answers and the wait bar appears.
            Play(() => Text(Bar) != "", 2);
            Assert.Contains("Waiting for Ann's game (15 s)", Text(Bar));
            // ffWaitOn publishes the actor numbers this PC is waiting on; here that is only Ann.
            Assert.Equal(new[] { 2 }, (int[])PhotonNetwork.LocalPlayer.CustomProperties["ffWaitOn"]);
            Assert.NotNull(GameObject.Find(Bar).GetComponentInChildren<Button>());
            Engine.PressKey(KeyCode.K);
            Play(() => CardChoice.instance.IsPicking, 2);
            Assert.True(Sent("RPCA_StopWaiting"));
            // Bo's game waits for this one: this PC is behind. Back in the lobby nothing shows.
            PhotonNetwork.CurrentRoom.GetPlayer(3).CustomProperties["ffWaitOn"] = new[] { 1 };
            game.Run(1f);
            Assert.Contains("Your game is behind", Text(Bar));
            RoundEndHandler.Exit();
            game.Run(1f);
            Assert.Null(GameObject.Find(Bar));
        }
    }
}

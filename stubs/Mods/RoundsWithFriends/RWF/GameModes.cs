// Stand-in for Rounds With Friends' game mode: a match played step by step, each step once every PC answered the last one, and the way back to the lobby.
using System;
using System.Collections;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine.SceneManagement;

namespace RWF.GameModes
{
    public class RWFGameModeHandler : GameModeHandler
    {
        public RWFGameModeHandler(RWFGameMode mode) : base("Deathmatch", mode, false) { }
        public override void PlayerLeft(Player leftPlayer) => PlayerManager.instance.players.Remove(leftPlayer);
    }

    public class RWFGameMode : MonoBehaviourPun
    {
        public static RWFGameMode instance;
        public int rounds = 3;
        void Awake() => instance = this;

        // Starts a match; one still running is dropped.
        public void StartGame()
        {
            StopAllCoroutines();
            this.GetPendingRequests().Clear();
            StartCoroutine(DoGame());
        }

        IEnumerator DoGame()
        {
            var gm = GameManager.instance;
            gm.isPlaying = true;
            yield return Hooks(GameModeHooks.HookGameStart);
            for (int r = 0; r < rounds; r++)
            {
                yield return Hooks(GameModeHooks.HookPickStart);
                foreach (int id in PlayerManager.instance.players.Select(p => p.playerID).ToList())
                    yield return Step("Pick" + id, () => CardChoice.instance.DoPick(1, id, 1));
                yield return Hooks(GameModeHooks.HookPointStart);
                yield return Step("Fight", Fight);
                yield return Hooks(GameModeHooks.HookPointEnd);
            }
            yield return Hooks(GameModeHooks.HookGameEnd);
            yield return this.WaitForSyncUp();
            gm.isPlaying = false;
        }

        IEnumerator Hooks(string key) => Step(key, () => GameModeManager.TriggerHook(key));

        // Waits until every other PC answered the last step, asks them to answer this one, then runs it.
        IEnumerator Step(string step, Func<IEnumerator> run)
        {
            yield return this.WaitForSyncUp();
            this.AddPendingRequests(step, PhotonNetwork.PlayerList.Where(p => !p.IsLocal).Select(p => p.ActorNumber));
            photonView.RPC(nameof(RPC_RequestSync), RpcTarget.Others, step);
            yield return run();
        }

        // Lasts until one team at most has players alive; then everyone lives again.
        IEnumerator Fight()
        {
            var gm = GameManager.instance;
            var players = PlayerManager.instance.players;
            gm.battleOngoing = true;
            while (players.Where(p => !p.data.dead).Select(p => p.teamID).Distinct().Count() > 1) yield return null;
            gm.battleOngoing = false;
            foreach (var p in players) p.data.dead = false;
        }

        // Another PC asks for this PC's answer to a step.
        [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
        public void RPC_RequestSync(string step, PhotonMessageInfo info) => photonView.RPC(nameof(RPC_SyncResponse), info.Sender, step);

        [PunRPC]
        public void RPC_SyncResponse(string step, PhotonMessageInfo info) => this.AnswerRequest(info.Sender.ActorNumber, step);
    }
}

namespace RWF
{
    public static class RoundEndHandler
    {
        // Everyone back to the lobby: the match stops and the Main scene loads again.
        [UnboundRPC]
        public static void Exit()
        {
            GameModes.RWFGameMode.instance.StopAllCoroutines();
            SceneManager.LoadScene("Main");
        }
    }
}

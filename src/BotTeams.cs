using System.Linq;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnboundLib;
using UnboundLib.GameModes;
using ExitGames.Client.Photon;
using UnityEngine;

namespace FriendsFixes
{
    /// <summary>
    /// When a private room of Rounds With Friends starts its game online, every bot (a player without a
    /// lobby character of its own on this PC) gets its own team when teams are off, or the smallest team
    /// when they are on. Only done when every player in the room has this version.
    /// </summary>
    internal static class BotTeams
    {
        /// <summary>
        /// Room custom property that shows a player runs this team handling.
        /// </summary>
        const string Key = "ffBotTeam";

        public static string Install(Harmony h)
        {
            var start = AccessTools.Method(AccessTools.TypeByName("RWF.PrivateRoomHandler"), "StartGame");
            if (start == null) return "Rounds With Friends not found; nothing to do.";
            h.Patch(start, prefix: new HarmonyMethod(typeof(BotTeams), nameof(Prefix)));
            return "bots added online get their own team (free-for-all) or the smallest team, when everyone has this version.";
        }

        /// <summary>Announces this version to the room with a custom property of the local player;
        /// Prefix checks every player for it.</summary>
        internal static void Tick()
        {
            if (PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom) return;
            // Set once per room; without this check a property update would be sent every tick.
            if (PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey(Key)) return;
            // Custom properties of the local player are seen by everyone in the room, which is
            // what Prefix reads.
            var caps = new Hashtable();
            caps.Add(Key, 1);
            PhotonNetwork.LocalPlayer.SetCustomProperties(caps);   // setting a property must be the local player's
        }

        static void Prefix()
        {
            try
            {
                if (PhotonNetwork.OfflineMode || PlayerManager.instance == null) return;
                var players = PlayerManager.instance.players.Where(p => p != null).ToList();
                // Ordered by playerID, so the picks below do not depend on the order of the player
                // list. A null answer does not count as a bot.
                var bots = players.Where(p => BotNames.HasLobbyCharacter(p) == false).OrderBy(p => p.playerID).ToList();   // a bot: no lobby character of its own
                if (bots.Count == 0) return;
                var others = PhotonNetwork.PlayerList.Where(pl => !pl.CustomProperties.ContainsKey(Key)).Select(pl => pl.NickName).ToList();
                // Unless every player announced the property, teams stay as they are for all.
                if (others.Count > 0)
                {
                    Plugin.Log.LogInfo("[bot team] not changed: " + string.Join(", ", others) + " need Friends Fixes 1.19.2+");
                    return;
                }
                bool teams = GameModeManager.CurrentHandler?.AllowTeams == true;
                // Non-bot teams are taken first; each bot's pick is added so the next bot is
                // counted against it.
                var taken = players.Except(bots).Select(p => p.teamID).ToList();   // the teams of everyone who is not a bot
                foreach (var p in bots)
                {
                    int team = FriendsFixes.Logic.BotTeam.Pick(taken, teams);
                    Plugin.Log.LogInfo($"[bot team] bot player {p.playerID}: team {p.teamID} -> {team} ({(teams ? "smallest team" : "its own team")})");
                    p.teamID = team;
                    taken.Add(team);   // the next bot goes somewhere else
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[bot team] " + e.Message); }
        }

    }
}

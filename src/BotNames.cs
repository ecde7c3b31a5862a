using System.Reflection;
using System.Text;
using HarmonyLib;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Extensions;
using UnboundLib.Networking;
using UnityEngine;

namespace FriendsFixes
{
    /// <summary>
    /// Per-PC store of the chosen names and colours, keyed by PhotonView ViewID, applied to players
    /// on every PC by Apply.
    /// </summary>
    public static class BotNames
    {
        static float nextApply;

        public static void Set(Player bot, string name)
        {
            // Nothing is sent for a missing bot or a name that is empty once cleaned; the name is
            // cleaned before it goes out so the RPC carries at most 24 characters.
            if (bot == null) return;
            name = Clean(name);
            if (name.Length == 0) return;
            int viewID = bot.data?.view?.ViewID ?? 0;
            // ViewID 0 means the bot has no view yet, so there is nothing to key the entry by.
            if (viewID == 0) return;
            // Offline or outside a room there is no one to send to, so the entry is applied on
            // this PC directly.
            if (PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom)
                RPCA_BotName(viewID, name);
            else
                NetworkingManager.RPC(typeof(BotNames), nameof(RPCA_BotName), viewID, name);
        }

        public static void SetColor(Player bot, int colorID)
        {
            // Only IDs 0 to 31 are accepted, the same range RPCA_BotColor keeps.
            if (bot == null || colorID < 0 || colorID > 31) return;
            int viewID = bot.data?.view?.ViewID ?? 0;
            if (viewID == 0) return;
            if (PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom)
                RPCA_BotColor(viewID, colorID);
            else
                NetworkingManager.RPC(typeof(BotNames), nameof(RPCA_BotColor), viewID, colorID);
        }

        /// <summary>Every PC shows the bot its colour (PlayerExtensions.AssignColorID); bots only.</summary>
        [UnboundRPC]
        public static void RPCA_BotColor(int viewID, int colorID)
        {
            // Checked again on receipt because the RPC can come from any PC.
            if (colorID < 0 || colorID > 31) return;
            // Logged only on a change, so repeated sends of the same colour leave the log quiet.
            if (!colors.TryGetValue(viewID, out var was) || was != colorID)
                Plugin.Log.LogInfo($"[bot names] asked: view {viewID} -> colour {colorID} (bots only)");
            colors[viewID] = colorID;
            Apply();
        }

        /// <summary>Every PC shows the bot its name above the player; bots only.</summary>
        [UnboundRPC]
        public static void RPCA_BotName(int viewID, string name)
        {
            // Cleaned again on receipt: the text from another PC is not assumed to have been
            // cleaned. A name left empty by cleaning keeps the shown name.
            name = Clean(name);
            if (name.Length == 0) return;
            if (!names.TryGetValue(viewID, out var was) || was != name)
                Plugin.Log.LogInfo($"[bot names] asked: view {viewID} -> \"{name}\" (bots only)");
            names[viewID] = name;
            Apply();
        }

        /// <summary>
        /// Called regularly; returns at once while nothing is stored.
        /// </summary>
        internal static void Tick()
        {
            if (names.Count == 0 && colors.Count == 0) return;
            // ViewIDs belong to one room, so entries are dropped once this PC is online but out of
            // a room; kept, they would land on players of the next room.
            if (!PhotonNetwork.OfflineMode && !PhotonNetwork.InRoom) { names.Clear(); colors.Clear(); return; }
            // Unscaled time keeps the refresh going while the game's time scale is 0.
            if (Time.unscaledTime < nextApply) return;
            nextApply = Time.unscaledTime + 0.5f;
            Apply();
            // a name can arrive after the frame was drawn; put it on the scoreboard ourselves, throttled.
            try { ApplyScoreboard(); } catch { }
            // the lobby rows are made before the bot gets its name too, and keep it (no update on them)
            try { if (PlayerManager.instance != null) ApplyLobbyRows(PlayerManager.instance); } catch { }
        }

        /// <summary>The name a PC should show above a player, or null when it has none (UI only).</summary>
        public static string NameFor(Player p)
        {
            try
            {
                var pm = PlayerManager.instance;
                string name;
                // No stored name, or a player this PC should not rename, gives null; any exception
                // also gives null, so UI callers never throw.
                if (p == null || pm == null || p.data?.view == null || !names.TryGetValue(p.data.view.ViewID, out name)) return null;
                return Allowed(p, pm) ? name : null;
            }
            catch { return null; }
        }

        // The scoreboard (TabInfo): it draws PlayerFrames for bots too, and a frame keeps the name
        // it was drawn with.
        static System.Type tabFrame;
        static bool tabLooked;

        static void ApplyScoreboard()
        {
            // Looked up once: when TabInfo is absent the flag still stays set, so the lookup is
            // not repeated each tick.
            if (!tabLooked) { tabLooked = true; tabFrame = AccessTools.TypeByName("TabInfo.Utils.PlayerFrame"); }
            if (tabFrame == null) return;
            foreach (var frame in Object.FindObjectsOfType(tabFrame))
            {
                var t = Traverse.Create(frame);
                string name = NameFor(t.Field("player").GetValue<Player>());
                var text = t.Field("NameText").GetValue<TMPro.TextMeshProUGUI>();
                // Written only when different, so an unchanged frame is not redrawn.
                if (name != null && text != null && text.text != name) text.text = name;
            }
        }

        // The lobby (Rounds With Friends): the team slots are RWF.UI.PrivateRoomCharacterSelectionInstance
        // rows; the ones with uniqueID > 0 show the owner's nick ("<nick>" or "<nick> ...") for a bot.
        static System.Type lobbyRow;
        static bool rowLooked;

        static void ApplyLobbyRows(PlayerManager pm)
        {
            if (!rowLooked) { rowLooked = true; lobbyRow = AccessTools.TypeByName("RWF.UI.PrivateRoomCharacterSelectionInstance"); }
            if (lobbyRow == null) return;
            Player only = null; string name = null; int n = 0;
            foreach (var p in pm.players)
            {
                string s = NameFor(p);
                if (s != null) { only = p; name = s; n++; }
            }
            // Rows are matched by the owner's nick, which is the same for all of one owner's bots,
            // so only a single named bot can be placed.
            if (n != 1) return;                       // 0: nothing to show; 2+: no way to tell the rows apart
            string host = only.data.view.Owner?.NickName;
            if (string.IsNullOrEmpty(host)) return;   // the owner has left: no nick to look for
            foreach (var row in Object.FindObjectsOfType(lobbyRow))
            {
                // Rows with uniqueID 0 or below are skipped and left as they are.
                if (Traverse.Create(row).Field("uniqueID").GetValue<int>() <= 0) continue;
                foreach (var text in ((Component)row).GetComponentsInChildren<TMPro.TextMeshProUGUI>(true))
                    if (text.text == host || text.text.StartsWith(host + " "))
                        text.text = name;
            }
        }

        static void Apply()
        {
            var pm = PlayerManager.instance;
            if (pm == null) return;
            foreach (var p in pm.players)
            {
                if (p == null || p.data?.view == null) continue;
                int viewID = p.data.view.ViewID;
                names.TryGetValue(viewID, out var name);
                // A missing colour reads as 0, a valid colour, so ContainsKey below tells "no
                // colour" apart from colour 0.
                colors.TryGetValue(viewID, out var colorID);
                if (name == null && !colors.ContainsKey(viewID)) continue;
                if (!Allowed(p, pm)) continue;
                if (name != null)
                {
                    var nameText = p.GetComponentInChildren<PlayerName>(true)?.GetComponent<TMPro.TextMeshProUGUI>();
                    if (nameText != null && nameText.text != name) nameText.text = name;
                }
                if (colors.ContainsKey(viewID) && p.colorID() != colorID)
                {
                    // The ID is assigned first; SetColors then repaints the player with it.
                    p.AssignColorID(colorID);
                    p.SetColors();
                }
            }
        }

        /// <summary>Whether this PC shows the chosen name and colour for this player:
        ///   - a player whose view is ours: only when it is a bot;
        ///   - a player with a lobby character of its own: never;
        ///   - a player without one: when no game is running;
        ///   - otherwise when its owner has more than one player here.</summary>
        static bool Allowed(Player p, PlayerManager pm)
        {
            // On the owning PC only bots are renamed, never the local human player.
            if (p.data.view.IsMine) return IsBot(p);
            // null (offline, no Rounds With Friends, or no answer) decides nothing.
            bool? chosen = HasLobbyCharacter(p);
            if (chosen == true) return false;
            if (chosen == false)
                if (GameManager.instance == null || !GameManager.instance.isPlaying) return true;
            // Reached when the lobby answer is null, or false while a game runs. Example: one
            // person with one bot on one PC gives fill 2, so both are renamed on other PCs.
            int actor = p.data.view.OwnerActorNr, fill = 0;
            foreach (var q in pm.players)
                if (q != null && q.data?.view != null && q.data.view.OwnerActorNr == actor) fill++;
            return fill > 1;                 // alone for its owner: a normal player
        }

        /// <summary>Whether Rounds With Friends holds a lobby character for the player on this PC;
        /// null offline, when Rounds With Friends is missing, or when there is no answer.</summary>
        internal static bool? HasLobbyCharacter(Player p)
        {
            try
            {
                // Offline every seat is a local player, so no lobby answer is given.
                if (PhotonNetwork.OfflineMode) return null;   // offline seats are real local players
                if (!rwfLooked)
                {
                    rwfLooked = true;
                    // Resolved once; a null result is kept and gives null from then on.
                    rwfData = AccessTools.Method(AccessTools.TypeByName("RWF.PlayerExtensions"), "GetAdditionalData", new[] { typeof(Player) });
                }
                if (rwfData == null) return null;
                var extra = rwfData.Invoke(null, new object[] { p });
                return extra == null ? (bool?)null : Traverse.Create(extra).Field("character").GetValue() != null;
            }
            catch { return null; }
        }

        static MethodInfo rwfData;
        static bool rwfLooked;

        // RoundsWithBots' CharacterData extension tells whether a player is a bot (IsBot).
        static MethodInfo botData;
        static PropertyInfo isBot;
        static bool botLooked;

        /// <summary>
        /// Any failure, or a missing IsBot, counts as "not a bot", so the chosen name is not shown
        /// on the local player then.
        /// </summary>
        static bool IsBot(Player p)
        {
            try
            {
                if (!botLooked)
                {
                    botLooked = true;
                    botData = AccessTools.Method("RoundsWithBots.Extensions.CharacterDataExtension:GetAdditionalData");
                    isBot = botData == null ? null : AccessTools.Property(botData.ReturnType, "IsBot");
                }
                return isBot != null && (bool)isBot.GetValue(botData.Invoke(null, new object[] { p.data }));
            }
            catch { return false; }
        }

        /// <summary>
        /// Null reads as empty. Example: "  Bob&lt;b&gt;\n" drops '&lt;', '&gt;' and the newline,
        /// then trims to "Bobb". The 24 limit counts leading spaces, so the trimmed name can be
        /// shorter.
        /// </summary>
        static string Clean(string s)
        {
            // at most 24 characters, no control characters, no markup
            var sb = new StringBuilder();
            foreach (char c in s ?? "")
            {
                if (char.IsControl(c) || c == '<' || c == '>') continue;
                if (sb.Length >= 24) break;
                sb.Append(c);
            }
            return sb.ToString().Trim();
        }

        static readonly System.Collections.Generic.Dictionary<int, string> names = new System.Collections.Generic.Dictionary<int, string>();
        static readonly System.Collections.Generic.Dictionary<int, int> colors = new System.Collections.Generic.Dictionary<int, int>();
    }
}

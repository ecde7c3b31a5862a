/*
 * Once a second, while an RWF private lobby is open and readies are unlocked, this compares the
 * characters every player announces in their room properties with RWF's selector objects and
 * repairs any that have had no selector for MissingFor seconds. Install must run first: it looks
 * up RWF's types, fields, properties and methods by reflection, and Tick returns at once while the
 * handler type or its instance field is unresolved. A missing character of ours goes to FixMine.
 * Someone else's goes to FixRemote, which either re-runs the setup of a selector that is already
 * here or sends RPCA_Rebuild so the owner runs FixMine. Static dictionaries keyed by RWF's
 * uniqueID hold the timers and throttles between ticks, and two environment variables switch on a
 * test mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace FriendsFixes
{
    using Player = Photon.Realtime.Player;

    // Rounds With Friends notices a character half-way through joining and rebuilds that character's
    // card - but sometimes the character simply never appears, and then only leaving and rejoining is
    // left...

    // This looks for a character the room says exists but that has had no card for a while, and
    // gets it set up again; a half-made character of our own without a controller is removed instead.
    internal static class LobbyFix
    {
        /// <summary>
        /// MissingFor is how long a character must lack a live selector before a fix; RetryEvery is
        /// the least gap between fixes of one uid, and between rebuild requests honored on the
        /// owner's side.
        /// </summary>
        private const float MissingFor = 8f, RetryEvery = 10f;

        /// <summary>
        /// Reflection handles, all null until Install resolves them.
        /// </summary>
        static Type prhT, vdT, selT;
        static FieldInfo prhInstance, vdInstance, devices, selGOs, created;
        static PropertyInfo isOpen, lockReadies;
        static MethodInfo removePlayer, onInstantiate;
        static string playersKey;

        /// <summary>
        /// Unscaled time before which Tick does nothing, so game pauses or time scale don't change
        /// the one-second pacing.
        /// </summary>
        static float next;
        /// <summary>
        /// uid to the time it was first seen without a selector; cleared whenever the lobby can't
        /// be checked, so the countdown starts over.
        /// </summary>
        static readonly Dictionary<int, float> missingSince = new Dictionary<int, float>();
        /// <summary>
        /// uid to the time of Tick's last fix attempt; unlike missingSince, it is kept across lobby
        /// closes.
        /// </summary>
        static readonly Dictionary<int, float> lastFix = new Dictionary<int, float>();
        static readonly Dictionary<int, float> lastRequest = new Dictionary<int, float>();

        /// <summary>
        /// uid is RWF's uniqueID, the key of its selector dictionary and made list; localID is the
        /// key of the controller map.
        /// </summary>
        class Character { public int actor, localID, uid; public object lobbyCharacter; public Player owner; }

        /// <summary>
        /// "own" breaks one of our selectors, and any other value breaks someone else's; TestBreak
        /// sets it to null, so the break happens once.
        /// </summary>
        internal static string testBreak = Environment.GetEnvironmentVariable("FF_TEST_LOBBYBREAK");
        private static readonly bool testNoFix = Environment.GetEnvironmentVariable("FF_TEST_LOBBYNOFIX") == "1";

        public static string Install()
        {
            // If any of the three types is absent, the rest stay null and Tick stops at its first
            // check.
            prhT = AccessTools.TypeByName("RWF.PrivateRoomHandler");
            vdT = AccessTools.TypeByName("RWF.VersusDisplay");
            selT = AccessTools.TypeByName("RWF.UI.PrivateRoomCharacterSelectionInstance");
            if (prhT == null || vdT == null || selT == null) return "Rounds With Friends not installed; nothing to do.";
            prhInstance = AccessTools.Field(prhT, "instance");
            vdInstance = AccessTools.Field(vdT, "instance");
            devices = AccessTools.Field(prhT, "devicesToUse");
            selGOs = AccessTools.Field(vdT, "_playerSelectorGOs");
            created = AccessTools.Field(vdT, "_playerSelectorGOsCreated");
            isOpen = AccessTools.Property(prhT, "IsOpen");
            lockReadies = AccessTools.Property(prhT, "lockReadies");
            removePlayer = AccessTools.Method(prhT, "RemovePlayer");
            onInstantiate = AccessTools.Method(selT, "OnPhotonInstantiate");
            // The ?. leaves playersKey null when the method isn't found, and the count below
            // includes that.
            playersKey = (string)AccessTools.Method("RWF.RWFMod:GetCustomPropertyKey")
                ?.Invoke(null, new object[] { "players" });
            // For example, if two field names are no longer found, the result reads "2 names not
            // found".
            int missing = new object[] { playersKey, prhInstance, vdInstance, devices, selGOs, created, isOpen, lockReadies, removePlayer, onInstantiate }.Count(x => x == null);
            return missing > 0 ? $"Rounds With Friends changed ({missing} names not found); not active."
                : $"a character that doesn't show up in the lobby is rebuilt after {MissingFor:0} s (no more leaving and rejoining).";
        }

        // All characters in the room: one entry per controller each player tells everyone about
        private static List<Character> Characters()
        {
            List<Character> list = new List<Character>();
            foreach (Player p in PhotonNetwork.CurrentRoom.Players.Values)
            {
                // The "players" property holds an array of lobby characters; a player without it,
                // or with a non-array value, is skipped.
                Array arr = p.CustomProperties[playersKey] as Array;
                if (arr == null) continue;
                for (int i = 0; i < arr.Length; i++)
                {
                    object lobbyCharacter = arr.GetValue(i);
                    if (lobbyCharacter == null) continue;
                    // Traverse reads localID and uniqueID by name because the type isn't known at
                    // compile time.
                    list.Add(new Character { actor = p.ActorNumber, localID = Traverse.Create(lobbyCharacter).Field("localID").GetValue<int>(),
                        uid = Traverse.Create(lobbyCharacter).Property("uniqueID").GetValue<int>(), lobbyCharacter = lobbyCharacter, owner = p });
                }
            }
            return list;
        }

        public static void Tick()
        {
            if (prhT == null || prhInstance == null) return;
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 1f;
            try
            {
                if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode) { missingSince.Clear(); return; }
                MonoBehaviour prh = prhInstance.GetValue(null) as MonoBehaviour;
                MonoBehaviour vd = vdInstance.GetValue(null) as MonoBehaviour;
                // Checks run only while the versus display is active and the room is open with
                // readies unlocked.
                if (prh == null || vd == null || !vd.isActiveAndEnabled || !(bool)isOpen.GetValue(prh)
                    || (bool)lockReadies.GetValue(prh)) { missingSince.Clear(); return; }
                // These are RWF's own collections, so every removal below changes what RWF sees.
                Dictionary<int, GameObject> gos = (Dictionary<int, GameObject>)selGOs.GetValue(vd);
                List<int> made = (List<int>)created.GetValue(vd);
                IDictionary devs = (IDictionary)devices.GetValue(prh);
                List<Character> chars = Characters();
                HashSet<int> present = new HashSet<int>(chars.Select(c => c.uid));

                // Characters that have left the room but are still on RWF's "already made" list
                // (or have a destroyed selector) are forgotten
                int pruned = made.RemoveAll(id => !present.Contains(id) && !gos.ContainsKey(id));
                // ToList snapshots the keys first, since removing from a Dictionary while
                // enumerating its Keys throws.
                foreach (int id in gos.Keys.Where(id => gos[id] == null && !present.Contains(id)).ToList()) gos.Remove(id);
                if (pruned > 0) Plugin.Log.LogInfo($"[lobby] forgot {pruned} left character(s) RWF still had on its 'already made' list");
                foreach (int id in missingSince.Keys.Where(id => !present.Contains(id)).ToList())
                    missingSince.Remove(id);

                // The break happens before the scan, so it is found as missing on later ticks.
                if (testBreak != null) TestBreak(chars, gos, made);

                foreach (Character c in chars)
                {
                    // A live selector resets that character's countdown.
                    if (gos.TryGetValue(c.uid, out GameObject go) && go != null) { missingSince.Remove(c.uid); continue; }
                    // The first sighting only starts the timer. Example: first missing at 100 s,
                    // the first tick at or after 108 s fixes it; missingSince keeps 100, so if
                    // still missing the next attempt waits for lastFix until 118 s.
                    if (!missingSince.TryGetValue(c.uid, out float since)) { missingSince[c.uid] = Time.unscaledTime; continue; }
                    if (Time.unscaledTime - since < MissingFor) continue;
                    if (lastFix.TryGetValue(c.uid, out float last) && Time.unscaledTime - last < RetryEvery) continue;
                    // Stamped before the no-fix branch, so in test mode the warning repeats every
                    // RetryEvery.
                    lastFix[c.uid] = Time.unscaledTime;
                    bool mine = c.actor == PhotonNetwork.LocalPlayer.ActorNumber;
                    if (testNoFix)
                    {
                        Plugin.Log.LogWarning($"[lobby] TEST (no fix): {c.owner.NickName}'s character #{c.localID} still not shown after {Time.unscaledTime - since:0} s");
                        continue;
                    }
                    Plugin.Log.LogWarning($"[lobby] {c.owner.NickName}'s character #{c.localID} hasn't shown on this PC for {Time.unscaledTime - since:0} s (mine={mine}, made={made.Contains(c.uid)}, selector={(gos.ContainsKey(c.uid) ? "destroyed" : "none")}, controller={(mine ? devs.Contains(c.localID).ToString() : "-")}); fixing");
                    if (mine) FixMine(prh, vd, c, gos, made, devs);
                    else FixRemote(c, gos);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[lobby] check failed: " + e.Message); }
        }

        /// <summary>
        /// Matches by the first two instantiation-data values being the owner's actor number and
        /// localID; the result is lazy, so callers materialize it.
        /// </summary>
        private static IEnumerable<MonoBehaviour> SelectorsOf(int actor, int localID)
        {
            return UnityEngine.Object.FindObjectsOfType(selT).Cast<MonoBehaviour>()
                .Where(s => { var d = s.GetComponent<PhotonView>()?.InstantiationData; return d != null && d.Length >= 2 && d[0] is int a && a == actor && d[1] is int l && l == localID; });
        }

        // Without a linked controller the half-made character is removed. Otherwise this character's
        // selectors and RWF's record of them are removed, so RWF's next tick sees the card is missing
        // and creates it itself.
        private static void FixMine(MonoBehaviour prh, MonoBehaviour vd, Character c, Dictionary<int, GameObject> gos, List<int> made, IDictionary devs, bool fromFriend = false)
        {
            // devs is keyed by localID; no entry means no controller is linked to this character.
            if (!devs.Contains(c.localID))
            {
                if (fromFriend) Plugin.Log.LogInfo("[lobby] rebuild request ignored: my character has no controller link (my own check handles it)");
                else
                {
                    Plugin.Log.LogInfo("[lobby] removing my half-made character (no controller linked); press join again");
                    // RWF's RemovePlayer is a coroutine, so its IEnumerator is started on the
                    // handler.
                    prh.StartCoroutine((IEnumerator)removePlayer.Invoke(prh, new object[] { c.lobbyCharacter }));
                }
                return;
            }
            // ToList finishes the scene search before anything is destroyed.
            foreach (MonoBehaviour s in SelectorsOf(c.actor, c.localID).ToList())
            {
                // If the networked destroy throws, the object is at least destroyed locally.
                try { PhotonNetwork.Destroy(s.gameObject); } catch { UnityEngine.Object.Destroy(s.gameObject); }
            }
            gos.Remove(c.uid);
            made.Remove(c.uid);
            Plugin.Log.LogInfo("[lobby] rebuilt my character's selector");
        }

        // Someone else's card never turned up: if their selector is already here, set it up again on
        // this PC; otherwise ask their game to rebuild it
        private static void FixRemote(Character c, Dictionary<int, GameObject> gos)
        {
            // Any entry here points at a destroyed object, because Tick only calls this when no
            // live selector was found.
            gos.Remove(c.uid);
            MonoBehaviour s = SelectorsOf(c.actor, c.localID).FirstOrDefault();
            if (s != null)
            {
                // Their selector is already here - render it from their data
                PhotonView v = s.GetComponent<PhotonView>();
                // Builds the message info Photon would pass on arrival, with the owner as sender,
                // and calls RWF's instantiate callback directly.
                onInstantiate.Invoke(s, new object[] { new PhotonMessageInfo(c.owner, PhotonNetwork.ServerTimestamp, v) });
                Plugin.Log.LogInfo("[lobby] re-ran the setup of " + c.owner.NickName + "'s selector on this PC");
                return;
            }
            // Every receiver but the owner returns at RPCA_Rebuild's first check.
            NetworkingManager.RPC(typeof(LobbyFix), nameof(RPCA_Rebuild), c.actor, c.localID);
            Plugin.Log.LogInfo("[lobby] " + c.owner.NickName + "'s selector never arrived here; asked them to rebuild it");
        }

        [UnboundRPC]
        public static void RPCA_Rebuild(int actor, int localID)
        {
            // Only the character's owner acts.
            if (PhotonNetwork.LocalPlayer.ActorNumber != actor) return;
            try
            {
                MonoBehaviour prh = prhInstance.GetValue(null) as MonoBehaviour;
                MonoBehaviour vd = vdInstance.GetValue(null) as MonoBehaviour;
                if (prh == null || vd == null) return;
                // Looked up in our own announced characters; an unknown one is ignored.
                Character c = Characters().FirstOrDefault(x => x.actor == actor && x.localID == localID);
                if (c == null) return;
                // This throttle is separate from lastFix, so several friends asking at once cause
                // at most one rebuild per RetryEvery.
                if (lastRequest.TryGetValue(c.uid, out float last) && Time.unscaledTime - last < RetryEvery) return;
                lastRequest[c.uid] = Time.unscaledTime;
                Plugin.Log.LogInfo("[lobby] a friend can't see my character; rebuilding it");
                // fromFriend makes a missing controller link only log, so removal stays with the
                // owner's own Tick.
                FixMine(prh, vd, c, (Dictionary<int, GameObject>)selGOs.GetValue(vd), (List<int>)created.GetValue(vd), (IDictionary)devices.GetValue(prh), fromFriend: true);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[lobby] rebuild failed: " + e.Message); }
        }

        private static void TestBreak(List<Character> chars, Dictionary<int, GameObject> gos, List<int> made)
        {
            bool own = testBreak == "own";
            // Takes the first character on the requested side that currently has a live selector;
            // with none, it tries again next tick.
            Character c = chars.FirstOrDefault(x => (x.actor == PhotonNetwork.LocalPlayer.ActorNumber) == own && gos.TryGetValue(x.uid, out GameObject g) && g != null);
            if (c == null) return;
            testBreak = null;
            GameObject go = gos[c.uid];
            // Our selector is destroyed over the network and dropped from the dictionary; someone
            // else's is destroyed only locally, leaving its key pointing at a destroyed object.
            if (own) { PhotonNetwork.Destroy(go); gos.Remove(c.uid); }
            else UnityEngine.Object.Destroy(go);
            Plugin.Log.LogWarning($"[lobby] TEST: broke {(own ? "my" : c.owner.NickName + "'s")} character #{c.localID} (made={made.Contains(c.uid)})");
        }
    }
}

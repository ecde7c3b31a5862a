using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon; // Hashtable lives here, not in Photon.Realtime
using UnityEngine; // MonoBehaviour, Resources.Load, Object, Vector3

namespace FriendsFixes
{
    // Every CharacterItem sits in a numbered list (eyes, mouth, accessories). A mod that adds face
    // items shifts those numbers, so the same number can mean a different item on each PC.
    //
    // Every player shares their own lists by name; when the lists differ, the numbers a player sends are
    // translated by name into this PC's numbers. A player with the same lists keeps the ordinary numbers.

    internal static class FaceIdSync
    {
        private const string KeyHash = "ffFaceHash";
        private const string KeyEyes = "ffFaceE";
        private const string KeyMouths = "ffFaceM";
        private const string KeyDetails = "ffFaceD";

        /// <summary>
        /// Not readonly because it is cleared after the single test drop.
        /// </summary>
        private static bool testDrop = Environment.GetEnvironmentVariable("FF_TEST_FACEDROP") == "1";
        private static readonly HashSet<string> warned = new HashSet<string>();
        private static Type selT;
        private static string[] myEyes;
        private static string[] myMouths;
        private static string[] myDetails;
        private static string myHash;
        private static bool published;
        private static float next;

        public static string Install(Harmony h)
        {
            // Looked up by name. It stays null when that mod is absent, and OwnerOf then skips the
            // character-selection case.
            selT = AccessTools.TypeByName("RWF.UI.PrivateRoomCharacterSelectionInstance");
            if (Environment.GetEnvironmentVariable("FF_TEST_NOFACESYNC") == "1") return "TEST: off.";

            // Priority.First runs these prefixes ahead of default-priority prefixes, so those
            // see the numbers already translated.
            h.Patch(AccessTools.Method(typeof(CharacterCreatorItemEquipper), "RPCA_SetFace"),
                prefix: new HarmonyMethod(typeof(FaceIdSync), nameof(EquipperPrefix)) { priority = Priority.First });
            h.Patch(AccessTools.Method(typeof(Player), "RPCA_SetFace"),
                prefix: new HarmonyMethod(typeof(FaceIdSync), nameof(PlayerPrefix)) { priority = Priority.First });
            return "friends' faces show the same items on every PC, even when your face-item mods differ.";
        }

        private static string Clean(CharacterItem it)
        {
            // Instantiated items carry a "(Clone)" suffix. Stripping it lets the names match those
            // sent from another PC.
            return it == null ? "" : it.name.Replace("(Clone)", "").Trim();
        }

        // The local creator builds this same order, so this is what index X means for this player.
        private static bool ReadMine()
        {
            var l = CharacterCreatorItemLoader.instance;
            if (l == null || l.eyes == null || l.mouths == null || l.accessories == null) return false;
            myEyes = l.eyes.Select(Clean).ToArray();
            myMouths = l.mouths.Select(Clean).ToArray();
            myDetails = l.accessories.Select(Clean).ToArray();
            // The hash may overflow and wrap. The counts at the front keep lists of different
            // lengths from ever comparing equal, e.g. 12 eyes, 10 mouths and 30 details give
            // "12.10.30." plus eight hex digits. The "|" separators keep a name that moves between
            // lists from leaving the hash unchanged.
            unchecked
            {
                int h = 17;
                foreach (string s in myEyes.Concat(new[] { "|" }).Concat(myMouths).Concat(new[] { "|" }).Concat(myDetails))
                    foreach (char c in s) h = h * 31 + c;
                myHash = $"{myEyes.Length}.{myMouths.Length}.{myDetails.Length}.{h:x8}";
            }
            return true;
        }

        public static void Tick()
        {
            // At most once a second. Unscaled time keeps this running when the game's time scale
            // is changed.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 1f;
            // Leaving the room clears the flag, so the lists are shared again in the next room.
            if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode) { published = false; return; }
            if (testDrop)
            {
                // forget one custom detail, so this PC's list really differs from the others
                testDrop = false;
                TestDropFirstCustomDetail();
            }
            // The lists are read once and cached; only a test drop clears myHash to force a
            // re-read.
            if (published) return; // ReadMine only when there's something to publish
            if (myHash == null && !ReadMine()) return;

            try
            {
                Hashtable props = new Hashtable();
                props.Add(KeyHash, myHash);
                props.Add(KeyEyes, myEyes);
                props.Add(KeyMouths, myMouths);
                props.Add(KeyDetails, myDetails);
                PhotonNetwork.LocalPlayer.SetCustomProperties(props);
                // Set only on success, so a failed share is retried a second later.
                published = true;
                Plugin.Log.LogInfo("[faces] shared my face item list (" + myHash + ")");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[faces] could not share item list: " + e.Message); }
        }

        // my number for that same item; -1 if I don't have it. The i-th time this name appears there
        // goes to my i-th time it's there.
        private static int Map(Photon.Realtime.Player owner, string[] theirs, string[] mine, int id, string kind)
        {
            // Without their list, or with a number outside it, the number passes through
            // unchanged.
            if (theirs == null || mine == null || id < 0 || id >= theirs.Length) return id;
            string name = theirs[id];
            // Same name at the same position: nothing to translate.
            if (id < mine.Length && mine[id] == name) return id;
            // Matches by occurrence. Theirs [A, B, A] with id 2 is their second A (before = 1).
            // Mine [A, X, Y, A] gives 3, my second A.
            int before = 0;
            for (int i = 0; i < id; i++) if (theirs[i] == name) before++;
            int seen = 0;
            for (int i = 0; i < mine.Length; i++)
                if (mine[i] == name && seen++ == before) return i;
            // The key holds player, kind and name, so each missing item warns once per player.
            if (warned.Add(owner.ActorNumber + kind + name))
                Plugin.Log.LogWarning("[faces] " + owner.NickName + " wears " + kind + " '" + name
                                      + "', which this PC doesn't have (left off)");
            return -1;
        }

        private static void Translate(Photon.Realtime.Player owner, ref int eyeID, ref int mouthID, ref int detailID, ref int detail2ID)
        {
            // The local face already uses this PC's numbers.
            if (owner == null || owner.IsLocal) return;
            if (myHash == null && !ReadMine()) return;
            Hashtable p = owner.CustomProperties;
            string theirs = p[KeyHash] as string;
            if (theirs == null || theirs == myHash) return; // identical lists, or they predate this patch

            int sentEye = eyeID, sentMouth = mouthID, sentDetail = detailID, sentDetail2 = detail2ID;
            eyeID = Map(owner, p[KeyEyes] as string[], myEyes, eyeID, "eyes");
            mouthID = Map(owner, p[KeyMouths] as string[], myMouths, mouthID, "mouth");
            detailID = Map(owner, p[KeyDetails] as string[], myDetails, detailID, "detail");
            // Both detail slots are looked up in the detail list.
            detail2ID = Map(owner, p[KeyDetails] as string[], myDetails, detail2ID, "detail");
            // Logged once per player and list hash.
            if (warned.Add("t" + owner.ActorNumber + theirs))
                Plugin.Log.LogInfo($"[faces] {owner.NickName}'s face items are numbered differently ({theirs} vs mine {myHash}); translating by name (e.g. {sentEye}/{sentMouth}/{sentDetail}/{sentDetail2} -> {eyeID}/{mouthID}/{detailID}/{detail2ID})");
        }

        // Whose face is being set: the owner of the room's character selection it sits in, or the player
        // currently picking a card when it sits in the card choice visuals.
        private static Photon.Realtime.Player OwnerOf(CharacterCreatorItemEquipper eq)
        {
            if (selT != null)
            {
                Component sp = eq.GetComponentInParent(selT);
                // A selection with no PhotonView gives null, and Translate then leaves the numbers
                // alone.
                if (sp != null) return sp.GetComponent<PhotonView>()?.Owner;
            }
            // A negative pickrID skips this case, so no picker is looked up for it.
            if (eq.GetComponentInParent<CardChoiceVisuals>() != null && CardChoice.instance != null
                && CardChoice.instance.pickrID >= 0)
            {
                // picker type 0 means pickrID is a team id, otherwise it is a player id
                CardChoice cc = CardChoice.instance;
                Player cp = (int)Traverse.Create(cc).Field("pickerType").GetValue() == 0
                    ? PlayerManager.instance.GetPlayersInTeam(cc.pickrID).FirstOrDefault()
                    : PlayerManager.instance.players.FirstOrDefault(x => x.playerID == cc.pickrID);
                return cp?.data?.view?.Owner;
            }
            return null;
        }

        private static void EquipperPrefix(CharacterCreatorItemEquipper __instance,
            ref int eyeID, ref int mouthID, ref int detailID, ref int detail2ID)
        {
            // Errors are only logged, so the original RPC still runs and the face is still set.
            try { Translate(OwnerOf(__instance), ref eyeID, ref mouthID, ref detailID, ref detail2ID); }
            catch (Exception e) { Plugin.Log.LogWarning("[faces] " + e.Message); }
        }

        private static void PlayerPrefix(Player __instance, ref int eyeID, ref int mouthID, ref int detailID, ref int detail2ID)
        {
            try { Translate(__instance.data?.view?.Owner, ref eyeID, ref mouthID, ref detailID, ref detail2ID); }
            catch (Exception e) { Plugin.Log.LogWarning("[faces] " + e.Message); }
        }

        // Drop the first custom-made detail from this PC's list, so its numbering differs from the others.
        internal static void TestDropFirstCustomDetail()
        {
            var l = CharacterCreatorItemLoader.instance;
            // Only details whose name starts with "(CUSTOM)" qualify; with none the list is left
            // as it is.
            int i = System.Array.FindIndex(l.accessories, x => x != null && x.name.StartsWith("(CUSTOM)"));
            if (i < 0) return;
            Plugin.Log.LogWarning($"[faces] TEST: removed detail #{i} {Clean(l.accessories[i])} from this PC's list");
            l.accessories = l.accessories.Where((x, k) => k != i).ToArray();
            // A null hash makes the next Tick or Translate re-read and re-hash the shortened list.
            myHash = null;
        }
    }
}

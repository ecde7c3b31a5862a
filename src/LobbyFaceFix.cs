using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace FriendsFixes
{
    // In the private-room lobby, pictures of other players could show the
    // local player's face items. For pictures of other players this skips
    // FaceUpdated, rebuilds the face from the values the RPC carries, and
    // keeps only the face button the owner picked.
    internal static class LobbyFaceFix
    {
        public static string Install(Harmony h)
        {
            selT = AccessTools.TypeByName("RWF.UI.PrivateRoomCharacterSelectionInstance");
            if (selT == null)
                return "Rounds With Friends not installed; nothing to do.";
            // Setting FF_TEST_NOFACEFIX=1 leaves every patch off.
            if (Environment.GetEnvironmentVariable("FF_TEST_NOFACEFIX") == "1") return "TEST: off.";
            // FaceUpdated is skipped for pictures of other players; your own
            // picture is untouched.
            h.Patch(AccessTools.Method(typeof(CharacterCreatorPortrait), "FaceUpdated"),
                prefix: new HarmonyMethod(typeof(LobbyFaceFix), nameof(FaceUpdatedPrefix)));

            // RPCA_SetFace: keep the face the message carries for other players' pictures.
            h.Patch(AccessTools.Method(typeof(CharacterCreatorItemEquipper), "RPCA_SetFace"),
                prefix: new HarmonyMethod(typeof(LobbyFaceFix), nameof(SetFacePrefix)));
            // Without CreateFace, the Start postfix is not installed.
            createFace = AccessTools.Method(typeof(PlayerFace), "CreateFace");

            // The face slot each other player selected
            var select = AccessTools.Method(selT, "RPCO_SelectFace");
            if (select != null)
                h.Patch(select, prefix: new HarmonyMethod(typeof(LobbyFaceFix), nameof(SelectPrefix)));

            // Re-equip other players' pictures from the face they sent
            if (createFace != null)
                h.Patch(AccessTools.Method(typeof(CharacterCreatorPortrait), "Start"),
                    postfix: new HarmonyMethod(typeof(LobbyFaceFix), nameof(PortraitStartPostfix)));

            return "lobby pictures of other players keep their own face items (yours no longer get copied onto them).";
        }

        // Face slot each other player picked, and when we last asked them for
        // it, both keyed by view id.
        private static readonly Dictionary<int, int> sentSlot = new Dictionary<int, int>();
        private static readonly Dictionary<int, float> asked = new Dictionary<int, float>();

        private static Type selT;
        private static float nextTick;

        // Once a second while in a room: on each other player's selection keep
        // only the face button they picked active, and ask the owner for their
        // pick when it is unknown or the picked button is hidden (at most every 5 s).
        public static void Tick()
        {
            // This runs at most once a second. It uses unscaled time, so it still runs when the
            // time scale is 0.
            if (selT == null || Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 1f;
            if (!PhotonNetwork.InRoom)
            {
                // View ids from an old room may be reused in the next, so stored picks and request
                // times are dropped.
                sentSlot.Clear();
                asked.Clear();
                return;
            }
            try
            {
                foreach (Component sel in UnityEngine.Object.FindObjectsOfType(selT))
                {
                    var pv = sel.GetComponent<PhotonView>();
                    if (pv == null || pv.IsMine || pv.Owner == null) continue;
                    // the selection's face buttons
                    var buttons = Traverse.Create(sel).Field("buttons").GetValue() as HoverEvent[];
                    if (buttons == null || buttons.Length == 0) continue;
                    var active = buttons.Where(b => b != null && b.gameObject.activeSelf).ToList();

                    if (!sentSlot.TryGetValue(pv.ViewID, out int slot))
                    {
                        // A request goes out at most every 5 s per view. The reply arrives through
                        // RPCO_SelectFace into sentSlot.
                        if (!asked.TryGetValue(pv.ViewID, out float t) || Time.unscaledTime - t > 5f)
                        {
                            asked[pv.ViewID] = Time.unscaledTime;
                            pv.RPC("RPCS_RequestSelectedFace", pv.Owner, PhotonNetwork.LocalPlayer.ActorNumber);
                        }
                        continue;
                    }
                    // A slot outside the buttons array, or one with a null button, is ignored.
                    if (slot < 0 || slot >= buttons.Length || buttons[slot] == null) continue;
                    // Keep only the picked button active
                    if (active.Count == 1 && active[0] == buttons[slot]) continue;
                    foreach (var b in active)
                        if (b != buttons[slot]) b.gameObject.SetActive(false);
                    // If the picked button itself is hidden, the owner is asked again, with the
                    // same 5 s limit.
                    if (!buttons[slot].gameObject.activeSelf
                        && (!asked.TryGetValue(pv.ViewID, out float t2) || Time.unscaledTime - t2 > 5f))
                    {
                        asked[pv.ViewID] = Time.unscaledTime;
                        pv.RPC("RPCS_RequestSelectedFace", pv.Owner, PhotonNetwork.LocalPlayer.ActorNumber);
                    }
                    Plugin.Log.LogInfo($"[lobby faces] {pv.Owner.NickName}'s character showed {active.Count} face pictures; kept only slot {slot} (the one they picked)");
                }
            }
            catch (Exception e)
            {
                // One failure ends this tick's pass for all remaining selections.
                Plugin.Log.LogWarning($"[lobby faces] check failed: {e.Message}");
            }
        }

        // For another player's picture: remove the equipped items and keep the
        // face the RPC carries, built with PlayerFace.CreateFace, for the
        // picture's Start to equip.
        private static void SetFacePrefix(CharacterCreatorItemEquipper __instance, int eyeID,
            Vector2 eyeOffset, int mouthID, Vector2 mouthOffset, int detailID, Vector2 detailOffset,
            int detail2ID, Vector2 detail2Offset)
        {
            try
            {
                // This prefix returns void, so the original RPCA_SetFace still runs after it.
                if (__instance.itemParent == null || !OthersPicture(__instance)) return;
                Empty(__instance);
                // Only the latest face per equipper is kept. If createFace is missing, the items
                // are only removed.
                if (createFace != null)
                    received[__instance.GetInstanceID()] = (PlayerFace)createFace.Invoke(null,
                        new object[] { eyeID, eyeOffset, mouthID, mouthOffset, detailID, detailOffset,
                            detail2ID, detail2Offset });
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[lobby faces] {e.Message}"); }
        }

        private static void Empty(CharacterCreatorItemEquipper eq)
        {
            // Destroy the equipped items right away
            for (int c = eq.itemParent.transform.childCount - 1; c >= 0; c--)
            {
                Transform child = eq.itemParent.transform.GetChild(c);
                if (child.GetComponent<CharacterItem>() != null) UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
        }

        // Re-equip another player's picture from the face they sent, or ask
        // the owner for their selected face if none has arrived yet.
        private static void PortraitStartPostfix(CharacterCreatorPortrait __instance)
        {
            try
            {
                if (!OthersPicture(__instance)) { return; }
                var eq = __instance.GetComponentInChildren<CharacterCreatorItemEquipper>();
                if (eq == null || eq.itemParent == null) { return; }
                Empty(eq);
                // The face comes from RPCA_SetFace for this equipper. If none has arrived, the
                // owner is asked instead.
                if (received.TryGetValue(eq.GetInstanceID(), out PlayerFace f))
                {
                    eq.EquipFace(f);
                    Plugin.Log.LogInfo("[lobby faces] a friend's picture got this PC's saved face; put their own face back");
                    return;
                }
                // No face received yet: ask the owner for their selected face
                var pv = __instance.GetComponentInParent(selT)?.GetComponent<PhotonView>();
                if (pv != null && pv.Owner != null && PhotonNetwork.InRoom)
                {
                    pv.RPC("RPCS_RequestSelectedFace", pv.Owner, PhotonNetwork.LocalPlayer.ActorNumber);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[lobby faces] {e.Message}"); }
        }

        private static bool FaceUpdatedPrefix(CharacterCreatorPortrait __instance)
        {
            // Returning false skips FaceUpdated for other players' pictures. If the check throws,
            // the original runs.
            try { return !OthersPicture(__instance); }
            catch { return true; }
        }

        // PlayerFace.CreateFace, called through reflection
        private static MethodInfo createFace;

        // Face received through RPCA_SetFace, keyed by the equipper's instance id
        private static readonly Dictionary<int, PlayerFace> received =
            new Dictionary<int, PlayerFace>();

        // A picture of another player: it sits under a character selection
        // whose view is not ours
        private static bool OthersPicture(Component creator)
        {
            var sel = creator.GetComponentInParent(selT);
            // Without a selection parent, it is never another player's picture. A selection with
            // no view also counts as ours.
            if (sel == null) return false;
            var pv = sel.GetComponent<PhotonView>();
            return pv != null && !pv.IsMine;
        }

        private static void SelectPrefix(Component __instance, int faceID)
        {
            var pv = __instance.GetComponent<PhotonView>();
            // Only other players' picks are stored. The original still runs, since this prefix
            // returns void.
            if (pv != null && !pv.IsMine)
            {
                sentSlot[pv.ViewID] = faceID;
            }
        }
    }
}

/*
 * Watches the pending-request sets returned by static GetPendingRequests methods and lets a match
 * carry on without a player who never answers. A Harmony postfix collects each non-empty returned
 * set. Tick then times every pending (actor, step) pair, publishes this PC's own long waits as a
 * Photon player property, and reads the other players' lists to work out who is stuck or whether
 * this PC is the one behind. It shows a bar at the top of the screen; only the host gets the
 * button and the K key, and these call StopWaiting. All state is static and is cleared at game
 * start, at game end, and whenever no match is running.
 */
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using TMPro;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;
using UnityEngine.UI;

namespace FriendsFixes
{
    /// The host can stop waiting for whoever never answers.
    ///
    /// So the host may give up. When it has waited on a player for 15 s it gets a button. Pressing it
    /// sends every PC an RPC, and each of them drops that player from all of its pending lists, so
    /// nobody keeps waiting on them and the round can start.
    internal static class SyncWatch
    {
        /// <summary>
        /// Seconds a pair must stay pending before this PC counts it as its own wait and publishes
        /// it.
        /// </summary>
        private const float ShowAfter = 15f;

        /// <summary>
        /// The returned sets themselves, not copies, so removing a pair here edits the same objects
        /// the patched methods returned. HashSet does not override equality, so the same set seen
        /// twice is stored once.
        /// </summary>
        private static readonly HashSet<HashSet<Tuple<int, string>>> lists = new HashSet<HashSet<Tuple<int, string>>>();
        /// <summary>
        /// When each pending (actor, step) pair was first seen, in unscaled seconds; a pair is
        /// dropped as soon as it stops being pending.
        /// </summary>
        private static readonly Dictionary<Tuple<int, string>, float> since = new Dictionary<Tuple<int, string>, float>();
        /// <summary>
        /// Actors the host told everyone to stop waiting for; they stay here until the next reset.
        /// </summary>
        private static readonly HashSet<int> skipped = new HashSet<int>();

        /// <summary>
        /// Other actors blamed for the current wait; StopWaiting targets only these.
        /// </summary>
        private static int[] stuckActors = new int[0];
        /// <summary>
        /// The list last handed to Publish, so the player property is only rewritten when it
        /// changes.
        /// </summary>
        private static int[] myWaits = new int[0];
        private static bool iAmBehind;
        /// <summary>
        /// Makes sure each stuck episode logs its warning only once.
        /// </summary>
        private static bool logged;
        private static float nextTick;
        private static GameObject overlay;
        private static TextMeshProUGUI text;
        private static GameObject button;
        /// FF_TEST_DEAF=1 and FF_TEST_SKIPWAIT=1 exist so the two-PC check can exercise this
        /// without waiting on a second machine or assuming the host presses the button.
        private static readonly bool testDeaf = Environment.GetEnvironmentVariable("FF_TEST_DEAF") == "1";
        /// <summary>
        /// -1 means no simulated press is scheduled; float.MaxValue means one already happened in
        /// this episode.
        /// </summary>
        private static float testPressAt = -1f;

        public static string Install(Harmony h)
        {
            int watched = 0;
            var seen = new HarmonyMethod(typeof(SyncWatch), nameof(Seen));
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                // When some types fail to load, the ones that did load are still searched; any
                // other failure skips the assembly.
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch { continue; }
                // Static classes show up in reflection as abstract and sealed, so only static
                // classes are searched.
                foreach (var type in types.Where(t => t.IsAbstract && t.IsSealed))
                {
                    foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                        .Where(m => m.Name == "GetPendingRequests" && m.ReturnType == typeof(HashSet<Tuple<int, string>>)))
                    {
                        // A failed patch is logged and the search goes on, so one bad match does
                        // not stop the others.
                        try { h.Patch(m, postfix: seen); watched++; }
                        catch (Exception e) { Plugin.Log.LogWarning("[sync wait] " + type.FullName + ": " + e.Message); }
                    }
                }
            }

            // Clearing at both start and end keeps skips and timings from carrying over into the
            // next game.
            GameModeManager.AddHook(GameModeHooks.HookGameStart, _ => Reset(), 900);
            GameModeManager.AddHook(GameModeHooks.HookGameEnd, _ => Reset(), 900);

            if (testDeaf)
            {
                // The prefix returns false, so the original never runs and this PC ignores sync
                // requests; if the method is not found, nothing is patched but the warning is
                // still logged.
                var m = AccessTools.Method("RWF.GameModes.RWFGameMode:RPC_RequestSync");
                if (m != null) h.Patch(m, prefix: new HarmonyMethod(typeof(SyncWatch), nameof(DeafPrefix)));
                Plugin.Log.LogWarning("[sync wait] TEST: this PC never answers sync requests");
            }

            // The count tells how many wait-list methods were actually patched.
            return "a friend's game that stops answering shows up after " + ShowAfter.ToString("0") + " s and the host can stop waiting for them (" + watched + " wait lists watched).";
        }

        private static bool DeafPrefix() { return false; }
        private static void Seen(HashSet<Tuple<int, string>> __result)
        {
            // Empty results are not kept, because they carry no one to wait for.
            if (__result != null && __result.Count > 0) lists.Add(__result);
        }

        /// <summary>
        /// Written as a coroutine so it can serve as a game-mode hook. Publishing an empty list
        /// tells the other PCs this PC waits on nobody.
        /// </summary>
        private static System.Collections.IEnumerator Reset()
        {
            skipped.Clear();
            since.Clear();
            lists.Clear();
            stuckActors = new int[0];
            logged = false;
            Hide();
            Publish(new int[0]);
            yield break;
        }

        private static bool InMatch
        {
            get
            {
                // Offline mode counts as not in a match, so the watch only runs in real online
                // games.
                return PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode && GameManager.instance != null && GameManager.instance.isPlaying
                    && PlayerManager.instance != null && PlayerManager.instance.players.Count > 0;
            }
        }

        public static void Tick()
        {
            // Tick runs its work at most once every half second of unscaled time.
            if (Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 0.5f;

            if (!InMatch)
            {
                // When a match is left, the state is cleared once; the condition keeps this from
                // repeating on every tick.
                if (overlay != null || lists.Count > 0) { lists.Clear(); since.Clear(); skipped.Clear(); stuckActors = new int[0]; Hide(); }
                // Publish does nothing if the list is already empty, so this costs nothing once it
                // has been sent.
                if (PhotonNetwork.InRoom) Publish(new int[0]);
                return;
            }

            // Sets that have emptied are dropped so that lists does not grow.
            lists.RemoveWhere(l => l.Count == 0);
            var now = new HashSet<Tuple<int, string>>(lists.SelectMany(l => l.ToList()));
            foreach (var k in since.Keys.Where(k => !now.Contains(k)).ToList()) since.Remove(k);
            // A pair that goes away and comes back restarts its timer.
            foreach (var k in now) if (!since.ContainsKey(k)) since[k] = Time.unscaledTime;
            // Skipped actors can reappear in new requests. Once such a pair has been pending for
            // more than 3 s, it is removed from every set. For example, a pair first seen at 100 s
            // is removed on the first tick after 103 s.
            foreach (var k in since.Where(kv => Skippable(kv.Key) && Time.unscaledTime - kv.Value > 3f).Select(kv => kv.Key).ToList())
            {
                foreach (var l in lists) l.Remove(k);
                since.Remove(k);
                Plugin.Log.LogInfo("[sync wait] not waiting for " + Nick(k.Item1) + " (" + k.Item2 + ")");
            }

            // Example: actor 3 pending for 16 s and actor 5 for 4 s gives [3]; actor 5 is added
            // once it reaches 15 s.
            var mine = since.Where(kv => Time.unscaledTime - kv.Value >= ShowAfter && !skipped.Contains(kv.Key.Item1))
                .Select(kv => kv.Key.Item1).Distinct().OrderBy(a => a).ToArray();
            Publish(mine);

            // The result may include this PC's own actor number, which means the others are
            // waiting on this PC.
            int me = PhotonNetwork.LocalPlayer.ActorNumber;
            var blame = Logic.WaitBlame.Blame(me, mine, OthersWaits());
            iAmBehind = blame.Contains(me);
            stuckActors = blame.Where(a => a != me).ToArray();
            // Nobody is stuck: the bar is hidden and the one-time log and the simulated press are
            // re-armed.
            if (stuckActors.Length == 0 && !iAmBehind)
            {
                if (overlay != null) { Plugin.Log.LogInfo("[sync wait] everyone answered; carrying on"); Hide(); }
                logged = false;
                testPressAt = -1f;
                return;
            }

            // When this PC is behind, every pending pair counts toward the time shown. Otherwise
            // only the pairs of stuck actors count.
            var persisting = since.Where(kv => stuckActors.Contains(kv.Key.Item1) || iAmBehind).Select(kv => kv.Value).ToList();
            // Example: pairs first seen at 40 s and 52 s, now 60 s, shows 20 s. With no pairs, for
            // instance when only others wait on this PC, it shows 15.
            float waited = persisting.Count > 0 ? Time.unscaledTime - persisting.Min() : ShowAfter;
            if (!logged)
            {
                logged = true;
                Plugin.Log.LogWarning(iAmBehind
                    ? "[sync wait] the others are waiting for MY game (" + string.Join(", ", OthersWaits().Where(kv => kv.Value.Contains(me)).Select(kv => Nick(kv.Key))) + "); this PC waits for " + Names(mine) + " (steps: " + string.Join(", ", since.Keys.Where(k => mine.Contains(k.Item1)).Select(k => k.Item2).Distinct()) + ")"
                    : "[sync wait] waiting " + waited.ToString("0") + " s for " + Names(stuckActors) + " to answer (" + string.Join(", ", since.Keys.Where(k => stuckActors.Contains(k.Item1)).Select(k => k.Item2).Distinct()) + ")");
            }
            Show(waited);

            // Test path: the first stuck tick schedules a press 5 s later. float.MaxValue then
            // blocks any repeat until the wait clears.
            if (PhotonNetwork.IsMasterClient && Environment.GetEnvironmentVariable("FF_TEST_SKIPWAIT") == "1")
            {
                if (testPressAt < 0) testPressAt = Time.unscaledTime + 5f;
                else if (Time.unscaledTime >= testPressAt) { testPressAt = float.MaxValue; StopWaiting(); }
            }
        }

        public static void PollKey()
        {
            // Works only while the bar is up and only on the host.
            if (overlay != null && PhotonNetwork.IsMasterClient && Input.GetKeyDown(KeyCode.K)) StopWaiting();
        }

        private static bool Skippable(Tuple<int, string> k) { return skipped.Contains(k.Item1); }

        private static void StopWaiting()
        {
            // Checked again here because the button click also ends up in this method.
            if (!PhotonNetwork.IsMasterClient || stuckActors.Length == 0) return;
            Plugin.Log.LogInfo("[sync wait] host: stop waiting for " + Names(stuckActors));
            // One RPC per stuck actor; RPCA_StopWaiting is what handles it on each receiving PC.
            foreach (int a in stuckActors) NetworkingManager.RPC(typeof(SyncWatch), nameof(RPCA_StopWaiting), new object[] { a });
        }

        [UnboundRPC]
        public static void RPCA_StopWaiting(int actor)
        {
            // Added to skipped first, so Tick and OthersWaits ignore this actor from now on, even
            // if its requests come back.
            skipped.Add(actor);
            foreach (var l in lists) l.RemoveWhere(k => k.Item1 == actor);
            foreach (var k in since.Keys.Where(k => k.Item1 == actor).ToList()) since.Remove(k);
            stuckActors = stuckActors.Where(a => a != actor).ToArray();
            Plugin.Log.LogInfo("[sync wait] stopped waiting for " + Nick(actor) + "; the game carries on");
            // The bar stays up while other actors are still stuck.
            if (stuckActors.Length == 0) Hide();
        }

        private const string KeyWait = "ffWaitOn";

        private static void Publish(int[] waits)
        {
            // Nothing is sent outside a room or when the list matches the last one given.
            if (!PhotonNetwork.InRoom || waits.SequenceEqual(myWaits)) return;
            myWaits = waits;
            try
            {
                var ht = new ExitGames.Client.Photon.Hashtable();
                // Other PCs read this int[] under the same key in OthersWaits.
                ht.Add(KeyWait, waits);
                PhotonNetwork.LocalPlayer.SetCustomProperties(ht);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[sync wait] could not share my wait list: " + e.Message); }
        }

        private static Dictionary<int, int[]> OthersWaits()
        {
            var r = new Dictionary<int, int[]>();
            var room = PhotonNetwork.CurrentRoom;
            if (room == null) return r;
            foreach (var pl in room.Players.Values)
            {
                // This PC and skipped players are left out, and skipped actors are removed from
                // every list. A player with nothing left is not included at all.
                if (pl.IsLocal || skipped.Contains(pl.ActorNumber)) continue;
                var v = pl.CustomProperties[KeyWait] as int[];
                if (v == null || v.Length == 0) continue;
                var rest = v.Where(a => !skipped.Contains(a)).ToArray();
                if (rest.Length > 0) r[pl.ActorNumber] = rest;
            }
            return r;
        }

        /// <summary>
        /// Falls back to the actor number for someone who has already left the room.
        /// </summary>
        private static string Nick(int actor) { return PhotonNetwork.CurrentRoom?.GetPlayer(actor) is Photon.Realtime.Player pl ? pl.NickName : "player #" + actor + " (gone)"; }
        private static string Names(IEnumerable<int> actors) { return string.Join(", ", actors.Select(Nick)); }

        private static void Show(float waited)
        {
            // The button needs the host and at least one stuck other actor; when only this PC is
            // behind, there is nobody to skip.
            bool showButton = PhotonNetwork.IsMasterClient && stuckActors.Length > 0;
            if (overlay == null)
            {
                // Built once and reused until Hide destroys it.
                overlay = new GameObject("FF_SyncWaitOverlay");
                // Kept across scene loads so the bar survives a level change during the wait.
                UnityEngine.Object.DontDestroyOnLoad(overlay);
                var canvas = overlay.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // A high sort order draws this canvas above canvases with a lower order.
                canvas.sortingOrder = 31999;
                var scaler = overlay.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920, 1080);
                // Scales by screen height only, against a 1920×1080 reference.
                scaler.matchWidthOrHeight = 1f;
                overlay.AddComponent<GraphicRaycaster>();

                var bar = new GameObject("bar", typeof(RectTransform)).AddComponent<Image>();
                bar.transform.SetParent(overlay.transform, false);
                bar.color = new Color(0.02f, 0.03f, 0.06f, 0.8f);
                bar.raycastTarget = false;
                var barRt = (RectTransform)bar.transform;
                barRt.anchorMin = new Vector2(0.5f, 1f); barRt.anchorMax = new Vector2(0.5f, 1f); barRt.pivot = new Vector2(0.5f, 1f);
                // A 1000×44 bar centred at the top, 6 px below the edge.
                barRt.sizeDelta = new Vector2(1000f, 44f); barRt.anchoredPosition = new Vector2(0f, -6f);

                // Borrows the font of any loaded TMP text. If none is found, TMP keeps its default
                // font.
                var font = Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().Select(x => x.font).FirstOrDefault(f => f != null);
                text = new GameObject("text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
                text.transform.SetParent(bar.transform, false);
                if (font != null) text.font = font;
                text.alignment = TextAlignmentOptions.MidlineLeft;
                text.fontSize = 22f;
                text.enableWordWrapping = false;
                text.raycastTarget = false;
                text.overflowMode = TextOverflowModes.Ellipsis;
                var trt = (RectTransform)text.transform;
                trt.anchorMin = new Vector2(0f, 0f); trt.anchorMax = new Vector2(1f, 1f);
                // The 220 px right inset covers the 200 px button plus its 5 px margin, leaving a
                // 15 px gap.
                trt.offsetMin = new Vector2(16f, 0f); trt.offsetMax = new Vector2(-220f, 0f);

                var btn = new GameObject("button", typeof(RectTransform)).AddComponent<Image>();
                btn.transform.SetParent(bar.transform, false);
                btn.color = new Color(0.75f, 0.4f, 0.15f);
                var brt = (RectTransform)btn.transform;
                brt.anchorMin = new Vector2(1f, 0.5f); brt.anchorMax = new Vector2(1f, 0.5f); brt.pivot = new Vector2(1f, 0.5f);
                brt.sizeDelta = new Vector2(200f, 34f); brt.anchoredPosition = new Vector2(-5f, 0f);
                var buttonComp = btn.gameObject.AddComponent<Button>();
                buttonComp.targetGraphic = btn;
                // A click calls StopWaiting, which checks again that this PC is the host.
                buttonComp.onClick.AddListener(StopWaiting);
                var label = new GameObject("label", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
                label.transform.SetParent(btn.transform, false);
                if (font != null) label.font = font;
                label.text = "STOP WAITING  [K]";
                label.fontSize = 18f;
                label.alignment = TextAlignmentOptions.Center;
                label.color = Color.white;
                label.raycastTarget = false;
                var lrt = (RectTransform)label.transform;
                lrt.anchorMin = Vector2.zero; lrt.anchorMax = Vector2.one; lrt.offsetMin = lrt.offsetMax = Vector2.zero;
                button = btn.gameObject;
            }
            // The text's right inset is 220 with the button and 16 without it, which matches the
            // left inset.
            button.SetActive(showButton);
            ((RectTransform)text.transform).offsetMax = new Vector2(showButton ? -220f : -16f, 0f);
            // Players who are not the host get a hint that the host can carry on, because they
            // have no button.
            text.text = iAmBehind
                ? "<color=#ffb060>Your game is behind: the others are waiting for it (" + waited.ToString("0") + " s).</color> <size=18>If it doesn't catch up, the host can carry on without you.</size>"
                : "<color=#ffe060>Waiting for " + Names(stuckActors) + "'s game (" + waited.ToString("0") + " s)</color>" + (showButton ? "" : " <size=18>The host can stop waiting for them.</size>");
        }

        private static void Hide()
        {
            if (overlay != null) UnityEngine.Object.Destroy(overlay);
            // Clearing the references makes the next Show build a new overlay.
            overlay = null; text = null; button = null; iAmBehind = false;
        }
    }
}

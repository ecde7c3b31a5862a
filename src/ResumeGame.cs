/*
 * Adds two host features to an online room: a button in the lobby that resumes the newest game
 * save, and a pause screen for players who drop mid-match. Install patches the disconnect path
 * and, when GameSaver's SaveManager and LobbyMonitor types exist, adds AddButton after
 * LobbyMonitor.LoadSaveButton. InstallPause hooks fight, pick and game start or end, plus scene
 * loads. Resume hands the newest save to SaveManager.SelectSave through reflection and stores its
 * nicknames in selectedNames, which Tick checks against the room once a second. PlayerDropped,
 * KeepRoom and Stuck set the static pause state that Hold waits on; the host's choice goes out by
 * RPC, and choosing the lobby sets autoResume so the lobby reselects the newest save.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using BepInEx;
using Photon.Pun;
using TMPro;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace FriendsFixes
{
    // "Resume last game": a button in the host's lobby that selects the newest save GameSaver wrote
    // and shows which of its players are back in the room.
    internal static class ResumeGame
    {
        /// <summary>
        /// Resolved by name in Install; saveManager is null when GameSaver is absent, and the two
        /// nested types are only looked up when both GameSaver types are found.
        /// </summary>
        static Type saveManager, gameDataT, saveDataT;
        /// <summary>
        /// Label of the RESUME copy made by AddButton; SetText does nothing while this is null.
        /// </summary>
        static TextMeshProUGUI buttonText;
        static List<string> selectedNames;      // who the selected save contains
        /// <summary>
        /// Describe output for the selected save, such as "round 3, 12 min ago"; only the part
        /// before the first comma is shown as the round.
        /// </summary>
        static string selectedRound;
        /// <summary>
        /// Unscaled time before which Tick skips its refresh, which limits the refresh to once per
        /// second.
        /// </summary>
        static float nextRefresh;

        // When players drop during a match, the game pauses before the next fight or pick and the
        // host chooses to continue without them or to go back to the lobby and resume.
        // "TOO MANY DISCONNECTS" arrives as a normal DoDisconnect: swallow it, stay in the room and
        // pause instead.
        static bool paused, pauseHeld, autoResume;
        /// <summary>
        /// Set by Stuck and cleared by Unstuck, ResetPause, RPCA_ToLobby and PollKeys; stuck
        /// without paused (StuckOnly) changes the overlay to a single lobby button.
        /// </summary>
        static bool stuck;
        static string stuckWhere = "";
        /// <summary>
        /// Nicknames joined with ", ", shown in the overlay as "... disconnected."
        /// </summary>
        static string droppedNames = "";
        /// <summary>
        /// Real time at which the FF_TEST_PAUSE=lobby choice fires while alone or stuck; a negative
        /// value means the timer is not armed.
        /// </summary>
        static float aloneTestAt = -1f;
        /// <summary>
        /// Kept across scene loads with DontDestroyOnLoad; null means no pause screen is shown.
        /// </summary>
        static GameObject overlay;
        static TextMeshProUGUI overlayText;

        /// <summary>
        /// Adds TraceLeave as a prefix to the three leave paths; any method that AccessTools cannot
        /// find is skipped, and the others are still patched.
        /// </summary>
        static void InstallLeaveTrace(Harmony h)
        {
            var mid = new HarmonyMethod(typeof(ResumeGame), nameof(TraceLeave));
            foreach (var m in new[] {
                AccessTools.Method(typeof(NetworkConnectionHandler), "NetworkRestart"),
                AccessTools.Method(typeof(PhotonNetwork), "LeaveRoom"),
                AccessTools.Method(typeof(PhotonNetwork), "Disconnect"),
            })
            {
                if (m != null) h.Patch(m, prefix: mid);
            }
        }
        /// <summary>
        /// Harmony fills __originalMethod with the patched method. Being a void prefix, this never
        /// stops the original from running, and the empty catch keeps a logging error out of the
        /// leave itself.
        /// </summary>
        static void TraceLeave(MethodBase __originalMethod)
        {
            try
            {
                if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode) return;   // not a mid-match leave
                // Skips two frames (this method and the frame that called it); GetFrames may
                // return null, which becomes an empty array.
                var stack = new System.Diagnostics.StackTrace(2, false).GetFrames() ?? new System.Diagnostics.StackFrame[0];
                // up to six callers outside Harmony
                var frames = stack.Select(f => f.GetMethod()).Where(m => m != null && m.DeclaringType != null
                    && !m.DeclaringType.FullName.StartsWith("HarmonyLib")).Take(6)
                    .Select(m => m.DeclaringType.Name + "." + m.Name);
                Plugin.Log.LogInfo("[left room] " + __originalMethod.Name + " called from: " + string.Join(" <- ", frames));
            }
            catch { }
        }
        /// <summary>
        /// Harmony prefix on DoDisconnect, bound by parameter name to its reason and its coroutine
        /// result. For the one reason in an online room it returns false, so the original is
        /// skipped and the caller receives the empty Nothing coroutine instead. Any other reason,
        /// and any exception, returns true and the original disconnect runs.
        /// </summary>
        static bool KeepRoom(string reason, ref IEnumerator __result)
        {
            try
            {
                if (reason != "TOO MANY DISCONNECTS" || !PhotonNetwork.InRoom || PhotonNetwork.OfflineMode) return true;
                Plugin.Log.LogInfo("[pause] everyone else left: staying in the room (no disconnect), paused");
                // nobody named yet: say who left
                if (droppedNames.Length == 0) droppedNames = "Everyone else";
                paused = true;
                // ShowOverlay only refreshes the text of an existing overlay, and the buttons are
                // chosen when it is built, so it is rebuilt to get the lone lobby button that
                // Alone calls for.
                HideOverlay();          // fresh overlay text with nobody to play against
                ShowOverlay();
                __result = Nothing();
                return false;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[pause] " + e.Message); return true; }
        }
        /// <summary>
        /// Empty coroutine handed back in place of the skipped disconnect.
        /// </summary>
        static IEnumerator Nothing() { yield break; }
        /// <summary>
        /// Counts distinct owning actors, not players: two clients with two players each give 2
        /// (not alone), while a host owning both remaining players gives 1 (alone); no
        /// PlayerManager also counts as alone.
        /// </summary>
        static bool Alone => PlayerManager.instance == null
            || PlayerManager.instance.players.Select(p => p.data.view.ControllerActorNr).Distinct().Count() <= 1;

        // Returns a line for the host log; "" when nothing to do.
        public static string Install(Harmony h)
        {
            // Each patch has its own try, so a failed disconnect patch still lets the leave trace
            // and the button patch install.
            try
            {
                h.Patch(AccessTools.Method(typeof(NetworkConnectionHandler), "DoDisconnect"),
                    prefix: new HarmonyMethod(typeof(ResumeGame), nameof(KeepRoom)));
            }
            catch (Exception e) { Plugin.Log.LogWarning("[pause] keep-room patch not installed: " + e.Message); }
            try { InstallLeaveTrace(h); }
            catch (Exception e) { Plugin.Log.LogWarning("[left room] trace not installed: " + e.Message); }
            // the host gets a RESUME button next to GameSaver's LOAD one; it reuses GameSaver's own
            // save selection
            saveManager = AccessTools.TypeByName("GameSaver.Util.SaveManager");
            var lobbyMonitor = AccessTools.TypeByName("GameSaver.Network.LobbyMonitor");
            // The pause and disconnect patches above stay active even without GameSaver.
            if (saveManager == null || lobbyMonitor == null) return "GameSaver not installed; nothing to do.";
            // Nested save types used as JsonUtility targets in Resume and Describe.
            gameDataT = AccessTools.Inner(saveManager, "GameData");
            saveDataT = AccessTools.Inner(saveManager, "SaveData");
            // Postfix, so AddButton runs each time LoadSaveButton completes, including when
            // RestoreLoadButton invokes it.
            h.Patch(AccessTools.Method(lobbyMonitor, "LoadSaveButton"), postfix: new HarmonyMethod(typeof(ResumeGame), nameof(AddButton)));
            return "the host's lobby has a RESUME LAST GAME button (newest save of the last game).";
        }

        // GameSaver's saves folder ({BepInEx config}/Saves) and what's in it.
        static string SavesPath => Path.Combine(Paths.ConfigPath, "Saves");

        /// <summary>
        /// Scans Game-* folders that hold a game.json, gathers their save*.json files and takes the
        /// one with the latest UTC write time. Example: Game-A/save3.json written 10:05 and
        /// Game-B/save1.json written 10:20 give Game-B and its save1.json. A folder without
        /// game.json is ignored, and with no match both parts are null.
        /// </summary>
        public static (string dir, string save) Newest()
        {
            if (!Directory.Exists(SavesPath)) return (null, null);
            string f = Directory.GetDirectories(SavesPath, "Game-*").Where(d => File.Exists(Path.Combine(d, "game.json")))
                .SelectMany(d => Directory.GetFiles(d, "save*.json")).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
            return f == null ? (null, null) : (Path.GetDirectoryName(f), f);
        }

        /// <summary>
        /// Host only: clones GameSaver's LOAD_SAVE object under the same parent and places the copy
        /// directly after it.
        /// </summary>
        static void AddButton()       // LoadSaveButton() finished
        {
            try
            {
                if (!PhotonNetwork.IsMasterClient) return;
                var load = GameObject.Find("PrivateRoom/Main/Group/LOAD_SAVE");
                if (load == null) { Plugin.Log.LogWarning("[resume] GameSaver's LOAD button not found; no resume button"); return; }
                // never duplicate: an older copy is replaced
                var old = load.transform.parent.Find("FF_RESUME");
                if (old != null) UnityEngine.Object.Destroy(old.gameObject);
                var b = UnityEngine.Object.Instantiate(load, load.transform.parent);
                b.name = "FF_RESUME";
                b.transform.SetSiblingIndex(load.transform.GetSiblingIndex() + 1);
                buttonText = b.GetComponentInChildren<TextMeshProUGUI>();
                // Every Button on the copy has its runtime listeners cleared and Resume added as
                // its click handler.
                foreach (var btn in b.GetComponents<Button>()) { btn.onClick.RemoveAllListeners(); btn.onClick.AddListener(Resume); }
                SetText(Label());
                AutoResumeIfAsked();       // back from a paused game: the newest save is it
            }
            catch (Exception e) { Plugin.Log.LogWarning("[resume] couldn't add the button: " + e.Message); }
        }
        /// <summary>
        /// Example result: "RESUME LAST GAME (round 4, 7 min ago)".
        /// </summary>
        static string Label()
        {
            var (_, save) = Newest();
            return save == null ? "RESUME LAST GAME (no saves yet)" : "RESUME LAST GAME (" + Describe(save) + ")";
        }
        /// <summary>
        /// Reads the save's round field and buckets the file age in local time: 45 minutes gives
        /// "45 min ago", 5.5 hours gives "5 h ago", 30 hours gives a month and day. Any read, parse
        /// or reflection error yields "newest save".
        /// </summary>
        static string Describe(string savePath)
        {
            try
            {
                var sd = JsonUtility.FromJson(File.ReadAllText(savePath), saveDataT);
                int round = (int)AccessTools.Field(saveDataT, "round").GetValue(sd);
                // the age comes from the file's write time
                var age = DateTime.Now - File.GetLastWriteTime(savePath);
                string stamp = age.TotalMinutes < 60 ? string.Format("{0} min ago", (int)age.TotalMinutes)
                    : age.TotalHours < 24 ? string.Format("{0} h ago", (int)age.TotalHours)
                    : File.GetLastWriteTime(savePath).ToString("MMM d");
                return string.Format("round {0}, {1}", round, stamp);
            }
            catch { return "newest save"; }
        }
        static void SetText(string s) { if (buttonText != null) buttonText.text = s; }

        /// <summary>
        /// Exact nickname match against the room, keeping the save's order: names [A, B, C] with
        /// room [A, C] give [B].
        /// </summary>
        static List<string> Missing(List<string> names)
        {
            var room = PhotonNetwork.PlayerList.Select(p => p.NickName).ToList();
            return names.Where(n => !room.Contains(n)).ToList();   // everyone back = empty
        }

        static GameObject readyPanel;
        static TextMeshProUGUI readyText;

        // while a selected save waits for its players, a panel lists who is back; the host can
        // start without the missing ones.
        static void RefreshReady()
        {
            if (selectedNames == null || buttonText == null) return;
            // Drops the selection once SaveManager's _selectedSave is null or a game is running,
            // and restores the plain label.
            if (AccessTools.Field(saveManager, "_selectedSave")?.GetValue(null) == null
                || (GameManager.instance != null && GameManager.instance.isPlaying))
            {
                selectedNames = null; HideReady(); SetText(Label()); return;
            }
            var missing = Missing(selectedNames);
            ShowReady(missing);
            // "round 3, 12 min ago" becomes "ROUND 3"; a failed Describe becomes "NEWEST SAVE".
            string round = (selectedRound ?? "").Split(',')[0].ToUpperInvariant();
            SetText(missing.Count == 0 ? "RESUME READY (" + round + "): START!" : "RESUME READY (" + round + ") - WAITING FOR " + string.Join(", ", missing).ToUpperInvariant());
        }
        /// <summary>
        /// Uses unscaled time, so the refresh also runs when timeScale is 0. Errors are logged with
        /// the inner exception's message because the reflection calls wrap them.
        /// </summary>
        public static void Tick()
        {
            if (readyPanel != null && (!PhotonNetwork.InRoom || selectedNames == null)) HideReady();
            if (selectedNames == null || Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 1f;
            try { RefreshReady(); } catch (Exception e) { Plugin.Log.LogWarning("[resume] " + (e.InnerException ?? e).Message); }
        }

        /// <summary>
        /// SelectSave must run before RefreshReady, because RefreshReady clears selectedNames
        /// whenever SaveManager has no selected save. Any failure, including missing files or
        /// reflection errors, puts a fallback message on the button and logs the inner exception.
        /// </summary>
        static void Resume()
        {
            try
            {
                var (dir, saveJson) = Newest();
                if (saveJson == null) { SetText("RESUME: NO SAVES FOUND"); return; }
                // game.json is read from the same folder as the chosen save.
                var gd = JsonUtility.FromJson(File.ReadAllText(Path.Combine(dir, "game.json")), gameDataT);
                var sd = JsonUtility.FromJson(File.ReadAllText(saveJson), saveDataT);
                AccessTools.Method(saveManager, "SelectSave").Invoke(null, new[] { gd, sd });
                var names = PlayerNames(sd);
                var missing = Missing(names);
                selectedNames = names;         // drives RefreshReady(); the label is set there too
                selectedRound = Describe(saveJson);
                RefreshReady();
                Plugin.Log.LogInfo("[resume] selected " + Path.GetFileName(dir) + "/" + Path.GetFileName(saveJson) + " (" + Describe(saveJson) + "); players in save: " + string.Join(", ", names) + (missing.Count > 0 ? "; not in the room yet: " + string.Join(", ", missing) : ""));
            }
            catch (Exception e)
            {
                var inner = e.InnerException ?? e;
                SetText("RESUME FAILED - USE LOAD");
                Plugin.Log.LogWarning("[resume] failed: " + inner.GetType().Name + ": " + inner.Message);
            }
        }
        // The save's players, one nickname per entry.
        [Serializable] class NameOnly { public string name; }
        /// <summary>
        /// Each entry is either already a JSON string or an object turned back into JSON; only its
        /// name field is read through NameOnly. Empty names are skipped, and an exception returns
        /// whatever names were collected so far.
        /// </summary>
        static List<string> PlayerNames(object sd)
        {
            var names = new List<string>();
            try
            {
                var list = AccessTools.Field(saveDataT, "seralizedPlayers")?.GetValue(sd) as IEnumerable;
                if (list != null) foreach (var entry in list)
                {
                    string json = entry as string ?? JsonUtility.ToJson(entry);
                    string n = JsonUtility.FromJson<NameOnly>(json)?.name;
                    if (!string.IsNullOrEmpty(n)) names.Add(n);
                }
            }
            catch { }
            return names;
        }

        /// <summary>
        /// Ignored offline, outside a room, or while already stuck, so the overlay is built once
        /// per stuck spell; it is rebuilt so its buttons match the stuck state.
        /// </summary>
        public static void Stuck(string where)
        {
            try
            {
                if (PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom || stuck) return;
                stuck = true;
                stuckWhere = where ?? "";
                Plugin.Log.LogInfo("[pause] game looks stuck: offering back to lobby + resume");
                HideOverlay();
                ShowOverlay();
            }
            catch (Exception e) { Plugin.Log.LogWarning("[pause] " + e.Message); }
        }
        /// <summary>
        /// Rebuilds the overlay when a pause is still pending, because the existing buttons were
        /// built for the stuck state.
        /// </summary>
        public static void Unstuck()
        {
            if (!stuck) return;
            stuck = false;
            Plugin.Log.LogInfo("[pause] the game moved again");
            HideOverlay();
            if (paused) ShowOverlay();
        }

        /// <summary>
        /// Fight and pick starts run Hold, and game start and end run ResetPause, all at priority
        /// 900. Loading the "Main" scene in an online room starts RestoreLoadButton on the plugin
        /// instance.
        /// </summary>
        public static void InstallPause()
        {
            GameModeManager.AddHook(GameModeHooks.HookPointStart, _ => Hold("fight"), 900);
            GameModeManager.AddHook(GameModeHooks.HookPickStart, _ => Hold("pick"), 900);
            GameModeManager.AddHook(GameModeHooks.HookGameStart, _ => ResetPause(), 900);
            GameModeManager.AddHook(GameModeHooks.HookGameEnd, _ => ResetPause(), 900);
            SceneManager.sceneLoaded += (scene, mode) =>
            {
                if (scene.name == "Main" && PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode)
                    Plugin.Instance.StartCoroutine(RestoreLoadButton());
            };
        }
        // back in the lobby: reopen the room and make sure GameSaver's LOAD (and our RESUME) is there
        static IEnumerator RestoreLoadButton()
        {
            // Waits one unscaled second before inspecting the room and the lobby objects.
            yield return new WaitForSecondsRealtime(1f);
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) yield break;
            if (!PhotonNetwork.CurrentRoom.IsOpen)
            {
                PhotonNetwork.CurrentRoom.IsOpen = true;
                Plugin.Log.LogInfo("[resume] lobby re-opened: room open to joins again (it was closed when the match started)");
            }
            // When LOAD is present, the postfix has already added RESUME, so only the pending
            // auto-resume is run.
            if (GameObject.Find("PrivateRoom/Main/Group/LOAD_SAVE") != null) { AutoResumeIfAsked(); yield break; }
            var lobbyMonitor = AccessTools.TypeByName("GameSaver.Network.LobbyMonitor");
            // Invoking LoadSaveButton on LobbyMonitor.Instance also fires the AddButton postfix,
            // which adds RESUME and runs AutoResumeIfAsked.
            var monitor = lobbyMonitor == null ? null : AccessTools.Property(lobbyMonitor, "Instance")?.GetValue(null, null);
            if (monitor == null) yield break;
            Plugin.Log.LogInfo("[resume] lobby re-opened without GameSaver's LOAD button: adding it (and RESUME) back");
            try { AccessTools.Method(lobbyMonitor, "LoadSaveButton").Invoke(monitor, null); }
            catch (Exception e) { Plugin.Log.LogWarning("[resume] couldn't restore LOAD: " + (e.InnerException ?? e).Message); }
        }

        /// <summary>
        /// Only counts during a running online game with players. Names are deduplicated: "" plus
        /// Ann gives "Ann", then Bob gives "Ann, Bob", and Ann again leaves it unchanged.
        /// </summary>
        public static void PlayerDropped(string nick)
        {
            try
            {
                if (PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom) return;
                if (PlayerManager.instance == null || PlayerManager.instance.players.Count == 0
                    || GameManager.instance == null || !GameManager.instance.isPlaying) return;
                droppedNames = droppedNames.Length == 0 ? nick : droppedNames.Split(new[] { ", " }, StringSplitOptions.None).Contains(nick) ? droppedNames : droppedNames + ", " + nick;
                paused = true;
                Plugin.Log.LogInfo("[pause] " + nick + " disconnected: the game pauses before the next fight or pick");
                ShowOverlay();
            }
            catch (Exception e) { Plugin.Log.LogWarning("[pause] " + e.Message); }
        }
        // waits while paused; FF_TEST_PAUSE=continue|lobby makes the host choose by itself after 5 s
        static IEnumerator Hold(string what)
        {
            // Yields each frame until paused is cleared by RPCA_Continue, RPCA_ToLobby, ResetPause
            // or PollKeys; pauseHeld switches the overlay title to GAME PAUSED.
            if (!paused) yield break;
            pauseHeld = true;
            Plugin.Log.LogInfo("[pause] holding before the next " + what);
            ShowOverlay();
            string test = Environment.GetEnvironmentVariable("FF_TEST_PAUSE");
            // The test choice fires on the host 5 real seconds into the hold. Setting choiceAt to
            // MaxValue makes it fire once, and values other than continue or lobby do nothing.
            float choiceAt = Time.realtimeSinceStartup + 5f;
            while (paused)
            {
                if (!string.IsNullOrEmpty(test) && IsHost && Time.realtimeSinceStartup >= choiceAt)
                {
                    choiceAt = float.MaxValue;
                    if (test == "continue") ChooseContinue();
                    else if (test == "lobby") ChooseLobby();
                }
                yield return null;
            }
            pauseHeld = false;
            Plugin.Log.LogInfo("[pause] continuing");
        }
        /// <summary>
        /// Clears every pause flag and the dropped names at game start and end.
        /// </summary>
        static IEnumerator ResetPause()
        {
            paused = false; pauseHeld = false; droppedNames = ""; stuck = false;
            HideOverlay();
            yield break;
        }

        /// <summary>
        /// Input.GetKeyDown is only true in the frame a key goes down, so this needs calling every
        /// frame; it also drives Tick.
        /// </summary>
        public static void PollKeys()
        {
            Tick();
            if (overlay == null) return;
            // Leaving the room or losing all players clears the pause state and removes the
            // overlay.
            if (!PhotonNetwork.InRoom || PlayerManager.instance == null || PlayerManager.instance.players.Count == 0)
            {
                paused = false; stuck = false; droppedNames = "";
                HideOverlay();
                return;
            }
            UpdateOverlayText();
            if (!IsHost) return;
            // While only the lobby choice is offered, arms a 5-second timer; only
            // FF_TEST_PAUSE=lobby acts on it.
            if (Alone || StuckOnly)
            {
                if (Environment.GetEnvironmentVariable("FF_TEST_PAUSE") == "lobby" && aloneTestAt > 0f && Time.realtimeSinceStartup >= aloneTestAt)
                {
                    aloneTestAt = -1f;
                    ChooseLobby();
                    return;
                }
                if (aloneTestAt < 0f) aloneTestAt = Time.realtimeSinceStartup + 5f;
            }
            // C is ignored when alone or stuck only, matching the overlay, which then has no
            // continue button.
            if (Input.GetKeyDown(KeyCode.C) && !Alone && !StuckOnly) { ChooseContinue(); return; }
            if (Input.GetKeyDown(KeyCode.L)) ChooseLobby();
        }
        static bool IsHost => PhotonNetwork.IsMasterClient;
        static bool StuckOnly => stuck && !paused;

        /// <summary>
        /// Host only; the RPC lets each client clear its own pause.
        /// </summary>
        internal static void ChooseContinue()
        {
            if (!IsHost) return;
            Plugin.Log.LogInfo("[pause] host: continue without them");
            NetworkingManager.RPC(typeof(ResumeGame), nameof(RPCA_Continue));
        }
        /// <summary>
        /// Needs the RWF.RoundEndHandler type, found by name. autoResume is set on the host before
        /// Exit, so AddButton or RestoreLoadButton in the lobby selects the newest save.
        /// </summary>
        internal static void ChooseLobby()
        {
            if (!IsHost) return;
            var roundEndHandler = AccessTools.TypeByName("RWF.RoundEndHandler");
            if (roundEndHandler == null) { Plugin.Log.LogWarning("[pause] Rounds With Friends not found; can't go back to the lobby"); return; }
            Plugin.Log.LogInfo("[pause] host: back to the lobby (resume will be selected)");
            autoResume = true;
            NetworkingManager.RPC(typeof(ResumeGame), nameof(RPCA_ToLobby));
            NetworkingManager.RPC(roundEndHandler, "Exit");
        }
        [UnboundRPC]
        public static void RPCA_Continue()
        {
            paused = false; droppedNames = "";
            HideOverlay();
        }
        [UnboundRPC]
        public static void RPCA_ToLobby()
        {
            droppedNames = ""; stuck = false;
            HideOverlay();
            paused = false;
        }

        /// <summary>
        /// Builds the panel once, then rewrites its text on every refresh. It has no
        /// GraphicRaycaster and its graphics are not raycast targets, so clicks pass through to the
        /// lobby.
        /// </summary>
        static void ShowReady(List<string> missing)
        {
            if (selectedNames == null) { HideReady(); return; }
            if (readyPanel == null)
            {
                readyPanel = new GameObject("FF_ResumeReady");
                var canvas = readyPanel.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // Just below the pause overlay's 32000, so the overlay draws on top.
                canvas.sortingOrder = 31000;
                var scaler = readyPanel.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920f, 1080f);
                // A value of 1 scales by screen height only.
                scaler.matchWidthOrHeight = 1f;
                var bg = new GameObject("bg", typeof(RectTransform)).AddComponent<Image>();
                bg.transform.SetParent(readyPanel.transform, false);
                bg.color = new Color(0.02f, 0.03f, 0.06f, 0.75f);
                bg.raycastTarget = false;
                var bgRect = (RectTransform)bg.transform;
                // Top-left box, about 22% of the screen width by 23% of its height.
                bgRect.anchorMin = new Vector2(0.015f, 0.72f);
                bgRect.anchorMax = new Vector2(0.24f, 0.95f);
                bgRect.offsetMin = bgRect.offsetMax = Vector2.zero;
                readyText = new GameObject("text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
                readyText.transform.SetParent(bg.transform, false);
                // Borrows the first font found on any loaded TextMeshPro object; otherwise the
                // default font stays.
                var menuFont = Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().Select(x => x.font).FirstOrDefault(f => f != null);
                if (menuFont != null) readyText.font = menuFont;
                readyText.fontSize = 26f;
                readyText.alignment = TextAlignmentOptions.TopLeft;
                readyText.enableWordWrapping = true;
                readyText.raycastTarget = false;
                var textRect = (RectTransform)readyText.transform;
                textRect.anchorMin = new Vector2(0.06f, 0.04f);
                textRect.anchorMax = new Vector2(0.96f, 0.96f);
                textRect.offsetMin = textRect.offsetMax = Vector2.zero;
            }
            // One line per saved player, red WAITING or green BACK.
            var lines = selectedNames.Select(n => missing.Contains(n) ? "<color=#ff7070>WAITING</color>  " + n : "<color=#70ff90>BACK</color>  " + n);
            readyText.text = "<color=#ffe060>RESUMING " + (selectedRound ?? "").Split(',')[0].ToUpperInvariant() + "</color>\n"
                + string.Join("\n", lines)
                + (missing.Count == 0 ? "\n\n<color=#70ff90>Everyone is back: start!</color>"
                    : string.Format("\n\n<size=20>Starting now plays without {0} of them.</size>", missing.Count));
        }
        /// <summary>
        /// Safe to call repeatedly; the nulls let ShowReady build a fresh panel next time.
        /// </summary>
        static void HideReady()
        {
            if (readyPanel != null) UnityEngine.Object.Destroy(readyPanel);
            readyPanel = null;
            readyText = null;
        }

        /// <summary>
        /// An existing overlay only gets new text, so callers that change the mode call HideOverlay
        /// first. The GraphicRaycaster makes the host's buttons clickable; other clients get text
        /// only.
        /// </summary>
        static void ShowOverlay()
        {
            if (overlay != null) { UpdateOverlayText(); return; }
            overlay = new GameObject("FF_PauseOverlay");
            UnityEngine.Object.DontDestroyOnLoad(overlay);
            var canvas = overlay.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 32000;
            var scaler = overlay.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 1f;
            overlay.AddComponent<GraphicRaycaster>();
            var panel = new GameObject("panel", typeof(RectTransform)).AddComponent<Image>();
            panel.transform.SetParent(overlay.transform, false);
            panel.color = new Color(0.02f, 0.03f, 0.06f, 0.82f);
            var panelRect = (RectTransform)panel.transform;
            panelRect.anchorMin = new Vector2(0.2f, 0.55f);
            panelRect.anchorMax = new Vector2(0.8f, 0.85f);
            panelRect.offsetMin = panelRect.offsetMax = Vector2.zero;
            overlayText = new GameObject("text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            overlayText.transform.SetParent(panel.transform, false);
            var menuFont = Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().Select(x => x.font).FirstOrDefault(f => f != null);
            if (menuFont != null) overlayText.font = menuFont;
            overlayText.alignment = TextAlignmentOptions.Top;
            overlayText.fontSize = 36f;
            overlayText.enableWordWrapping = true;
            overlayText.raycastTarget = false;
            var textRect = (RectTransform)overlayText.transform;
            textRect.anchorMin = new Vector2(0.04f, 0.35f);
            textRect.anchorMax = new Vector2(0.96f, 0.95f);
            textRect.offsetMin = textRect.offsetMax = Vector2.zero;
            if (IsHost)
            {
                // Alone or stuck-only shows one centred lobby button; otherwise continue and lobby
                // sit side by side.
                if (Alone || StuckOnly)
                {
                    MakeButton(panel.transform, "BACK TO LOBBY + RESUME  [L]", new Vector2(0.28f, 0.06f), new Vector2(0.72f, 0.3f), new Color(0.75f, 0.55f, 0.15f), ChooseLobby, menuFont);
                }
                else
                {
                    MakeButton(panel.transform, "CONTINUE WITHOUT THEM  [C]", new Vector2(0.04f, 0.06f), new Vector2(0.48f, 0.3f), new Color(0.25f, 0.6f, 0.3f), ChooseContinue, menuFont);
                    MakeButton(panel.transform, "BACK TO LOBBY + RESUME  [L]", new Vector2(0.52f, 0.06f), new Vector2(0.96f, 0.3f), new Color(0.75f, 0.55f, 0.15f), ChooseLobby, menuFont);
                }
            }
            UpdateOverlayText();
        }
        /// <summary>
        /// min and max are anchors as fractions of the parent panel, with zero offsets.
        /// </summary>
        static void MakeButton(Transform parent, string label, Vector2 min, Vector2 max, Color c, Action onClick, TMP_FontAsset font)
        {
            var bg = new GameObject("button", typeof(RectTransform)).AddComponent<Image>();
            bg.transform.SetParent(parent, false);
            bg.color = c;
            var rect = (RectTransform)bg.transform;
            rect.anchorMin = min;
            rect.anchorMax = max;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            var button = bg.gameObject.AddComponent<Button>();
            button.targetGraphic = bg;
            // The lambda adapts the Action to the listener type that onClick expects.
            button.onClick.AddListener(() => onClick());
            var text = new GameObject("label", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            text.transform.SetParent(bg.transform, false);
            if (font != null) text.font = font;
            text.text = label;
            text.fontSize = 28f;
            text.alignment = TextAlignmentOptions.Center;
            text.color = Color.white;
            text.raycastTarget = false;
            var textRect = (RectTransform)text.transform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = textRect.offsetMax = Vector2.zero;
        }
        /// <summary>
        /// Stuck-only text takes precedence; otherwise the title order is Alone, then pauseHeld,
        /// then the pause still pending.
        /// </summary>
        static void UpdateOverlayText()
        {
            if (overlayText == null) return;
            if (StuckOnly)
            {
                overlayText.text = "<color=#ffe060>The game looks stuck</color>\n<size=28>"
                    + (IsHost ? "Nothing has happened for 30 s. Go back to the lobby: RESUME LAST GAME is already selected, so you just start again (the game saves every round)."
                              : "Nothing has happened for 30 s. The host can go back to the lobby and resume (the game saves every round).")
                    + (stuckWhere.Length > 0 ? "\n<size=20><color=#9aa>(" + stuckWhere + ")</color></size>" : "") + "</size>";
                return;
            }
            string title = Alone ? "<color=#ffe060>Nobody left to play against</color>"
                : pauseHeld ? "<color=#ffe060>GAME PAUSED</color>"
                : "<color=#ffe060>The game will pause after this fight</color>";
            string hint = IsHost && Alone ? "You're still hosting and the room stays open. Go back to the lobby and send the invite again: RESUME LAST GAME is already selected."
                : IsHost ? "Continue without them, or go back to the lobby: when they rejoin, RESUME LAST GAME is already selected - just start the game."
                : "Waiting for the host to continue or go back to the lobby (the game saves every round, nothing is lost).";
            overlayText.text = "<color=#ff7070>" + droppedNames + " disconnected.</color>\n" + title + "\n<size=28>" + hint + "</size>";
        }
        /// <summary>
        /// Destroys and nulls the overlay so the next ShowOverlay rebuilds it with current buttons.
        /// </summary>
        static void HideOverlay()
        {
            if (overlay != null) UnityEngine.Object.Destroy(overlay);
            overlay = null;
            overlayText = null;
        }
        /// <summary>
        /// The flag is cleared before Resume, so the auto-selection runs once even if Resume fails.
        /// </summary>
        static void AutoResumeIfAsked()
        {
            if (!autoResume) return;
            autoResume = false;
            Plugin.Log.LogInfo("[resume] back from a paused game: selecting the newest save");
            Resume();
        }
    }
}

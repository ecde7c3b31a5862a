using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using Photon.StandIn;
using UnboundLib.GameModes;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FriendsFixes.Tests
{
    /// Does what the start does, once per run: the Main scene, the chainloader with the plugin and
    /// the mod stand-ins, and the first frame.
    public sealed class GameFixture
    {
        readonly List<string> log = new List<string>();

        public List<BaseUnityPlugin> Plugins { get; }

        public GameFixture()
        {
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "ff-tests-" + Guid.NewGuid().ToString("N"), "config");
            ManualLogSource.MessageLogged += (level, source, text) => { lock (log) log.Add($"[{level}:{source}] {text}"); };
            Plugins = Host.Game.Boot(AppContext.BaseDirectory);
            Engine.Frame(0.02f);
            BootFixLog = FixLog();
        }

        /// The plugin's lines from the start, before any test ran.
        public List<string> BootFixLog { get; }

        /// Where the log stands now; LogSince(mark) gives what came after.
        public int Mark() { lock (log) return log.Count; }
        public List<string> LogSince(int mark) { lock (log) return log.Skip(mark).ToList(); }
        public List<string> FixLog(int mark = 0) => LogSince(mark).Where(l => l.Contains(":Friends Fixes] ")).ToList();

        public void Run(float seconds, float step = 0.02f) => Engine.Run(seconds, step);

        /// Runs the hooks of key as a game mode does, then frames for that long.
        public void Hook(string key, float seconds = 0.02f) { Plugins[0].StartCoroutine(GameModeManager.TriggerHook(key)); Run(seconds); }

        /// A fresh Main scene: offline, or online as master with remote player 2 ("B"), who is returned.
        public static Photon.Realtime.Player Fresh(bool online = false)
        {
            Cloud.Reset();
            Photon.Realtime.Player remote = null;
            if (online) { Cloud.JoinRoom(); remote = Cloud.AddRemote(2, "B"); }
            else Cloud.GoOffline();
            SceneManager.LoadScene("Main");
            return remote;
        }

        /// The errors and exceptions the engine logged while a ran.
        public static List<string> Errors(Action a)
        {
            var l = new List<string>();
            Application.LogCallback h = (m, s, t) => { if (t != LogType.Log && t != LogType.Warning) l.Add(m); };
            Application.logMessageReceived += h;
            try { a(); } finally { Application.logMessageReceived -= h; }
            return l;
        }
    }

    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<GameFixture> { }
}

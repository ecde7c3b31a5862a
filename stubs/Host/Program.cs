// The start, standing in for the game's executable with BepInEx in it: builds the Main scene,
// loads the plugin assemblies beside it and runs frames in real time until stopped.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace Host
{
    public static class Game
    {
        /// The Main scene, then every plugin assembly in dir (the plugin and the mods), as BepInEx
        /// loads them: all assemblies first, then each plugin's Awake, dependencies first.
        public static List<BaseUnityPlugin> Boot(string dir)
        {
            Engine.RegisterScene("Main", MainScene.Build);
            SceneManager.LoadScene("Main");
            var plugins = Directory.GetFiles(dir, "*.dll")
                .Select(f => Assembly.LoadFrom(f))
                .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == "BepInEx"))
                .ToList();
            return Chainloader.Start(plugins);
        }

        public static void Main()
        {
            Boot(AppContext.BaseDirectory);
            var clock = Stopwatch.StartNew();
            double last = 0;
            while (true)
            {
                double now = clock.Elapsed.TotalSeconds;
                Engine.Frame((float)(now - last));
                last = now;
                Thread.Sleep(16);
            }
        }
    }
}

// Stand-in for BepInEx's chainloader: finds the [BepInPlugin] classes of the loaded plugin assemblies
// and adds each to the manager GameObject, dependencies first.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        /// Every assembly is already loaded when the first plugin wakes, so lookups by name find
        /// every plugin present. Returns the plugins in the order they were started.
        public static List<BaseUnityPlugin> Start(IEnumerable<Assembly> assemblies)
        {
            var found = new Dictionary<string, Type>();
            foreach (var asm in assemblies)
                foreach (var t in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var info = t.GetCustomAttribute<BepInPlugin>();
                    if (info == null) continue;
                    var procs = t.GetCustomAttributes<BepInProcess>().ToList();
                    if (procs.Count > 0 && !procs.Any(p => string.Equals(p.ProcessName, Paths.ProcessName, StringComparison.OrdinalIgnoreCase)))
                    {
                        log.LogWarning($"Skipping [{info.Name}] because of process filters");
                        continue;
                    }
                    // A repeated GUID silently replaces the earlier type here; BepInEx keeps the
                    // newest version and logs the skip.
                    found[info.GUID] = t;
                }

            var order = new List<Type>();
            var seen = new HashSet<string>();
            void Visit(string guid)
            {
                if (!seen.Add(guid)) return;
                foreach (var dep in found[guid].GetCustomAttributes<BepInDependency>())
                    if (found.ContainsKey(dep.DependencyGUID)) Visit(dep.DependencyGUID);
                order.Add(found[guid]);
            }
            foreach (var guid in found.Keys.ToList()) Visit(guid);

            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            var started = new List<BaseUnityPlugin>();
            foreach (var t in order)
            {
                var info = t.GetCustomAttribute<BepInPlugin>();
                log.LogInfo($"Loading [{info.Name} {info.Version}]");
                try
                {
                    started.Add((BaseUnityPlugin)manager.AddComponent(t));
                }
                catch (Exception e)
                {
                    log.LogError($"Error loading [{info.Name}]: {e}");
                }
            }
            return started;
        }
    }
}

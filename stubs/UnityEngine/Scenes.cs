// Stand-in for UnityEngine.SceneManagement (scenes) and UnityEngine.Scripting (GarbageCollector).
using System;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;
        string n;
        internal Scene(int handle, string name) { this.handle = handle; n = name; }
        public string name => n;
        public bool IsValid() => handle != 0;
        public override bool Equals(object obj) => obj is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
    }

    public enum LoadSceneMode { Single = 0 }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static void LoadScene(string sceneName) => StandIn.Engine.LoadScene(sceneName);
        internal static void Loaded(Scene s, LoadSceneMode mode)
        {
            foreach (UnityAction<Scene, LoadSceneMode> h in sceneLoaded?.GetInvocationList() ?? Array.Empty<Delegate>())
                try { h(s, mode); } catch (Exception e) { Debug.LogException(e); }
        }
    }
}

namespace UnityEngine.Scripting
{
    public static class GarbageCollector
    {
        public enum Mode { Disabled = 0, Enabled = 1 }
        /// <summary>
        /// Setting GCMode only stores the value here, while Unity really switches its garbage
        /// collector off or on.
        /// </summary>
        public static Mode GCMode { get; set; } = Mode.Enabled;
    }
}

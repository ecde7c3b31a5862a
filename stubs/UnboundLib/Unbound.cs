// Stand-in for UnboundLib's plugin, its player-left callback, sync waits and RPCs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using Photon.Pun;
using UnboundLib.GameModes;
using UnityEngine;

namespace UnboundLib
{
    [BepInPlugin("com.willis.rounds.unbound", "UnboundLib", "3.2.0")]
    public class Unbound : BaseUnityPlugin
    {
        public class ModMenu
        {
            public string name; public Action onOpen; public Action<GameObject> buildGui; public GameObject parent;
        }
        public static readonly List<ModMenu> menus = new List<ModMenu>();

        public static void RegisterMenu(string name, Action onOpen, Action<GameObject> buildGui, GameObject parent = null, bool showInPauseMenu = false)
            => menus.Add(new ModMenu { name = name, onOpen = onOpen, buildGui = buildGui, parent = parent });

        // Opens a registered menu as the Mods menu does: a fresh menu object, built, then onOpen.
        public static GameObject OpenMenu(string name)
        {
            var m = menus.LastOrDefault(x => x.name == name);
            if (m == null) return null;
            var go = new GameObject(name + "Menu", typeof(RectTransform));
            if (m.parent != null) go.transform.SetParent(m.parent.transform, false);
            m.buildGui?.Invoke(go);
            m.onOpen?.Invoke();
            return go;
        }

        void Awake()
        {
            var go = new GameObject("NetworkEventCallbacks");
            DontDestroyOnLoad(go);
            go.AddComponent<NetworkEventCallbacks>();
        }
    }

    public class NetworkEventCallbacks : MonoBehaviourPunCallbacks
    {
        // Unbound's own handling: the leaver's players go to the game mode, and nothing else is done
        // (a broken player entry or a failing game mode stops it; waits on the leaver and their pick stay).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnPlayerLeftRoom(Photon.Realtime.Player otherPlayer)
        {
            var pm = PlayerManager.instance;
            if (pm == null) return;
            foreach (var p in pm.players.Where(p => p.data.view.ControllerActorNr == otherPlayer.ActorNumber).ToList())
                GameModeManager.CurrentHandler?.PlayerLeft(p);
        }
    }

    // Sync waits: each behaviour keeps the (actor, step) answers it still waits for.
    public static class MonoBehaviourExtensions
    {
        static readonly Dictionary<MonoBehaviour, HashSet<Tuple<int, string>>> pending = new Dictionary<MonoBehaviour, HashSet<Tuple<int, string>>>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static HashSet<Tuple<int, string>> GetPendingRequests(this MonoBehaviour instance)
        {
            if (!pending.TryGetValue(instance, out var set)) pending[instance] = set = new HashSet<Tuple<int, string>>();
            return set;
        }

        public static void ClearPendingRequests(this MonoBehaviour instance, int actorNumber)
        {
            if (pending.TryGetValue(instance, out var set)) set.RemoveWhere(r => r.Item1 == actorNumber);
        }

        // Asks the actors for a step: they are waited on until each answers (AnswerRequest).
        public static void AddPendingRequests(this MonoBehaviour instance, string step, IEnumerable<int> actors)
        {
            foreach (int a in actors) GetPendingRequests(instance).Add(Tuple.Create(a, step));
        }

        public static void AnswerRequest(this MonoBehaviour instance, int actorNumber, string step)
            => GetPendingRequests(instance).Remove(Tuple.Create(actorNumber, step));

        // Waits, a frame at a time, until nothing is pending on the behaviour.
        public static IEnumerator WaitForSyncUp(this MonoBehaviour instance)
        {
            while (GetPendingRequests(instance).Count > 0) yield return null;
        }
    }
}

namespace UnboundLib.Networking
{
    [AttributeUsage(AttributeTargets.Method)]
    public class UnboundRPC : Attribute { }

    public static class NetworkingManager
    {
        // What was sent to the other PCs: target type, method, arguments.
        public static readonly List<Tuple<Type, string, object[]>> sent = new List<Tuple<Type, string, object[]>>();

        // Runs the [UnboundRPC] method on every PC: here on this one, and the others' copy is recorded.
        public static void RPC(Type targetType, string methodName, params object[] data)
        {
            data = data ?? new object[0];
            if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode) sent.Add(Tuple.Create(targetType, methodName, data));
            var m = targetType.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(x =>
                x.Name == methodName && x.IsDefined(typeof(UnboundRPC)) && x.GetParameters().Length == data.Length);
            if (m == null) { Debug.LogError($"No UnboundRPC {targetType.FullName}.{methodName} taking {data.Length} argument(s)"); return; }
            try { m.Invoke(null, data); }
            catch (TargetInvocationException e) { Debug.LogError($"UnboundRPC {targetType.FullName}.{methodName}: {e.InnerException}"); }
        }
    }
}

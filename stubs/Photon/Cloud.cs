// Stand-in for the Photon cloud as seen from this PC: the state behind PhotonNetwork, and the controls that tests and the start drive it with.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Photon.StandIn
{
    public enum Net { Off, Connecting, Ready, Leaving, Disconnecting }

    // One RPC sent towards other PCs: Target is an RpcTarget or a Player.
    public record SentRpc(int ViewID, string Method, object Target, object[] Args);

    public static class Cloud
    {
        public static Net State { get; internal set; }
        public static string Region { get; internal set; }
        internal static Room Room;
        internal static bool Offline;
        internal static Player Local;
        internal static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        public static readonly List<SentRpc> Sent = new List<SentRpc>();
        // Every warning and error the stand-in logged (also sent to UnityEngine.Debug).
        public static readonly List<string> Logged = new List<string>();
        // Round-trip time in ms per region the cloud offers.
        public static Dictionary<string, int> Pings { get; set; }
        static readonly List<(float at, Action run)> pending = new List<(float, Action)>();
        static int gen, lastViewID = 1000;
        static Handler handler;

        static Cloud() => Reset();

        public static void Reset(int localActor = 1, string nickName = null)
        {
            gen++; pending.Clear();
            Offline = false; State = Net.Off; Region = null; Room = null;
            Views.Clear(); Sent.Clear(); Logged.Clear();
            Local = new Player(localActor, nickName ?? "Player " + localActor, true);
            PhotonNetwork.PhotonServerSettings.AppSettings.FixedRegion = null;
            Pings = new Dictionary<string, int> { ["eu"] = 30, ["us"] = 100, ["usw"] = 150, ["cae"] = 110, ["sa"] = 190, ["jp"] = 260, ["asia"] = 240, ["au"] = 300 };
        }

        // Connected to the master server of a region, outside any room.
        public static void Connect(string region = "eu")
        {
            gen++; Offline = false; Room = null; Region = region; State = Net.Ready;
            Fire(c => c.OnConnectedToMaster());
        }

        // In a room holding only the local player, who is master; connects first if needed.
        public static Room JoinRoom(string name = "room")
        {
            if (Offline || State != Net.Ready) Connect(Choose());
            return Enter(name);
        }

        public static Room GoOffline()
        {
            gen++; State = Net.Off; Region = null; Offline = true;
            return Enter("offline room");
        }

        static Room Enter(string name)
        {
            Room = new Room(name) { MasterClientId = Local.ActorNumber };
            Room.Players[Local.ActorNumber] = Local;
            Fire(c => c.OnJoinedRoom());
            return Room;
        }

        /// <summary>
        /// No callback fires for the new player, unlike PUN, which calls OnPlayerEnteredRoom on its
        /// callback targets when someone joins.
        /// </summary>
        public static Player AddRemote(int actor, string nick)
        {
            if (Room == null) throw new InvalidOperationException("Not in a room.");
            var p = new Player(actor, nick);
            Room.Players.Add(actor, p);
            return p;
        }

        public static void RemoveRemote(Player p)
        {
            if (Room == null || p == null || p.IsLocal || !Room.Players.Remove(p.ActorNumber)) return;
            bool wasMaster = Room.MasterClientId == p.ActorNumber;
            // Only OnPlayerLeftRoom follows, while PUN also calls OnMasterClientSwitched when the
            // master leaves.
            if (wasMaster) Room.MasterClientId = Room.Players.Keys.Min();
            Fire(c => c.OnPlayerLeftRoom(p));
        }

        public static void SetMaster(Player p) => Room.MasterClientId = p.ActorNumber;

        // An RPC sent by another PC arrives at this view.
        public static void ReceiveRpc(PhotonView view, string method, Player sender, params object[] args) => Execute(view, method, sender, args);

        // A serialize update from another PC for the view with this id.
        public static void ReceiveSerialize(int viewID, Player sender, params object[] values) =>
            PhotonNetwork.OnSerializeRead(new object[] { viewID }.Concat(values ?? new object[0]).ToArray(), sender);

        public static int NewViewID() => ++lastViewID;

        internal static string Choose()
        {
            string r = PhotonNetwork.PhotonServerSettings.AppSettings.FixedRegion;
            return string.IsNullOrEmpty(r) ? Pings.OrderBy(p => p.Value).Select(p => p.Key).FirstOrDefault() : r;
        }

        internal static Player Find(int actor) => Room?.GetPlayer(actor) ?? (actor == Local.ActorNumber ? Local : null);
        internal static void Register(PhotonView v) { if (v.ViewID != 0) Views[v.ViewID] = v; }
        internal static void Unregister(PhotonView v) { if (Views.TryGetValue(v.ViewID, out var o) && ReferenceEquals(o, v)) Views.Remove(v.ViewID); }
        internal static void Warn(string s) { Logged.Add(s); Debug.LogWarning(s); }
        internal static void Err(string s) { Logged.Add(s); Debug.LogError(s); }

        internal static void Fire(Action<MonoBehaviourPunCallbacks> call)
        {
            foreach (var c in UnityEngine.Object.FindObjectsOfType<MonoBehaviourPunCallbacks>())
                if (c != null && c.isActiveAndEnabled)
                    try { call(c); } catch (Exception e) { Err(e.ToString()); }
        }

        // Runs a step of a connection change on a later frame, unless a newer change came first.
        internal static void Later(Action a)
        {
            int g = ++gen;
            pending.Add((Time.realtimeSinceStartup, () => { if (g == gen) a(); }));
            if (handler == null)
            {
                var go = new GameObject("PhotonMono");
                UnityEngine.Object.DontDestroyOnLoad(go);
                handler = go.AddComponent<Handler>();
            }
        }

        class Handler : MonoBehaviour
        {
            void Update()
            {
                float now = Time.realtimeSinceStartup;
                var due = pending.Where(p => p.at != now).ToList();
                pending.RemoveAll(p => p.at != now);
                foreach (var p in due) p.run();
            }
        }

        internal static void Send(PhotonView v, string name, object target, object[] args, bool others, bool me)
        {
            args ??= new object[0];
            if (others && !Offline)
            {
                if (PhotonNetwork.InRoom) Sent.Add(new SentRpc(v.ViewID, name, target, (object[])args.Clone()));
                else Warn($"RPC \"{name}\" can only be sent in a room; it runs on this PC only, if at all.");
            }
            if (me) Execute(v, name, Local, args);
        }

        // Calls the method of that name whose parameters fit the arguments (plus an optional trailing
        // PhotonMessageInfo) on each component of the view's GameObject.
        internal static void Execute(PhotonView v, string name, Player sender, object[] args)
        {
            args ??= new object[0];
            var info = new PhotonMessageInfo(sender, PhotonNetwork.ServerTimestamp, v);
            int n = 0;
            foreach (var mb in v.GetComponents<MonoBehaviour>())
                for (var t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    // Any method with this name is taken, whether or not it has [PunRPC], unlike
                    // PUN, which only calls methods marked with that attribute.
                    var found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(m => m.Name == name).Select(m => (m, call: Fit(m.GetParameters(), args, info))).FirstOrDefault(x => x.call != null);
                    if (found.m == null) continue;
                    n++;
                    object r = null;
                    try { r = found.m.Invoke(mb, found.call); }
                    catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                    if (r is IEnumerator en) mb.StartCoroutine(en);
                    break;
                }
            if (n == 0)
                Err($"RPC method \"{name}({string.Join(", ", args.Select(a => a?.GetType().Name ?? "null"))})\" not found on the object with PhotonView {v.ViewID}; dropped.");
        }

        static object[] Fit(ParameterInfo[] ps, object[] args, PhotonMessageInfo info)
        {
            bool withInfo = ps.Length == args.Length + 1 && ps[args.Length].ParameterType == typeof(PhotonMessageInfo);
            if (ps.Length != args.Length && !withInfo) return null;
            for (int i = 0; i < args.Length; i++)
            {
                var t = ps[i].ParameterType;
                if (args[i] == null ? t.IsValueType && Nullable.GetUnderlyingType(t) == null : !t.IsInstanceOfType(args[i])) return null;
            }
            return withInfo ? args.Append(info).ToArray() : args;
        }
    }
}

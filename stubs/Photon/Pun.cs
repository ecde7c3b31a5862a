// Stand-in for Photon PUN 2 (Photon.Pun): PhotonNetwork, PhotonView, RPCs and the callback base classes.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Realtime;
using Photon.StandIn;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, OthersBuffered = 4 }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public class ServerSettings { public AppSettings AppSettings = new AppSettings(); }

    public struct PhotonMessageInfo
    {
        public readonly Player Sender;
        /// <summary>
        /// The timestamp and the view are dropped, so only Sender is kept, unlike PUN, whose info
        /// also carries photonView and the send time.
        /// </summary>
        public PhotonMessageInfo(Player player, int timestamp, PhotonView view) { Sender = player; }
    }

    public static class PhotonNetwork
    {
        public static ServerSettings PhotonServerSettings { get; } = new ServerSettings();
        public static bool OfflineMode { get => Cloud.Offline; set => Cloud.Offline = value; }
        public static Player LocalPlayer => Cloud.Local;
        public static Room CurrentRoom => Cloud.Room;
        public static bool InRoom => Cloud.Room != null && Cloud.State != Net.Leaving && Cloud.State != Net.Disconnecting;
        public static bool IsMasterClient => OfflineMode || (Cloud.Room != null && Cloud.Room.MasterClientId == LocalPlayer.ActorNumber);
        public static bool IsConnected => OfflineMode || Cloud.State != Net.Off;
        public static bool IsConnectedAndReady => OfflineMode || Cloud.State == Net.Ready;
        public static ServerConnection Server => Cloud.State == Net.Off || Cloud.State == Net.Connecting ? ServerConnection.NameServer
            : Cloud.Room != null ? ServerConnection.GameServer : ServerConnection.MasterServer;
        public static string CloudRegion => Cloud.Region != null && Cloud.State != Net.Connecting ? Cloud.Region + "/*" : null;
        public static Player[] PlayerList => Cloud.Room == null ? new Player[0] : Cloud.Room.Players.Values.OrderBy(p => p.ActorNumber).ToArray();
        /// <summary>
        /// This is local time since startup here, while PUN gives the server's clock, which all
        /// clients share.
        /// </summary>
        public static int ServerTimestamp => (int)(Time.realtimeSinceStartup * 1000f);
        /// <summary>
        /// This is a fixed figure from Cloud.Pings, or 0 without a region, while PUN measures the
        /// current round-trip time.
        /// </summary>
        public static int GetPing() => Cloud.Region != null && Cloud.Pings.TryGetValue(Cloud.Region, out int ms) ? ms : 0;
        public static PhotonView GetPhotonView(int viewID) => Cloud.Views.TryGetValue(viewID, out var v) && v != null ? v : null;

        // Connects on the next frame to FixedRegion as it is now (empty: the lowest-ping region).
        public static bool ConnectUsingSettings()
        {
            if (Cloud.State != Net.Off) { Cloud.Warn("ConnectUsingSettings() only works while disconnected (now " + Cloud.State + ")."); return false; }
            if (OfflineMode) { OfflineMode = false; Cloud.Room = null; }
            string r = Cloud.Region = Cloud.Choose();
            Cloud.State = Net.Connecting;
            Cloud.Later(() =>
            {
                if (r != null && Cloud.Pings.ContainsKey(r)) { Cloud.State = Net.Ready; Cloud.Fire(c => c.OnConnectedToMaster()); }
                else { Cloud.State = Net.Off; Cloud.Region = null; }
            });
            return true;
        }

        // Leaves the room and the server; IsConnected turns false on the next frame.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Disconnect()
        {
            if (OfflineMode) OfflineMode = false;
            else if (Cloud.State == Net.Off) return;
            Cloud.State = Net.Disconnecting;
            Cloud.Later(() => { Cloud.Room = null; Cloud.Region = null; Cloud.State = Net.Off; });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool LeaveRoom()
        {
            if (!InRoom) { Cloud.Warn("LeaveRoom() called while not in a room."); return false; }
            if (OfflineMode) { Cloud.Room = null; return true; }
            Cloud.State = Net.Leaving;
            Cloud.Later(() => { Cloud.Room = null; Cloud.State = Net.Ready; Cloud.Fire(c => c.OnConnectedToMaster()); });
            return true;
        }

        // Removes a networked object on every PC: here it is destroyed and its views are forgotten.
        public static void Destroy(GameObject targetGo)
        {
            // This throws here, where PUN logs an error and returns. No owner or master check is
            // made either, while PUN refuses to remove an object that the local client neither
            // owns nor may take over as master.
            if (targetGo == null || targetGo.GetComponent<PhotonView>() == null)
                throw new ArgumentException("PhotonNetwork.Destroy: '" + (targetGo == null ? "null" : targetGo.name) + "' has no PhotonView, so it is not networked.");
            foreach (var v in targetGo.GetComponentsInChildren<PhotonView>(true)) Cloud.Unregister(v);
            UnityEngine.Object.Destroy(targetGo);
        }

        // A serialize update from another PC; data[0] is the view id.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnSerializeRead(object[] data, Player sender)
        {
            var view = data != null && data.Length > 0 && data[0] is int id ? GetPhotonView(id) : null;
            if (view == null) { Cloud.Warn($"Received a serialize update from {sender} for view ID {(data != null && data.Length > 0 ? data[0] : null)}, but there is no such PhotonView here."); return; }
            view.LastSerialized = data;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        int viewID, controller;
        public int ViewID { get => viewID; set { Cloud.Unregister(this); viewID = value; Cloud.Register(this); } }
        public int OwnerActorNr { get; set; }
        public Player Owner { get => OwnerActorNr == 0 ? null : Cloud.Find(OwnerActorNr); set => OwnerActorNr = value?.ActorNumber ?? 0; }
        // Set explicitly, else the owner's actor number, else the master client's.
        public int ControllerActorNr
        {
            get => controller != 0 ? controller : OwnerActorNr != 0 ? OwnerActorNr : Cloud.Room?.MasterClientId ?? PhotonNetwork.LocalPlayer.ActorNumber;
            set => controller = value;
        }
        public bool IsMine { get { var o = Owner; return PhotonNetwork.OfflineMode || (o != null ? o.IsLocal : PhotonNetwork.IsMasterClient); } }
        public object[] InstantiationData { get; set; }
        public object[] LastSerialized { get; set; }

        void Awake() { if (!Cloud.Views.TryGetValue(viewID, out var o) || o == null) Cloud.Register(this); }
        void OnDestroy() => Cloud.Unregister(this);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            bool master = PhotonNetwork.IsMasterClient;
            bool me = target != RpcTarget.Others && target != RpcTarget.OthersBuffered && (target != RpcTarget.MasterClient || master);
            Cloud.Send(this, methodName, target, parameters, target != RpcTarget.MasterClient || !master, me);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            if (targetPlayer == null) { Cloud.Err($"RPC \"{methodName}\" on view {ViewID} has no target player; dropped."); return; }
            Cloud.Send(this, methodName, targetPlayer, parameters, !targetPlayer.IsLocal, targetPlayer.IsLocal);
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        PhotonView pv;
        public PhotonView photonView { get { if (pv == null) pv = GetComponent<PhotonView>(); return pv; } }
    }

    // Called by the stand-in on every live, active and enabled instance.
    public class MonoBehaviourPunCallbacks : MonoBehaviourPun
    {
        public virtual void OnConnectedToMaster() { }
        public virtual void OnJoinedRoom() { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
    }
}

// Stand-in for Photon Realtime (players, room, settings) and ExitGames' Hashtable.
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public enum ServerConnection { MasterServer, GameServer, NameServer }

    public class AppSettings { public string FixedRegion; }

    public class Player
    {
        public Player(int actorNumber, string nickName, bool isLocal = false) { ActorNumber = actorNumber; NickName = nickName; IsLocal = isLocal; }
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public bool IsLocal { get; }
        public Hashtable CustomProperties { get; } = new Hashtable();

        // Merged at once: the local echo and what every other PC sees.
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            // No OnPlayerPropertiesUpdate callback follows, unlike PUN, which calls it on its
            // callback targets after a change.
            if (propertiesToSet == null || propertiesToSet.Count == 0) return false;
            foreach (var kv in propertiesToSet.ToList())
                if (kv.Value == null) CustomProperties.Remove(kv.Key); else CustomProperties[kv.Key] = kv.Value;
            return true;
        }
        public override string ToString() => $"#{ActorNumber:00} '{NickName}'";
    }

    public class Room
    {
        public Room(string name) { Name = name; }
        public string Name { get; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int PlayerCount => Players.Count;
        public bool IsOpen { get; set; } = true;
        public int MasterClientId { get; set; }
        public Player GetPlayer(int id) => Players.TryGetValue(id, out var p) ? p : null;
    }
}

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key] { get => TryGetValue(key, out var v) ? v : null; set => base[key] = value; }
    }
}

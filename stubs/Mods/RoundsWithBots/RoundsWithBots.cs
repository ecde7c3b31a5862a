// Stand-in for Round With Bots: which players are bots, the map scan the bots find their way on, and their routes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using RoundsWithBots.Pathfinding.Scanning;
using UnityEngine;

namespace RoundsWithBots
{
    [BepInPlugin("RoundsWithBots", "Round With Bots", "1.0.0")]
    public class BotsPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            var go = new GameObject("MapScanner");
            DontDestroyOnLoad(go);
            go.AddComponent<MapScanner>();
        }
    }
}

namespace RoundsWithBots.Extensions
{
    public class CharacterDataAdditionalData { public bool IsBot { get; set; } }

    public static class CharacterDataExtension
    {
        static readonly ConditionalWeakTable<CharacterData, CharacterDataAdditionalData> data = new ConditionalWeakTable<CharacterData, CharacterDataAdditionalData>();
        public static CharacterDataAdditionalData GetAdditionalData(this CharacterData characterData) => data.GetOrCreateValue(characterData);
    }
}

namespace RoundsWithBots.Pathfinding.Scanning
{
    public class MapScanner : MonoBehaviour
    {
        public static MapScanner instance;
        // Each cell a bot can stand in (free, ground right below) and the standable cells it reaches:
        // one step aside, up to two up or down.
        public Dictionary<(int, int), List<(int, int)>> graph = new Dictionary<(int, int), List<(int, int)>>();

        void Awake() => instance = this;

        // Scans the current map, every physics step.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FixedUpdate()
        {
            var map = MapManager.instance == null ? null : MapManager.instance.currentMap?.Map;
            if (map == null) return;
            var solid = map.GetComponentsInChildren<Collider2D>().Where(c => c.enabled).Select(c => c.bounds).ToList();
            bool Solid(int x, int y) => solid.Any(b => Mathf.Abs(x - b.center.x) <= b.extents.x && Mathf.Abs(y - b.center.y) <= b.extents.y);
            var cells = new List<(int, int)>();
            for (int x = -30; x <= 30; x++)
                for (int y = -20; y <= 20; y++)
                    if (!Solid(x, y) && Solid(x, y - 1)) cells.Add((x, y));
            graph = cells.ToDictionary(c => c, c => cells.Where(o => Math.Abs(o.Item1 - c.Item1) == 1 && Math.Abs(o.Item2 - c.Item2) <= 2).ToList());
        }

        public static (int, int) Cell(Vector2 p) => (Mathf.RoundToInt(p.x), Mathf.RoundToInt(p.y));
    }
}

namespace RoundsWithBots.AI.Movement
{
    // On a bot: its route over the scanned map to a target.
    public class AIPathfindModule : MonoBehaviour
    {
        // The cells from the bot to the target, breadth first; null when the target is out of reach.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<Vector2> AttemptPathfindToTarget(Vector2 target)
        {
            var graph = MapScanner.instance.graph;
            var start = MapScanner.Cell(transform.position);
            var goal = MapScanner.Cell(target);
            var came = new Dictionary<(int, int), (int, int)> { [start] = start };
            var open = new Queue<(int, int)>();
            open.Enqueue(start);
            while (open.Count > 0)
            {
                var c = open.Dequeue();
                if (c == goal)
                {
                    var route = new List<Vector2>();
                    for (; c != start; c = came[c]) route.Insert(0, new Vector2(c.Item1, c.Item2));
                    return route;
                }
                foreach (var n in graph.GetValueOrDefault(c)) if (came.TryAdd(n, c)) open.Enqueue(n);
            }
            return null;
        }
    }
}

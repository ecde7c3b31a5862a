// Stand-in for MapsExtended: custom maps built from their list of pieces, and its card zoom on the game's card pick.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using MapsExt.MapObjects;
using UnityEngine;

namespace MapsExt
{
    [BepInPlugin("io.olavim.rounds.mapsextended", "MapsExtended", "1.4.0")]
    public class MapsExtended : BaseUnityPlugin
    {
        void Awake() => new Harmony(Info.GUID).PatchAll(typeof(MapsExtended).Assembly);
    }

    // The camera moves over the card that gets selected.
    [HarmonyPatch(typeof(CardVisuals), nameof(CardVisuals.ChangeSelected))]
    public static class CardVisuals_ChangeSelected_Patch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Postfix(CardVisuals __instance, bool setSelected)
        {
            if (!setSelected) return;
            var cam = MainCam.instance.cam.transform;
            var p = __instance.transform.position;
            cam.position = new Vector3(p.x, p.y, cam.position.z);
        }
    }

    public class CustomMap
    {
        public string Name { get; set; }
        public MapObjectData[] MapObjects { get; set; }
    }

    public static class MapManagerExtensions
    {
        static readonly Dictionary<Map, CustomMap> built = new Dictionary<Map, CustomMap>();

        // The custom map the current map was built from; null for the game's own maps.
        public static CustomMap GetCurrentCustomMap(this MapManager mapManager)
        {
            var m = mapManager.currentMap?.Map;
            return m != null && built.TryGetValue(m, out var c) ? c : null;
        }

        // Builds the map's pieces (ropes last, fastened to the rest) under a new Map and makes it the current map.
        public static Map LoadCustomMap(this MapManager mapManager, CustomMap map)
        {
            var m = new GameObject(map.Name).AddComponent<Map>();
            foreach (var d in map.MapObjects.OrderBy(d => d is RopeData)) d.Build(m.transform);
            built[m] = map;
            mapManager.currentMap = new MapInstance { Map = m };
            return m;
        }
    }
}

namespace MapsExt.MapObjects
{
    public class MapObjectInstance : MonoBehaviour { public Type DataType { get; set; } }

    public abstract class MapObjectData
    {
        public Vector3 position, scale = Vector3.one;

        internal virtual GameObject Build(Transform map)
        {
            var go = new GameObject(GetType().Name);
            go.transform.SetParent(map, false);
            go.transform.position = position;
            go.AddComponent<MapObjectInstance>().DataType = GetType();
            return go;
        }
    }

    public class GroundData : MapObjectData
    {
        internal override GameObject Build(Transform map)
        {
            var go = base.Build(map);
            go.AddComponent<BoxCollider2D>().size = scale;
            return go;
        }
    }

    public class SpawnData : MapObjectData
    {
        internal override GameObject Build(Transform map)
        {
            var go = base.Build(map);
            go.AddComponent<SpawnPoint>().localStartPos = position;
            return go;
        }
    }

    // A rope is built only when both its ends are fastened to a piece already built.
    public class RopeData : MapObjectData
    {
        public Vector3 endPosition;
        internal override GameObject Build(Transform map) => Fastened(map, position) && Fastened(map, endPosition) ? base.Build(map) : null;
        static bool Fastened(Transform map, Vector3 p) => map.GetComponentsInChildren<Collider2D>().Select(c => c.bounds)
            .Any(b => p.x >= b.min.x && p.x <= b.max.x && p.y >= b.min.y && p.y <= b.max.y);
    }
}

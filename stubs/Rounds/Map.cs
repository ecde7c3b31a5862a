// Stand-in for the game's maps: the map manager, the map slide-in, spawn points and crates.
using System.Collections;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class Map : MonoBehaviour { public bool hasEntered; }

// What MapManager.currentMap holds: the loaded map.
public class MapInstance { public Map Map; }

public class MapManager : MonoBehaviour
{
    public static MapManager instance;
    public MapInstance currentMap;
    public void Awake() => instance = this;
}

public class SpawnPoint : MonoBehaviour { public Vector3 localStartPos; }

public class MapTransition : MonoBehaviour
{
    public static bool isTransitioning;
    public AnimationCurve curve;

    // Slides one map piece in by distance along the curve, then switches it on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator Move(GameObject target, Vector3 distance, Map targetMap)
    {
        isTransitioning = true;
        float delay = Random.Range(0f, 0.25f);
        yield return new WaitForSecondsRealtime(delay);
        Vector3 start = target.transform.position;
        float total = curve.keys[curve.keys.Length - 1].time, t = 0f;
        while (t < total)
        {
            t += Time.unscaledDeltaTime;
            target.transform.position = start + distance * curve.Evaluate(t);
            yield return null;
        }
        target.transform.position = start + distance;
        Toggle(target, true);
        yield return new WaitForSecondsRealtime(0.25f - delay);
        isTransitioning = false;
        targetMap.hasEntered = true;
    }

    void Toggle(GameObject target, bool on)
    {
        foreach (var c in target.transform.GetComponentsInChildren<Collider2D>(true)) c.enabled = on;
        foreach (var r in target.transform.GetComponentsInChildren<Renderer>(true)) r.enabled = on;
    }
}

// A physics object of the map (a crate) that the game keeps in step over the network.
public class NetworkPhysicsObject : MonoBehaviourPun
{
    public int pushes;

    // Whoever owns the crate pushes it a little on each collision.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionEnter2D(Collision2D collision)
    {
        if (!photonView.IsMine) return;
        pushes++;
        transform.position = transform.position + new Vector3(0f, 0.1f, 0f);
    }
}

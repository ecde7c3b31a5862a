// Stand-in for the game's players, their health, bullets and explosions.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

public class Player : MonoBehaviour
{
    public int playerID, teamID;
    public CharacterData data;

    // Wears the face with these item ids (see CharacterCreatorItemEquipper).
    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_SetFace(int eyeID, Vector2 eyeOffset, int mouthID, Vector2 mouthOffset, int detailID, Vector2 detailOffset, int detail2ID, Vector2 detail2Offset)
    {
        GetComponentInChildren<CharacterCreatorItemEquipper>().EquipFace(PlayerFace.CreateFace(eyeID, eyeOffset, mouthID, mouthOffset, detailID, detailOffset, detail2ID, detail2Offset));
    }
}

public class CharacterData : MonoBehaviour
{
    public PhotonView view;
    public bool dead;
    public float health = 100f, maxHealth = 100f;
    public List<CardInfo> currentCards = new List<CardInfo>();
}

public class HealthHandler : MonoBehaviour
{
    // Sends the hit to every PC, as the game does.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CallTakeDamage(Vector2 damage, Vector2 position)
    {
        GetComponent<CharacterData>().view.RPC("RPCA_SendTakeDamage", RpcTarget.All, damage, position);
    }

    [PunRPC]
    public void RPCA_SendTakeDamage(Vector2 damage, Vector2 position) => TakeDamage(damage, position);

    // Loses the damage's strength in health and is knocked one unit along it.
    public void TakeDamage(Vector2 damage, Vector2 position)
    {
        var d = GetComponent<CharacterData>();
        float m = damage.magnitude;
        if (d.dead || m <= 0f) return;
        d.health -= m;
        transform.position = transform.position + new Vector3(damage.x / m, damage.y / m, 0f);
        if (d.health <= 0f) { d.health = 0f; d.dead = true; }
    }
}

public class HealthBar : MonoBehaviour
{
    public Image hp, white;

    // hp shows the player's health, white follows it down slowly; a dead player's bar is empty.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        var d = GetComponentInParent<CharacterData>();
        hp.fillAmount = d.health / d.maxHealth;
        white.fillAmount = Mathf.Max(hp.fillAmount, Mathf.Lerp(white.fillAmount, hp.fillAmount, 0.1f));
        hp.gameObject.SetActive(!d.dead);
        white.gameObject.SetActive(!d.dead);
    }
}

public class Gun : MonoBehaviour { public int reflects; }
public class GunAmmo : MonoBehaviour { }
public class Gravity : MonoBehaviour { }
public class Block : MonoBehaviour { }
public class CharacterStatModifiers : MonoBehaviour { }
public class PlayerName : MonoBehaviour { }
public class MoveTransform : MonoBehaviour { }
public class SyncProjectile : MonoBehaviour { public bool active; }
public class SpawnedAttack : MonoBehaviour { public Player spawner; }

public class PlayerManager : MonoBehaviour
{
    public static PlayerManager instance;
    public List<Player> players = new List<Player>();
    public void Awake() => instance = this;
    // The first player on another team than asker's.
    public Player GetOtherPlayer(Player asker) => players.FirstOrDefault(p => p != null && p.teamID != asker.teamID);
    public Player[] GetPlayersInTeam(int teamID) => players.Where(p => p != null && p.teamID == teamID).ToArray();
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public bool isPlaying, battleOngoing;
    public void Awake() => instance = this;
}

public class SetPlayerSpriteLayer : MonoBehaviour
{
    static readonly int[] Layers = Enumerable.Range(10, 16).ToArray();
    public int layer;

    // Each player ID draws on its own sprite layer.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => layer = Layers[GetComponentInParent<Player>().playerID];
}

public class FollowPlayer : MonoBehaviour
{
    public enum Target { Self, Other }
    public Target target;
    public Player ownPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        Player p = target == Target.Other ? PlayerManager.instance.GetOtherPlayer(ownPlayer) : ownPlayer;
        transform.position = p.transform.position;
    }
}

public class HitInfo
{
    public Vector2 point, normal;
    public Collider2D collider;
    public Transform transform;
}

public class ProjectileHit : MonoBehaviour
{
    public Player ownPlayer;
    public float damage = 55f;

    // The hit as every PC gets it: the target is a PhotonView id, or (viewID -1) an index into
    // the current map's colliders.
    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_DoHit(Vector2 hitPoint, Vector2 hitNormal, int viewID, int colliderID)
    {
        var hit = new HitInfo { point = hitPoint, normal = hitNormal };
        if (viewID != -1)
        {
            var view = PhotonNetwork.GetPhotonView(viewID);
            hit.transform = view.transform;
            hit.collider = view.GetComponent<Collider2D>();
        }
        else if (colliderID != -1)
        {
            hit.collider = MapManager.instance.currentMap.Map.GetComponentsInChildren<Collider2D>()[colliderID];
            hit.transform = hit.collider.transform;
        }
        Hit(hit);
    }

    // Damages what was hit into its surface, then the bullet is gone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hit(HitInfo hit)
    {
        var health = hit.transform == null ? null : hit.transform.GetComponent<HealthHandler>();
        if (health != null) health.TakeDamage(hit.normal * -damage, hit.point);
        DestroyMe();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyMe()
    {
        DestroyImmediate(GetComponentInChildren<ProjectileCollision>().gameObject);
        Destroy(gameObject);
    }
}

public class ProjectileCollision : MonoBehaviour
{
    public float health = 20f;
    public void TakeDamage(float dmg)
    {
        health -= dmg;
        if (health <= 0f) GetComponentInParent<ProjectileHit>().DestroyMe();
    }
}

public class Explosion : MonoBehaviour
{
    public float range = 4f, damage = 40f;

    // Hurts and pushes away every other player in range, on behalf of the attack's spawner.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        var attack = GetComponent<SpawnedAttack>();
        if (attack == null || attack.spawner == null) return;
        foreach (var p in PlayerManager.instance.players.ToList())
        {
            if (p == null || p == attack.spawner) continue;
            Vector2 d = p.transform.position - transform.position;
            if (d.magnitude <= range) p.GetComponent<HealthHandler>().TakeDamage((d.magnitude > 0.01f ? d.normalized : Vector2.up) * damage, transform.position);
        }
    }
}

public class ParticleExplosionModifier : MonoBehaviour
{
    // The particles spread as far as the explosion above them reaches.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => transform.localScale = Vector3.one * GetComponentInParent<Explosion>().range;
}

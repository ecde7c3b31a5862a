// Stand-in for the game's Main scene: its managers and map, and players made the way the game makes them.
using System.Linq;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class MainScene
{
    public static void Build()
    {
        CharacterCreatorPortrait.savedFace = new PlayerFace();
        MapTransition.isTransitioning = false;
        Make("GameManager").AddComponent<GameManager>();
        Make("PlayerManager").AddComponent<PlayerManager>();
        Make("NetworkConnectionHandler").AddComponent<NetworkConnectionHandler>();
        var camera = Make("MainCamera");
        camera.AddComponent<Camera>();
        camera.AddComponent<MainCam>();

        var loader = Make("CharacterCreatorItemLoader").AddComponent<CharacterCreatorItemLoader>();
        var items = Make("Items", loader.transform);
        items.SetActive(false);
        loader.eyes = Items(items, "Eyes0", "Eyes1", "Eyes2");
        loader.mouths = Items(items, "Mouth0", "Mouth1", "Mouth2");
        loader.accessories = Items(items, "Hat", "Glasses", "Scarf", "(CUSTOM) Star");

        var choice = Make("CardChoice");
        View(choice, null);
        var cc = choice.AddComponent<CardChoice>();
        var deck = Make("Deck", choice.transform);
        deck.SetActive(false);
        cc.cards = new[] { Card(deck, "Bouncy", 2, "+2", "Bounces"), Card(deck, "Big Bullet", 0, "+50%", "Damage"), Card(deck, "Quick Reload", 0, "-30%", "Reload time") };
        Face(Make("CardChoiceVisuals", choice.transform).AddComponent<CardChoiceVisuals>().transform);

        var bars = Make("CardBarHandler").AddComponent<CardBarHandler>();
        bars.cardBars = Enumerable.Range(0, 4).Select(i => Make("Bar" + i, bars.transform).AddComponent<CardBar>()).ToArray();

        var manager = Make("MapManager");
        manager.AddComponent<MapManager>().currentMap = new MapInstance { Map = Make("Map").AddComponent<Map>() };
        manager.AddComponent<MapTransition>().curve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.5f, 1f));
        var map = MapManager.instance.currentMap.Map.transform;
        Ground(map, "Ground", 0f, -5f, 40f, 2f);
        Ground(map, "Platform", -8f, 0f, 6f, 1f);
        Ground(map, "Platform", 8f, 0f, 6f, 1f);
        foreach (float x in new[] { -8f, 8f })
            Make("SpawnPoint", map).AddComponent<SpawnPoint>().localStartPos = new Vector3(x, 2f, 0f);

        new GameObject("Border", typeof(RectTransform)).transform.SetParent(Make("BorderCanvas").transform, false);
    }

    // A player as the game spawns one; owner null is this PC's player.
    public static Player MakePlayer(int playerID, int teamID, Photon.Realtime.Player owner = null)
    {
        var go = Make("Player");
        var data = go.AddComponent<CharacterData>();
        data.view = View(go, owner ?? PhotonNetwork.LocalPlayer);
        var p = go.AddComponent<Player>();
        p.playerID = playerID;
        p.teamID = teamID;
        p.data = data;
        go.AddComponent<HealthHandler>();
        go.AddComponent<Gun>();
        go.AddComponent<GunAmmo>();
        go.AddComponent<Gravity>();
        go.AddComponent<Block>();
        go.AddComponent<CharacterStatModifiers>();
        go.AddComponent<SetPlayerSpriteLayer>();
        go.AddComponent<BoxCollider2D>().size = new Vector2(1f, 1f);
        var name = Make("PlayerName", go.transform);
        name.AddComponent<PlayerName>();
        name.AddComponent<TextMeshProUGUI>().text = data.view.Owner?.NickName ?? "Player " + playerID;
        Face(go.transform);
        Make("Body", go.transform).AddComponent<SpriteRenderer>();
        var canvas = Make("Canvas", go.transform);
        canvas.AddComponent<Canvas>();
        var bar = Make("HealthBar", canvas.transform).AddComponent<HealthBar>();
        bar.hp = Make("Health", bar.transform).AddComponent<Image>();
        bar.white = Make("White", bar.transform).AddComponent<Image>();
        PlayerManager.instance.players.Add(p);
        return p;
    }

    // A bullet of owner's, with its collision part and its own PhotonView.
    public static ProjectileHit MakeBullet(Player owner)
    {
        var go = Make("Bullet");
        View(go, owner != null ? owner.data.view.Owner : PhotonNetwork.LocalPlayer);
        var hit = go.AddComponent<ProjectileHit>();
        hit.ownPlayer = owner;
        go.AddComponent<MoveTransform>();
        Make("Collision", go.transform).AddComponent<ProjectileCollision>();
        if (owner != null) go.transform.position = owner.transform.position;
        return hit;
    }

    // Gives the player the deck's card of that name, as a finished pick does.
    public static CardInfo GiveCard(Player player, string cardName)
    {
        var card = CardChoice.instance.cards.First(c => c.cardName == cardName);
        card.GetComponent<ApplyCardStats>().ApplyStats(player);
        return card;
    }

    public static PhotonView View(GameObject go, Photon.Realtime.Player owner)
    {
        var view = go.AddComponent<PhotonView>();
        view.ViewID = Photon.StandIn.Cloud.NewViewID();
        view.Owner = owner;
        return view;
    }

    static GameObject Make(string name, Transform parent = null)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        return go;
    }

    static CharacterItem[] Items(GameObject parent, params string[] names)
        => names.Select(n => Make(n, parent.transform).AddComponent<CharacterItem>()).ToArray();

    static void Face(Transform parent)
    {
        var eq = Make("Face", parent).AddComponent<CharacterCreatorItemEquipper>();
        eq.itemParent = eq.gameObject;
    }

    static CardInfo Card(GameObject deck, string name, int reflects, string amount, string stat)
    {
        var go = Make(name.Replace(" ", ""), deck.transform);
        var card = go.AddComponent<CardInfo>();
        card.cardName = name;
        card.cardDestription = name + " card";
        card.cardStats = new[] { new CardInfoStat { amount = amount, stat = stat } };
        go.AddComponent<Gun>().reflects = reflects;
        go.AddComponent<ApplyCardStats>();
        return card;
    }

    static void Ground(Transform map, string name, float x, float y, float w, float h)
    {
        var go = Make(name, map);
        go.transform.position = new Vector3(x, y, 0f);
        go.AddComponent<BoxCollider2D>().size = new Vector2(w, h);
    }
}

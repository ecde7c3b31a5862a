// Stand-in for the game's cards: card stats, the card pick and the card bars.
using System;
using System.Collections;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

[Serializable]
public class CardInfoStat { public string amount, stat; }

public class CardInfo : MonoBehaviour
{
    public string cardName, cardDestription;
    public CardInfoStat[] cardStats;
}

public class ApplyCardStats : MonoBehaviour
{
    // Gives this card to the player: its gun stats, its place in the player's cards and card bar.
    public void ApplyStats(Player player)
    {
        var gun = GetComponent<Gun>();
        if (gun != null) CopyGunStats(gun, player.GetComponent<Gun>());
        var card = GetComponent<CardInfo>();
        player.data.currentCards.Add(card);
        if (CardBarHandler.instance != null) CardBarHandler.instance.AddCard(player.playerID, card);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyGunStats(Gun copyFromGun, Gun copyToGun)
    {
        copyToGun.reflects += copyFromGun.reflects;
    }
}

public class CardChoice : MonoBehaviour
{
    public static CardChoice instance;
    public bool IsPicking;
    public int pickrID = -1;
    public int pickerType;             // 0: pickrID is a team id, otherwise a player id
    public CardInfo[] cards;           // the deck
    public Transform[] children = new Transform[0];   // the cards on offer
    public void Awake() => instance = this;

    // Lays picksToSet cards of the deck out in a row for the picker.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartPick(int picksToSet, int pickerIDToSet)
    {
        pickrID = pickerIDToSet;
        IsPicking = true;
        children = Enumerable.Range(0, picksToSet).Select(i =>
        {
            var go = Instantiate(cards[i % cards.Length].gameObject, transform);
            go.SetActive(true);
            go.transform.position = new Vector3((i - (picksToSet - 1) / 2f) * 5f, 0f, 0f);
            return go.transform;
        }).ToArray();
    }

    // The whole pick of one picker: show them, offer the cards, wait until one is picked.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator DoPick(int picksToSet, int picketIDToSet, int pickerType = 1)
    {
        this.pickerType = pickerType;
        var visuals = GetComponentInChildren<CardChoiceVisuals>();
        visuals.Show(picketIDToSet);
        StartPick(picksToSet, picketIDToSet);
        while (IsPicking) yield return null;
        visuals.Hide();
    }

    // The picker's choice goes to every PC, which gives the card and ends the pick.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pick(GameObject pickedCard)
    {
        string name = pickedCard.GetComponent<CardInfo>().cardName;
        GetComponent<PhotonView>().RPC("RPCA_DoEndPick", RpcTarget.All, Array.FindIndex(cards, c => c.cardName == name), pickrID);
    }

    [PunRPC]
    public void RPCA_DoEndPick(int cardID, int pickId)
    {
        foreach (var p in PlayerManager.instance.players.Where(p => p != null && (pickerType == 0 ? p.teamID : p.playerID) == pickId).ToList())
            cards[cardID].GetComponent<ApplyCardStats>().ApplyStats(p);
        foreach (var t in children) if (t != null) Destroy(t.gameObject);
        children = new Transform[0];
        IsPicking = false;
    }
}

public class CardChoiceVisuals : MonoBehaviour
{
    // Shows the pick next to the picking player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(int pickerID)
    {
        var p = PlayerManager.instance.players.Find(x => x != null && x.playerID == pickerID);
        transform.position = p.transform.position;
    }

    public void Hide() { }
}

public class CardBarHandler : MonoBehaviour
{
    public static CardBarHandler instance;
    public CardBar[] cardBars = new CardBar[0];   // one per player ID
    public void Awake() => instance = this;

    public void AddCard(int playerID, CardInfo card)
    {
        if (playerID >= 0 && playerID < cardBars.Length) cardBars[playerID].AddCard(card);
    }
}

public class CardBar : MonoBehaviour
{
    public GameObject currentCard;   // the hover preview

    public void AddCard(CardInfo card)
    {
        var go = new GameObject(card.cardName);
        go.transform.SetParent(transform, false);
        go.AddComponent<CardBarButton>().card = card;
    }

    // Shows a preview of the card and enlarges its button.
    public void OnHover(CardInfo card, Vector3 hoverPos)
    {
        StopHover();
        currentCard = new GameObject(card.cardName + " preview");
        currentCard.transform.position = hoverPos;
        foreach (var b in GetComponentsInChildren<CardBarButton>(true))
            if (b.card == card) b.transform.localScale = Vector3.one * 1.2f;
    }

    public void StopHover()
    {
        if (currentCard != null) Destroy(currentCard);
        currentCard = null;
    }
}

public class CardBarButton : MonoBehaviour { public CardInfo card; }

// A card's look; selecting it in the pick is what MapsExtended's card zoom follows.
public class CardVisuals : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeSelected(bool setSelected) { }
}

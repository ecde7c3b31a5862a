// Stand-in for the game's faces: face items, the item lists, the equipper and the lobby portrait.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class CharacterItem : MonoBehaviour { }
public class HoverEvent : MonoBehaviour { }

public class PlayerFace
{
    public int eyeID, mouthID, detailID, detail2ID;
    public Vector2 eyeOffset, mouthOffset, detailOffset, detail2Offset;

    public static PlayerFace CreateFace(int eyeID, Vector2 eyeOffset, int mouthID, Vector2 mouthOffset, int detailID, Vector2 detailOffset, int detail2ID, Vector2 detail2Offset)
        => new PlayerFace { eyeID = eyeID, eyeOffset = eyeOffset, mouthID = mouthID, mouthOffset = mouthOffset, detailID = detailID, detailOffset = detailOffset, detail2ID = detail2ID, detail2Offset = detail2Offset };
}

// The numbered face item lists; an item id is an index into one of them.
public class CharacterCreatorItemLoader : MonoBehaviour
{
    public static CharacterCreatorItemLoader instance;
    public CharacterItem[] eyes, mouths, accessories;
    public void Awake() => instance = this;
}

public class CharacterCreatorItemEquipper : MonoBehaviour
{
    public GameObject itemParent;

    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_SetFace(int eyeID, Vector2 eyeOffset, int mouthID, Vector2 mouthOffset, int detailID, Vector2 detailOffset, int detail2ID, Vector2 detail2Offset)
    {
        EquipFace(PlayerFace.CreateFace(eyeID, eyeOffset, mouthID, mouthOffset, detailID, detailOffset, detail2ID, detail2Offset));
    }

    // Takes the worn items off and puts on the face's items (an id outside a list is no item).
    public void EquipFace(PlayerFace face)
    {
        var parent = itemParent.transform;
        for (int i = parent.childCount - 1; i >= 0; i--)
            if (parent.GetChild(i).GetComponent<CharacterItem>() != null) DestroyImmediate(parent.GetChild(i).gameObject);
        var l = CharacterCreatorItemLoader.instance;
        Equip(l.eyes, face.eyeID, face.eyeOffset);
        Equip(l.mouths, face.mouthID, face.mouthOffset);
        Equip(l.accessories, face.detailID, face.detailOffset);
        Equip(l.accessories, face.detail2ID, face.detail2Offset);
    }

    void Equip(CharacterItem[] items, int id, Vector2 offset)
    {
        if (id < 0 || id >= items.Length || items[id] == null) return;
        var go = Instantiate(items[id].gameObject, itemParent.transform);
        go.SetActive(true);
        go.transform.position = itemParent.transform.position + new Vector3(offset.x, offset.y, 0f);
    }
}

// A lobby picture of a character: it wears the local player's saved face.
public class CharacterCreatorPortrait : MonoBehaviour
{
    public static PlayerFace savedFace = new PlayerFace();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => FaceUpdated();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FaceUpdated() => GetComponentInChildren<CharacterCreatorItemEquipper>().EquipFace(savedFace);
}

// Stand-in for TabInfo, the scoreboard: Tab shows a frame per player with the name it had then.
using BepInEx;
using TMPro;
using UnityEngine;

namespace TabInfo
{
    [BepInPlugin("rounds.tabinfo", "TabInfo", "1.0.0")]
    public class TabInfoPlugin : BaseUnityPlugin
    {
        GameObject board;

        void Update()
        {
            if (!Input.GetKeyDown(KeyCode.Tab) || PlayerManager.instance == null) return;
            if (board != null) { Destroy(board); return; }
            board = new GameObject("TabInfo");
            foreach (var p in PlayerManager.instance.players)
            {
                var f = new GameObject("PlayerFrame").AddComponent<Utils.PlayerFrame>();
                f.transform.SetParent(board.transform);
                f.player = p;
                f.NameText = f.gameObject.AddComponent<TextMeshProUGUI>();
                f.NameText.text = p.data.view.Owner?.NickName;
            }
        }
    }
}

namespace TabInfo.Utils
{
    public class PlayerFrame : MonoBehaviour
    {
        public Player player;
        public TextMeshProUGUI NameText;
    }
}

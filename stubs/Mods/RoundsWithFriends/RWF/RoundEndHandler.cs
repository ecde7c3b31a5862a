// Stand-in for Rounds With Friends' end of a match: back to the lobby.
using UnboundLib.Networking;
using UnityEngine.SceneManagement;

namespace RWF
{
    public class RoundEndHandler
    {
        // Every PC leaves the match for the room's lobby: the Main scene is loaded again, still in the room.
        [UnboundRPC]
        public static void Exit() => SceneManager.LoadScene("Main");
    }
}

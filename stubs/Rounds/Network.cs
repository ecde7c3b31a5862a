// Stand-in for the game's connection handling, region choice, camera and options.
using System.Collections;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class NetworkConnectionHandler : MonoBehaviourPunCallbacks
{
    public static NetworkConnectionHandler instance;
    public bool isConnectedToMaster, m_ForceRegion;
    public void Awake() => instance = this;

    // Connects to the cloud: to RegionSelector.region while m_ForceRegion is set.
    public void Connect()
    {
        if (m_ForceRegion) PhotonNetwork.PhotonServerSettings.AppSettings.FixedRegion = RegionSelector.region;
        PhotonNetwork.ConnectUsingSettings();
    }

    public override void OnConnectedToMaster() => isConnectedToMaster = true;

    // A game with nobody else left in the room is given up.
    public override void OnPlayerLeftRoom(Photon.Realtime.Player otherPlayer)
    {
        if (GameManager.instance != null && GameManager.instance.isPlaying && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.PlayerCount <= 1)
            StartCoroutine(DoDisconnect("TOO MANY DISCONNECTS"));
    }

    // Gives up on the game for reason: leaves the room after a moment and starts over.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator DoDisconnect(string reason)
    {
        yield return new WaitForSecondsRealtime(1f);
        NetworkRestart();
    }

    // Leaves the room and the server, back to the start.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NetworkRestart()
    {
        if (PhotonNetwork.InRoom) PhotonNetwork.LeaveRoom();
        PhotonNetwork.Disconnect();
        isConnectedToMaster = false;
    }
}

public class RegionSelector : MonoBehaviour { public static string region; }

public class MainCam : MonoBehaviour
{
    public static MainCam instance;
    public Camera cam;
    public void Awake() { instance = this; cam = GetComponent<Camera>(); }
}

public class Optionshandler : MonoBehaviour
{
    public enum FullScreenOption { FullScreen, WindowedFullScreen, Windowed }
}

public class OptionsButton : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetResolutionAndFullscreen(Resolution newRess, Optionshandler.FullScreenOption fullScreen)
    {
        Screen.SetResolution(newRess.width, newRess.height, fullScreen != Optionshandler.FullScreenOption.Windowed);
    }
}

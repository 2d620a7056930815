// Stand-in for the game's own classes that the plugin patches and listens to: the main menu's
// controller and the lobby manager's connection state event.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// The main menu's controller. Start and ActivateGame are patched, so each has one overload and is
/// never inlined.
/// </summary>
public class MenuController : MonoBehaviour
{
#pragma warning disable 0169
    // Set by the scene (the host), as Unity's deserialiser sets a serialized private field.
    private GameObject settingsButton;
#pragma warning restore 0169

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        Debug.Log("[Game] main menu started");
    }

    /// <summary>
    /// PLAY: the game starts loading its level here; the stand-in only says so.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActivateGame()
    {
        Debug.Log("[Game] starting the game");
    }
}

/// <summary>
/// The online lobby; the host raises its connection state changes.
/// </summary>
public class LobbyManager
{
    public enum ConnectingState
    {
        Disconnected,
        Connecting,
        InLobby,
        JoinedLobby,
        Error
    }

    public static event Action<ConnectingState> connectingStateUpdated;

    public static void SetConnectingState(ConnectingState state) => connectingStateUpdated?.Invoke(state);
}

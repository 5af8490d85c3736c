/*
 * A component on the Game object with the player's identity, side, shop items and match settings;
 * Example sets it while loading the scene, and Game fetches it with GetComponent in Start.
 */
using UnityEngine;

/// <summary>
/// The player's state that the scenes share.
/// </summary>
public class SharedState : MonoBehaviour {
    public string               PlayerID                       = string.Empty;
    public ESide                Side                           = ESide.Undefined;
    public ItemManager          ItemManager                    = new ItemManager();
    public EMultiplayerGameType MultiplayerGameType            = EMultiplayerGameType.Undefined;
    public string               LastKnownDeviceLocationCountry = string.Empty;
    public string               LastKnownDeviceLocationCity    = string.Empty;
    public bool                 UsePrivatePassword             = false;
    public string               PrivatePassword                = string.Empty;
}

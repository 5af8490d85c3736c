/// <summary>
/// The multiplayer mode SharedState keeps; Undefined until the scene sets Global.
/// </summary>
public enum EMultiplayerGameType {
    Undefined,
    Global
}

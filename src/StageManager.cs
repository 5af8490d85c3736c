/// <summary>
/// Game creates it in Start; StageCurrent stays null until a stage is set.
/// </summary>
public class StageManager {
    public Stage StageCurrent = null;
}

/// <summary>
/// The base of Battle; a stage that holds no data itself.
/// </summary>
public class Stage {
}

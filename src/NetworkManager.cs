public class NetworkManager {
    // Joins received lines into one string; a received line never holds a line break.
    public const string COMMAND_SEPARATOR = "\n";
}

using System.Collections.Generic;

/// <summary>
/// The player's shop items.
/// </summary>
public class ItemManager {
    public List<string> Items = new List<string>();

    /// <summary>
    /// All items as one text, one a line.
    /// </summary>
    public string GetDataString() {
        return string.Join("\n", Items.ToArray());
    }
}

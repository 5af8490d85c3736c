/// <summary>
/// A side in the match; Undefined marks none, as Game.BotSide uses for no bot.
/// </summary>
public enum ESide {
    Undefined,
    Order,
    Chaos
}

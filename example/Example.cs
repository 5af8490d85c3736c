// The example does the host's part only: it loads the scene as Unity would (the game's objects and
// their serialized fields) and runs the engine stand-in's frame loop.
using UnityEngine;

public static class Example {
    public static Game LoadScene(ESide eSide, ESide eBotSide) {
        Host.NewScene();

        var gameObjectGame = new GameObject("Game");
        var sharedState = gameObjectGame.AddComponent<SharedState>();
        sharedState.PlayerID                       = "Player1";
        sharedState.Side                           = eSide;
        sharedState.ItemManager.Items.AddRange(new[] { "Sword", "Shield" });
        sharedState.MultiplayerGameType            = EMultiplayerGameType.Global;
        sharedState.LastKnownDeviceLocationCountry = "Here";
        sharedState.LastKnownDeviceLocationCity    = "Home";
        var game = gameObjectGame.AddComponent<Game>();
        game.BotSide = eBotSide;

        new GameObject("Directional Light").AddComponent<Light>();

        var warriorsCam = new GameObject("Main Camera").AddComponent<WarriorsCam>();
        warriorsCam.Side      = eSide;
        warriorsCam.BestColor = new Color(1f, 0.8f, 0.2f, 1f);
        return game;
    }

    /// <summary>
    /// Plays as Order against the bot as Chaos for the given seconds (default 10).
    /// </summary>
    static void Main(string[] args) {
        LoadScene(ESide.Order, ESide.Chaos);
        Host.Run(args.Length > 0 ? float.Parse(args[0]) : 10f);
    }
}

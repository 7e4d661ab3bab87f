// Stand-in for the game's start: builds a running game as the game would once a world is
// entered. Host makes a listen server with a local player (or a dedicated server with none);
// Join makes a game with a local player that joins a host over the given connection. It also
// registers the player's own console commands (PlayerCommands).
using UnityEngine;

public static class GameLauncher
{
    public static ZNet Host(string playerName, string worldName, bool dedicated)
    {
        ZNet net = Build(playerName, dedicated);
        net.StartServer(worldName, dedicated);
        return net;
    }

    public static ZNet Join(string playerName, IConnection connection)
    {
        ZNet net = Build(playerName, false);
        net.Connect(connection);
        return net;
    }

    private static ZNet Build(string playerName, bool dedicated)
    {
        var main = new GameObject("_GameMain");
        main.AddComponent<Game>().m_profile = new PlayerProfile(playerName);
        main.AddComponent<Console>();
        ZNet net = main.AddComponent<ZNet>();
        if (!dedicated)
        {
            new GameObject("Hud").AddComponent<Hud>();
            new GameObject("Minimap").AddComponent<Minimap>();
            var camera = new GameObject("GameCamera");
            camera.AddComponent<Camera>();
            camera.AddComponent<GameCamera>();
            var body = new GameObject("Player(local)");
            Player player = body.AddComponent<Player>();
            player.m_name = playerName;
            body.AddComponent<ZNetView>();
            Player.m_localPlayer = player;
        }
        PlayerCommands.Register();
        return net;
    }
}

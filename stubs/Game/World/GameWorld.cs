// Stand-in for the game (not the game): starting a world, the game's part of it.
//
//   GameWorld.Start(worldName, seed)   -- one call, then the host steps frames with
//                                         UnityEngine.EngineLoop.Step(dt).
//
// It goes through the start menu's new-world dialog (FejdStartup.OnNewWorldDone), creates Game, the
// network side (ZDOMan, ZRoutedRpc, ZNet, which initialises the world generator as it wakes), the
// scene with the content (ObjectDB, ZNetScene), ZoneSystem, EnvMan, the HUD singletons,
// the main camera with GameCamera, the heightmaps around the spawn point, and spawns the local
// Player on land near the world centre.
using System;
using UnityEngine;

public static class GameWorld
{
    public static World World { get; private set; }
    public static GameObject Root { get; private set; }

    /// <summary>Starts a new world. seed 0 takes the world name as the seed text.</summary>
    public static Player Start(string worldName, int seed = 0)
    {
        if (Root != null) throw new InvalidOperationException("A world is already running.");
        string seedName = seed == 0 ? worldName : seed.ToString();

        // the start menu: the new-world dialog names the world
        var menu = new GameObject("_FejdStartup");
        World = menu.AddComponent<FejdStartup>().CreateNewWorld(worldName, seedName);
        UnityEngine.Object.Destroy(menu);

        Root = new GameObject("_GameMain");
        UnityEngine.Object.DontDestroyOnLoad(Root);
        Game game = Root.AddComponent<Game>();
        game.m_playerProfile = new PlayerProfile("Viking");

        // the network side; ZNet loads the world (WorldGenerator.Initialize) as it wakes
        new ZDOMan();
        new ZRoutedRpc();
        ZNet net = AddInactive<ZNet>("_ZNet");
        net.m_world = World;
        net.gameObject.SetActive(true);

        // the scene with the game's content
        Root.AddComponent<ObjectDB>();
        GameContent.Load(ObjectDB.instance);
        Root.AddComponent<ZNetScene>();
        ZoneSystem zs = AddInactive<ZoneSystem>("_ZoneSystem");
        GameContent.Load(zs);
        zs.gameObject.SetActive(true);

        Root.AddComponent<EnvMan>();
        Root.AddComponent<ClutterSystem>();
        Root.AddComponent<Pathfinding>();

        // HUD singletons
        var hud = new GameObject("_GameHud");
        hud.transform.SetParent(Root.transform, false);
        hud.AddComponent<Hud>();
        hud.AddComponent<MessageHud>();
        hud.AddComponent<Minimap>();
        hud.AddComponent<Chat>();
        hud.AddComponent<EnemyHud>();
        hud.AddComponent<InventoryGui>();

        // the main camera
        var camGo = new GameObject("Main Camera");
        camGo.tag = "MainCamera";
        camGo.AddComponent<Camera>();
        camGo.AddComponent<GameCamera>();

        // the ground around the spawn point, then the player
        Vector3 spawn = FindSpawnPoint();
        net.SetReferencePosition(spawn);
        zs.CreateLocalZones(spawn);
        if (Heightmap.GetHeight(spawn, out float h)) spawn.y = h;
        return SpawnPlayer(spawn, game.GetPlayerProfile());
    }

    /// <summary>A component on a new inactive child of Root (fields can be set before it wakes).</summary>
    static T AddInactive<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(Root.transform, false);
        go.SetActive(false);
        return go.AddComponent<T>();
    }

    /// <summary>Ends the running world: logs out and destroys everything Start made.</summary>
    public static void Stop()
    {
        if (Root == null) return;
        if (Game.instance != null) Game.instance.Logout();
        if (Player.m_localPlayer) UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
        if (GameCamera.instance) UnityEngine.Object.Destroy(GameCamera.instance.gameObject);
        UnityEngine.Object.Destroy(Root);
        Root = null;
        WorldGenerator.Deitialize();
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
        World = null;
    }

    /// <summary>Land near the centre: the first point of a spiral that is meadow, above the sea and fairly flat.</summary>
    public static Vector3 FindSpawnPoint()
    {
        WorldGenerator wg = WorldGenerator.instance;
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : WorldGenerator.waterLevel;
        for (int i = 0; i < 4000; i++)
        {
            float a = i * 0.7f, r = i * 2f;
            float x = Mathf.Cos(a) * r, z = Mathf.Sin(a) * r;
            if (wg.GetBiome(x, z) != Heightmap.Biome.Meadows) continue;
            float h = wg.GetHeight(x, z);
            if (h < water + 2f) continue;
            float slope = Mathf.Max(Mathf.Abs(wg.GetHeight(x + 2f, z) - h), Mathf.Abs(wg.GetHeight(x, z + 2f) - h));
            if (slope > 1f) continue;
            return new Vector3(x, h, z);
        }
        return new Vector3(0f, wg.GetHeight(0f, 0f), 0f);
    }

    static Player SpawnPlayer(Vector3 pos, PlayerProfile profile)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab("Player");
        GameObject go = UnityEngine.Object.Instantiate(prefab, pos + Vector3.up * 0.5f, Quaternion.identity);
        Player p = go.GetComponent<Player>();
        p.SetLocalPlayer();
        p.SetPlayerID(profile.GetPlayerID(), profile.GetName());
        return p;
    }
}

// Stand-in for the game (Valheim's assembly): World, the boot of the one world this process runs
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public static class World
{
    // The Start Temple stands on land a little off the world's origin.
    private static readonly Vector3 TempleSpot = new Vector3(12f, 0f, -8f);
    private const float TempleClearRadius = 20f;

    private static readonly string[] VegetationNames = { "SwampTree1", "Rock_3", "Beech1", "Bush01" };

    private static bool s_started;
    private static bool s_stopped;
    private static GameObject s_root;

    public static bool Dedicated { get; private set; }
    public static Vector3 StartTemplePosition { get; private set; }

    // Boots the world once per process; later calls do nothing. The plug-in must already be loaded.
    public static void Start(bool dedicated)
    {
        if (s_started) return;
        s_started = true;
        Dedicated = dedicated;
        if (dedicated) SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;

        // The start scene: the prefab registry, the game's content and the first ObjectDB.
        s_root = new GameObject("_GameMain");
        s_root.AddComponent<ZNetScene>();
        s_root.AddComponent<Console>();
        s_root.AddComponent<MessageHud>();
        s_root.AddComponent<Hud>();
        s_root.AddComponent<InventoryGui>();
        _ = Localization.instance;
        ObjectDB startDB = new GameObject("_StartObjectDB").AddComponent<ObjectDB>();
        VanillaContent.Build();
        Jotunn.Managers.PrefabManager.RaiseVanillaPrefabsAvailable();

        // The world: network, a fresh ObjectDB copied from the first, zones, locations.
        new WorldGenerator();
        s_root.AddComponent<ZNet>();
        ZNet.instance.SetDedicated(dedicated);
        ObjectDB worldDB = new GameObject("_ObjectDB").AddComponent<ObjectDB>();
        worldDB.CopyOtherDB(startDB);
        Jotunn.Managers.ItemManager.Instance.RegisterInto(worldDB);
        Object.Destroy(startDB.gameObject);

        s_root.AddComponent<Game>();
        s_root.AddComponent<EnvMan>();
        s_root.AddComponent<ClutterSystem>();
        ZoneSystem zoneSystem = s_root.AddComponent<ZoneSystem>();
        BuildZonePrefab(zoneSystem);
        foreach (string name in VegetationNames)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null) continue;
            zoneSystem.m_vegetation.Add(new ZoneSystem.ZoneVegetation { m_name = name, m_prefab = prefab, m_min = 1, m_max = 3 });
        }
        Vector3 temple = TempleSpot;
        temple.y = WorldGenerator.instance.GetHeight(temple.x, temple.z);
        StartTemplePosition = temple;
        zoneSystem.SetLocationIcon("StartTemple", temple, TempleClearRadius);

        Jotunn.Managers.ZoneManager.RaiseVanillaLocationsAvailable();
        Jotunn.Managers.PrefabManager.Instance.RegisterPrefabs(ZNetScene.instance);

        GameObject templePrefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab("StartTemple");
        if (templePrefab != null) Object.Instantiate(templePrefab, temple, Quaternion.identity);
        else System.Console.WriteLine("World: no StartTemple prefab, the location is left empty");

        Physics.GroundHeightAt = GroundHeightAt;

        if (!dedicated)
        {
            Vector3 spawn = temple + new Vector3(2f, 0f, -3f);
            spawn.y = WorldGenerator.instance.GetHeight(spawn.x, spawn.z);
            SpawnPlayer(spawn);
        }

        Engine.RunUntil(() => ZoneSystem.instance.IsActiveAreaLoaded() &&
            ZNetScene.instance.IsAreaReady(ZNet.instance.GetReferencePosition()), 1f);
    }

    // Puts a local player from the "Player" prefab at the position and makes it Player.m_localPlayer
    // (at the start and on respawn).
    public static Player SpawnPlayer(Vector3 position)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
        if (prefab == null)
        {
            System.Console.WriteLine("World: no Player prefab, no local player");
            return null;
        }
        GameObject go = Object.Instantiate(prefab, position, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        Player.m_localPlayer = player;
        // The main camera looks out from the player's eyes and turns with them.
        GameObject camera = new GameObject("Main Camera");
        camera.AddComponent<Camera>();
        camera.transform.SetParent(player.transform, false);
        camera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        return player;
    }

    // Ends the world: quit messages, the local player logs out (its object goes while the game shuts
    // down), then every scene object is destroyed and the singletons go.
    public static void Stop()
    {
        if (!s_started || s_stopped) return;
        s_stopped = true;
        if (Game.instance != null) Game.instance.Shutdown();
        Engine.Quit();
        if (Player.m_localPlayer != null) Object.DestroyImmediate(Player.m_localPlayer.gameObject);
        List<GameObject> roots = new List<GameObject>();
        foreach (Object o in Object.s_live.ToArray())
        {
            if (o is GameObject go && go.transform.parent == null && !go.IsPrefabAsset) roots.Add(go);
        }
        foreach (GameObject go in roots)
        {
            if (go != null) Object.DestroyImmediate(go);
        }
        if (WorldGenerator.instance != null) WorldGenerator.instance.Shutdown();
        Physics.GroundHeightAt = null;
        Player.m_localPlayer = null;
    }

    private static float? GroundHeightAt(Vector3 p)
    {
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float h)) return h;
        return null;
    }

    // A zone is a root with a "Terrain" child carrying the Heightmap; the heightmap names the
    // networked terrain-compiler prefab it creates when its ground is first edited.
    private static void BuildZonePrefab(ZoneSystem zoneSystem)
    {
        GameObject compiler = new GameObject("_TerrainCompiler");
        compiler.IsPrefabAsset = true;
        compiler.AddComponent<ZNetView>().m_persistent = true;
        compiler.AddComponent<TerrainComp>();
        ZNetScene.instance.m_prefabs.Add(compiler);

        GameObject zone = new GameObject("_Zone");
        zone.IsPrefabAsset = true;
        GameObject terrain = new GameObject("Terrain");
        terrain.transform.SetParent(zone.transform, false);
        terrain.layer = LayerMask.NameToLayer("terrain");
        Heightmap hm = terrain.AddComponent<Heightmap>();
        hm.m_terrainCompilerPrefab = compiler;
        zoneSystem.m_zonePrefab = zone;
    }
}

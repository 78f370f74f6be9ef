// Stand-in for the game (Valheim's assembly): EnvMan (weather environments), Game and PlayerProfile
using System.Collections.Generic;
using UnityEngine;

public class EnvSetup
{
    public string m_name = "";
}

public class EnvMan : MonoBehaviour
{
    internal const string DefaultEnvironment = "Clear";

    public static EnvMan instance { get; private set; }

    private string m_forceEnv = "";
    private EnvSetup m_currentEnv;
    // The particle systems of the environment now shown.
    private GameObject[] m_currentPSystems;
    private readonly Dictionary<string, GameObject[]> m_psystems = new Dictionary<string, GameObject[]>();

    private void Awake()
    {
        instance = this;
        SetEnvironment(DefaultEnvironment);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Each frame the environment shown paints the scene's fog and ambient light; here every
    // environment has the same plain look.
    private void Update()
    {
        // Fog and ambient light are fixed here; the game blends them from the current and next
        // EnvSetup over time.
        RenderSettings.fog = true;
        RenderSettings.fogMode = FogMode.Exponential;
        RenderSettings.fogColor = new Color(0.5f, 0.5f, 0.5f, 1f);
        RenderSettings.fogDensity = 0.002f;
        RenderSettings.ambientLight = new Color(0.5f, 0.5f, 0.5f, 1f);
    }

    public void SetForceEnvironment(string env)
    {
        if (env == null) env = "";
        if (m_forceEnv == env) return;
        m_forceEnv = env;
        SetEnvironment(env.Length > 0 ? env : DefaultEnvironment);
    }

    public string GetForceEnvironment() => m_forceEnv;

    public EnvSetup GetCurrentEnvironment() => m_currentEnv;

    private void SetEnvironment(string name)
    {
        if (m_currentEnv != null && m_currentEnv.m_name == name) return;
        if (m_currentPSystems != null)
        {
            foreach (GameObject ps in m_currentPSystems)
            {
                if (ps != null) ps.SetActive(false);
            }
        }
        // An EnvSetup here holds only its name, and its particle systems are two empty objects
        // made on first use, not the environment's own effect prefabs.
        m_currentEnv = new EnvSetup { m_name = name };
        if (!m_psystems.TryGetValue(name, out GameObject[] systems))
        {
            systems = new GameObject[2];
            for (int i = 0; i < systems.Length; i++)
            {
                systems[i] = new GameObject(name + "_particles" + i);
                systems[i].transform.SetParent(transform, false);
            }
            m_psystems[name] = systems;
        }
        foreach (GameObject ps in systems)
        {
            if (ps != null) ps.SetActive(true);
        }
        m_currentPSystems = systems;
    }
}

public class PlayerProfile
{
    /// <summary>
    /// Fixed ID and name here; the game loads the profile from the player's save file.
    /// </summary>
    private long m_playerID = 1234567890L;
    private string m_playerName = "Tester";
    private bool m_haveCustomSpawnPoint;
    private Vector3 m_customSpawnPoint = Vector3.zero;
    internal readonly HashSet<Heightmap.Biome> m_knownBiomes = new HashSet<Heightmap.Biome>();

    public long GetPlayerID() => m_playerID;
    public string GetName() => m_playerName;
    public void SetName(string name) => m_playerName = name;

    public bool HaveCustomSpawnPoint() => m_haveCustomSpawnPoint;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint;

    public void SetCustomSpawnPoint(Vector3 point)
    {
        m_haveCustomSpawnPoint = true;
        m_customSpawnPoint = point;
    }

    public void ClearCustomSpawnPoint()
    {
        m_haveCustomSpawnPoint = false;
        m_customSpawnPoint = Vector3.zero;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance { get; private set; }

    private PlayerProfile m_playerProfile = new PlayerProfile();
    private bool m_shuttingDown;
    private float m_respawnWait = -1f;

    private void Awake()
    {
        instance = this;
    }

    // Once the wait is over, a new local player stands at the bed (the profile's custom spawn
    // point) or else at the Start Temple.
    private void Update()
    {
        if (m_respawnWait < 0f || (m_respawnWait -= Time.deltaTime) > 0f) return;
        m_respawnWait = -1f;
        Vector3 spawn = m_playerProfile.GetCustomSpawnPoint();
        if (spawn == Vector3.zero && ZoneSystem.instance != null) ZoneSystem.instance.GetLocationIcon("StartTemple", out spawn);
        if (WorldGenerator.instance != null) spawn.y = Mathf.Max(spawn.y, WorldGenerator.instance.GetHeight(spawn.x, spawn.z));
        World.SpawnPlayer(spawn);
    }

    internal void RequestRespawn(float delay) => m_respawnWait = delay;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void OnApplicationQuit()
    {
        m_shuttingDown = true;
    }

    internal void Shutdown() => m_shuttingDown = true;

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public bool IsShuttingDown() => m_shuttingDown;

    // The local player died and waits to be brought back.
    public bool WaitingForRespawn() => m_respawnWait >= 0f;
}

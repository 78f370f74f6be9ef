/*
 * Serves as the BepInEx entry point. On Awake it binds the configuration, registers localization
 * and assets, creates one persistent GameObject holding the mod's manager components, adds the
 * console commands and applies each Harmony patch class separately. Other code reads the static
 * config entries through this class and checks them for null first. OnDestroy removes the patches
 * made under this plugin's Harmony id.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// Jotunn must load first, and every connecting peer must run this mod, with versions compared
    /// up to the minor number.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    internal class MistsofAvalorPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id and as the prefix of the routed RPC name that the tombstone
        /// patch sends.
        /// </summary>
        public const string PluginGUID = "weldevex.mistsofavalor";
        public const string PluginName = "Mists of Avalor";
        public const string PluginVersion = "0.1.0";

        /// <summary>
        /// Null until Awake binds them, which is why readers elsewhere fall back to a default, such
        /// as Normal in the enemy patch.
        /// </summary>
        public static ConfigEntry<DifficultyLevel> DifficultyConfig;
        public static ConfigEntry<ClutterDensity> ClutterConfig;
        public static ConfigEntry<MazeComplexity> ComplexityConfig;
        public static ConfigEntry<LightingLevel> LightingConfig;
        public static ConfigEntry<MistDensity> MistConfig;
        public static ConfigEntry<bool> SpawnPortalAtStart;
        public static ConfigEntry<bool> DebugLogging;
        public static ConfigEntry<bool> ExitCompass;

        public static MistsofAvalorPlugin Instance { get; private set; }

        /// <summary>
        /// Patches go through this one instance, so UnpatchSelf in OnDestroy removes only what was
        /// patched under this id.
        /// </summary>
        private readonly Harmony harmony = new Harmony(PluginGUID);

        private void Awake()
        {
            // Set first so code that runs during the rest of Awake can already reach the plugin.
            Instance = this;
            AvalorDiagLog.Init(PluginVersion);

            // One shared attributes object marks the gameplay entries as admin-only; DebugLogging
            // and ExitCompass are bound with a plain description, so they stay per client.
            var adminOnly = new ConfigurationManagerAttributes { IsAdminOnly = true };
            DifficultyConfig = Config.Bind("General", "Difficulty", DifficultyLevel.Normal,
                new ConfigDescription("Sets the difficulty of the Avalor Labyrinth (Easy, Normal, Hardcore).", null, adminOnly));
            ClutterConfig = Config.Bind("General", "ClutterDensity", ClutterDensity.Normal,
                new ConfigDescription("Density of debris scattered in the OPEN floor of the corridors (None disables open-floor scatter; the wall bases/faces are always dressed regardless). None, Normal, High, Higher, Extreme.", null, adminOnly));
            ComplexityConfig = Config.Bind("General", "MazeComplexity", MazeComplexity.Normal,
                new ConfigDescription("Sets the size and complexity of the Labyrinth (Normal = 20x20, Hard = 40x40, Extreme = 60x60). Applies on the next maze generation.", null, adminOnly));
            LightingConfig = Config.Bind("General", "LightingLevel", LightingLevel.Some,
                new ConfigDescription("Controls how BRIGHTLY the crypt torches burn AND how dark the crypt is. None = PITCH BLACK (torches out, near-zero ambient - bring your own light); Some = heavy gloom; More/Most = progressively brighter. Applies instantly, no regeneration needed - the same torches are always there, only their brightness changes.", null, adminOnly));
            MistConfig = Config.Bind("General", "MistDensity", MistDensity.Little,
                new ConfigDescription("Controls the fog inside the maze (None, Little, Normal, More, Most). Fog applies instantly; the number of mist props on the next generation.", null, adminOnly));
            SpawnPortalAtStart = Config.Bind("General", "SpawnPortalAtStart", true,
                new ConfigDescription("Spawns a decrepit Avalor Portal near the starting Sacrificial Stones.", null, adminOnly));
            DebugLogging = Config.Bind("General", "DebugLogging", false,
                "Enable to show debug logs in the console. Local to your own client - not server-synced.");
            ExitCompass = Config.Bind("General", "ExitCompass", true,
                "Show a faint compass to the labyrinth's exit while you are inside it. Turn this OFF if you would rather be properly lost. Local to your own client - not server-synced.");

            // Runs before the managers are added; Unity calls a component's Awake inside
            // AddComponent, so anything those Awakes read from here is already set.
            AvalorWeapons.RegisterLocalization();
            AvalorAssetManager.Init();

            // DontDestroyOnLoad keeps the managers alive across scene changes such as leaving the
            // main menu for a world.
            GameObject managers = new GameObject("MistsOfAvalor_Managers");
            DontDestroyOnLoad(managers);
            managers.AddComponent<AvalorMazeGenerator>();
            managers.AddComponent<AvalorResetManager>();
            managers.AddComponent<AvalorMobDirector>();
            managers.AddComponent<AvalorCryptEnvZone>();
            managers.AddComponent<AvalorInspectDriver>();
            managers.AddComponent<AvalorBossBar>();
            managers.AddComponent<AvalorExitCompass>();
            managers.AddComponent<AvalorGraceCountdown>();
            managers.AddComponent<AvalorStealthPinner>();
            managers.AddComponent<AvalorHuntEnforcer>();

            CommandManager.Instance.AddConsoleCommand(new AvalorResetCommand());
            CommandManager.Instance.AddConsoleCommand(new AvalorRemoteResetCommand());
            CommandManager.Instance.AddConsoleCommand(new AvalorSpawnPortalCommand());
            CommandManager.Instance.AddConsoleCommand(new AvalorFixStonesCommand());
            CommandManager.Instance.AddConsoleCommand(new AvalorIlluminateCommand());
            CommandManager.Instance.AddConsoleCommand(new AvalorTpCommand());
            CommandManager.Instance.AddConsoleCommand(new AvalorRemoveAllCommand());
            CommandManager.Instance.AddConsoleCommand(new AvalorGenerateAllCommand());
            CommandManager.Instance.AddConsoleCommand(new AvalorTpGraveCommand());
            CommandManager.Instance.AddConsoleCommand(new AvalorOpenCommand());
            CommandManager.Instance.AddConsoleCommand(new AvalorTpEndCommand());

            // The feature strings appear only in log lines. Each call stands alone, so the order
            // here decides only the order in which patches are attempted.
            ApplyPatch(typeof(Avalor_GlobalMazeEnemyDifficulty_Patch), "In-maze enemy health buff (+20%) + sub-boss/boss replication");
            ApplyPatch(typeof(Avalor_TombstoneToGraveyard_Patch), "Maze-death tombstone -> graveyard relocation");
            ApplyPatch(typeof(Avalor_NoBuildZone_Patch), "No-build protection (maze + portal clearing)");
            ApplyPatch(typeof(Avalor_SkyRegionNoVegetation_Patch), "Skip Ashlands vegetation under the sky maze (FPS)");
            ApplyPatch(typeof(Avalor_GreatswordVitality_Patch), "Avalorian Greatsword +100 health / +100 stamina");
            ApplyPatch(typeof(Avalor_HideBladeRecipes_Patch), "Avalor blades hidden from the crafting lists");
            ApplyPatch(typeof(AvalorStealthGuards.Avalor_IsAlerted), "Maze mobs always read as alerted");
            ApplyPatch(typeof(AvalorStealthGuards.Avalor_CanSenseTarget), "Maze mobs sense the player through walls");
            ApplyPatch(typeof(AvalorStealthGuards.Avalor_StartAttack), "Maze mobs may attack (stealth-mod gate)");
            ApplyPatch(typeof(AvalorStealthGuards.Avalor_UpdateTarget), "Maze mob target acquisition pin");
            ApplyPatch(typeof(AvalorStealthGuards.Avalor_UpdateAI), "Maze mob AI-tick pin");

            Jotunn.Logger.LogInfo("Mists of Avalor loaded successfully.");
        }

        // Each patch is applied on its own so one failing patch does not take the others down with it.
        private void ApplyPatch(Type patchType, string feature)
        {
            try
            {
                // CreateClassProcessor reads the HarmonyPatch attributes on the given type; each
                // nested AvalorStealthGuards class is passed in as a patch class of its own.
                harmony.CreateClassProcessor(patchType).Patch();
                // DebugLogging is already bound at this point, so the setting from the config file
                // takes effect.
                if (DebugLogging != null && DebugLogging.Value)
                {
                    Jotunn.Logger.LogInfo("[Avalor] Patch applied OK: " + feature);
                }
            }
            catch (Exception ex)
            {
                // ToString includes the stack trace, so the log shows where the patch failed.
                Jotunn.Logger.LogError("!!! AVALOR PATCH FAILED - FEATURE LOST: \"" + feature +
                                       "\". The mod will keep running WITHOUT it. Reason: " + ex?.ToString());
            }
        }

        private void OnDestroy()
        {
            // Removes every patch made under this plugin's id.
            harmony.UnpatchSelf();
        }
    }
}

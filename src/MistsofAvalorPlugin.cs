/*
 * Boots the plugin and wires its parts together. Awake starts diagnostic logging, binds every
 * setting to the BepInEx config and calls the weapon-localization and asset initialisers. It then
 * hangs the long-lived manager components on one persistent GameObject, registers the console
 * commands and applies the Harmony patches last, one class at a time. The static config entries
 * and the Instance property are the shared state the rest of the mod reads, and OnDestroy removes
 * what this plugin's Harmony id installed. The second class is one of those patches: a
 * Character.Awake postfix that tags labyrinth creatures with ZDO flags and buffs, names and keys
 * them.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// The dependency attribute makes BepInEx load Jotunn before this plugin, and
    /// EveryoneMustHaveMod makes Jotunn refuse a connection where one side lacks the mod.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)] // "com.jotunn.jotunn"
    // Version-strict handshake. Client and server must run the same mod version.
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    internal class MistsofAvalorPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// This string is also the Harmony id and the name of the BepInEx config file, so changing
        /// it orphans saved settings and changes which patches UnpatchAll removes.
        /// </summary>
        public const string PluginGUID = "weldevex.mistsofavalor";
        public const string PluginName = "Mists of Avalor";
        /// <summary>
        /// Passed to the diagnostic log at startup and carried in the BepInPlugin attribute that
        /// Jotunn's handshake compares.
        /// </summary>
        public const string PluginVersion = "1.0.5";

        // Config settings
        public static ConfigEntry<DifficultyLevel> DifficultyConfig;
        /// <summary>
        /// Enum-typed entries are stored by name in the config file, and code reads them through
        /// Value each time it needs them.
        /// </summary>
        public static ConfigEntry<ClutterDensity> ClutterConfig;
        public static ConfigEntry<MazeComplexity> ComplexityConfig;
        /// <summary>How brightly the crypt torches burn and how dark the crypt is.</summary>
        public static ConfigEntry<LightingLevel> LightingConfig;
        public static ConfigEntry<MistDensity> MistConfig;
        /// <summary>
        /// SpawnPortalAtStart is admin-only like the other world settings, while DebugLogging and
        /// ExitCompass are bound without the admin attribute and so stay per client.
        /// </summary>
        public static ConfigEntry<bool> SpawnPortalAtStart;
        public static ConfigEntry<bool> DebugLogging;
        public static ConfigEntry<bool> ExitCompass;
        /// <summary>Multiplies the damage the labyrinth's creatures deal to players.</summary>
        public static ConfigEntry<float> EnemyDamageScale;
        /// <summary>The most of MAX health a single hit from a creature can take, after armour and blocking.</summary>
        public static ConfigEntry<float> MaxHitFraction;
        /// <summary>How far from its gate the Warden will chase before it breaks off and walks back.</summary>
        public static ConfigEntry<float> WardenLeash;
        /// <summary>Strips the ordinary drops of the labyrinth's creatures.</summary>
        public static ConfigEntry<bool> AntiFarm;
        /// <summary>
        /// Key drop chances, each held to 0..1 by its range; the postfix below asks KeyChanceFor
        /// for a chance from the creature's Revenant and sub-boss flags.
        /// </summary>
        public static ConfigEntry<float> KeyChanceRegular;
        public static ConfigEntry<float> KeyChanceSubBoss;
        public static ConfigEntry<float> KeyChanceBoss;
        /// <summary>
        /// Two float multipliers and one integer offset; BepInEx clamps each to the range given at
        /// its Bind, so a hand-edited value outside it is pulled back in.
        /// </summary>
        public static ConfigEntry<float> LootQuantityScale;
        public static ConfigEntry<int> LootEntryBonus;
        public static ConfigEntry<float> LootCoinScale;
        /// <summary>CSV pool overrides of prefab names.</summary>
        public static ConfigEntry<string> LootPoolCommon;
        public static ConfigEntry<string> LootPoolMid;
        public static ConfigEntry<string> LootPoolDeep;
        /// <summary>
        /// Set at the very start of Awake, so it is null only before BepInEx has created the
        /// plugin.
        /// </summary>
        public static MistsofAvalorPlugin Instance { get; private set; }

        /// <summary>
        /// The Harmony id is the plugin GUID, so UnpatchAll(harmony.Id) removes only this mod's patches.
        /// </summary>
        private readonly Harmony harmony = new Harmony(PluginGUID);

        /// <summary>
        /// The order of steps is deliberate: logging first so later failures are traced, config
        /// next so ApplyPatch finds DebugLogging bound, then managers and commands, and patches
        /// last.
        /// </summary>
        private void Awake()
        {
            // Assigned before anything else so any code reached from the calls below can already
            // reach the plugin through Instance.
            Instance = this;

            // Diagnostic logging comes up first of all, so a failure anywhere later in this method still
            // leaves a trace in the log.
            AvalorDiagLog.Init(PluginVersion);

            // Every world-shaping setting is admin-only in the configuration manager.
            var AdminOnly = new ConfigurationManagerAttributes { IsAdminOnly = true };

            // Bind returns the value already saved in the config file when the key exists, so each
            // default here only applies to a fresh file or a missing key.
            DifficultyConfig = Config.Bind("General", "Difficulty", DifficultyLevel.Normal,
                new ConfigDescription("Sets the difficulty of the Avalor Labyrinth (Easy, Normal, Hardcore).", null, AdminOnly));

            ClutterConfig = Config.Bind("General", "ClutterDensity", ClutterDensity.Normal,
                new ConfigDescription("Density of debris scattered in the OPEN floor of the corridors (None disables open-floor scatter; the wall bases/faces are always dressed regardless). None, Normal, High, Higher, Extreme.", null, AdminOnly));
            
            ComplexityConfig = Config.Bind("General", "MazeComplexity", MazeComplexity.Normal,
                new ConfigDescription("Sets the size and complexity of the Labyrinth (Normal = 20x20, Hard = 40x40, Extreme = 60x60). Applies on the next maze generation.", null, AdminOnly));

            // All of these General entries share the one AdminOnly attribute object built above;
            // Jotunn syncs admin-only entries from the server and locks them for non-admins.
            LightingConfig = Config.Bind("General", "LightingLevel", LightingLevel.Some,
                new ConfigDescription("Controls how BRIGHTLY the crypt torches burn AND how dark the crypt is. None = PITCH BLACK (torches out, near-zero ambient - bring your own light); Some = heavy gloom; More/Most = progressively brighter. Applies instantly, no regeneration needed - the same torches are always there, only their brightness changes.", null, AdminOnly));

            MistConfig = Config.Bind("General", "MistDensity", MistDensity.Little,
                new ConfigDescription("Controls the fog inside the maze (None, Little, Normal, More, Most). Fog applies instantly; the number of mist props on the next generation.", null, AdminOnly));
            
            SpawnPortalAtStart = Config.Bind("General", "SpawnPortalAtStart", true,
                new ConfigDescription("Spawns a decrepit Avalor Portal near the starting Sacrificial Stones.", null, AdminOnly));

            // As a plain multiplier in 0.1 to 2.0, the default 0.6 turns a 50-point blow into 30
            // before armour is counted.
            EnemyDamageScale = Config.Bind("Combat", "EnemyDamageScale", 0.6f,
                new ConfigDescription(
                    "Multiplies the damage the labyrinth's creatures deal to players, BEFORE armour and blocking are applied - so a raised shield still counts for its full value on top. " +
                    "Does not affect the traps, falling, drowning, or anything outside Avalor. 1.0 = untouched vanilla damage.",
                    new AcceptableValueRange<float>(0.1f, 2.0f), AdminOnly));

            // With the default 0.5 and 200 maximum health, no single hit can take more than 100;
            // at 1.0 the cap equals the whole bar.
            MaxHitFraction = Config.Bind("Combat", "MaxHitFraction", 0.5f,
                new ConfigDescription(
                    "The most of your MAXIMUM health a single blow from a creature in the labyrinth can ever take, measured after armour, blocking and resistances. " +
                    "At 0.5 a player at full health always survives the first hit, whatever swung it. 1.0 disables the cap entirely.",
                    new AcceptableValueRange<float>(0.1f, 1.0f), AdminOnly));

            // The range keeps the leash between 4 and 60; the default of 8 is the short guard
            // radius described in the text.
            WardenLeash = Config.Bind("Combat", "WardenLeash", 8f,
                new ConfigDescription(
                    "How far from its post at the labyrinth's exit the Avalorian Warden will follow you before it breaks off, loses interest and walks back to the gate. It guards the way " +
                    "out rather than hunting you through the maze, so this is deliberately short - about one and a half corridor cells. Raise it for a boss that pursues; 24 is how far it chased " +
                    "up to version 1.0.2.",
                    new AcceptableValueRange<float>(4f, 60f), AdminOnly));

            // A bool needs no value range, hence the null; the AdminOnly attribute still puts it
            // under the server's control.
            AntiFarm = Config.Bind("Loot", "AntiFarm", true, new ConfigDescription(
                "ON: the labyrinth's creatures carry nothing but a Crypt Key. Every trophy, hide, scrap and coin their own kind would normally drop is taken off them, so running " +
                "in, killing whatever you meet and then dying on purpose to have the grave sent home is no longer a way to farm the place. The Warden is the exception and keeps its " +
                "own hoard - the Avalorian Greatsword, the Recall Rune, gems and coins - because that is the prize for the fight at the end rather than something you can grind. " +
                "OFF: creatures also drop their ordinary Valheim loot, which is how the mod behaved before this setting existed.",
                null, AdminOnly));

            KeyChanceRegular = Config.Bind("Loot", "KeyChanceRegular", 0.05f, new ConfigDescription(
                "The chance an ordinary Avalorian creature drops a Crypt Key. One key at most per kill, never multiplied by the creature's stars. 0 means keys come only from the " +
                "sub-bosses and the two bosses below.",
                new AcceptableValueRange<float>(0f, 1f), AdminOnly));

            KeyChanceSubBoss = Config.Bind("Loot", "KeyChanceSubBoss", 0.24f, new ConfigDescription(
                "The chance a starred sub-boss - a Goliath, Venomous, Glacial, Vampiric or Lightning Avalorian - drops a Crypt Key. One key at most per kill.",
                new AcceptableValueRange<float>(0f, 1f), AdminOnly));

            KeyChanceBoss = Config.Bind("Loot", "KeyChanceBoss", 1f, new ConfigDescription(
                "The chance the Avalorian Revenant and the Avalorian Warden drop a Crypt Key. 1 = guaranteed, which is the point: the two things in the labyrinth worth being afraid " +
                "of are the reliable way to open a vault.",
                new AcceptableValueRange<float>(0f, 1f), AdminOnly));

            LootQuantityScale = Config.Bind("Loot", "LootQuantityScale", 1f, new ConfigDescription(
                "Multiplies every stack a chest rolls, after difficulty and depth have had their say. 0.5 = half as much of everything; 2 = twice. Does not change WHICH items appear or " +
                "how many different ones - see LootEntryBonus for that.",
                new AcceptableValueRange<float>(0.05f, 5f), AdminOnly));

            // The only integer entry, and an offset rather than a multiplier: it shifts the count
            // of different items a chest rolls by -6 to +6.
            LootEntryBonus = Config.Bind("Loot", "LootEntryBonus", 0, new ConfigDescription(
                "Adds to (or takes off) the number of DIFFERENT items a chest rolls. A tier-1 chest at the door rolls 3 and a vault at the far end rolls 9, so -2 makes a lean labyrinth " +
                "and +3 a generous one. A chest never rolls fewer than one entry whatever this is set to.",
                new AcceptableValueRange<int>(-6, 6), AdminOnly));

            LootCoinScale = Config.Bind("Loot", "LootCoinScale", 1f, new ConfigDescription(
                "Coins are currency rather than crafting stock, and are rolled in their own much larger stacks (40-220 before difficulty and depth), so they scale separately from " +
                "everything else. 0 takes coins out of the labyrinth's chests entirely.",
                new AcceptableValueRange<float>(0f, 5f), AdminOnly));

            LootPoolCommon = Config.Bind("Loot", "LootPoolCommon", "", new ConfigDescription(
                "Replaces the shallow material band - what any chest can hold. Comma-separated PREFAB names (Iron, Silver, SurtlingCore - not the display names), or empty for " +
                "the built-in list. A name this Valheim build does not have is skipped and named in the log rather than emptying the chest.", null, AdminOnly));

            LootPoolMid = Config.Bind("Loot", "LootPoolMid", "", new ConfigDescription(
                "Replaces the middle material band, which opens up about a quarter of the way into the maze. Same format as LootPoolCommon; empty for the built-in list.", null, AdminOnly));

            LootPoolDeep = Config.Bind("Loot", "LootPoolDeep", "", new ConfigDescription(
                "Replaces the deep material band - the end-game tier, reachable only in the far third of the labyrinth and in vaults. Same format as LootPoolCommon; empty for " +
                "the built-in list.", null, AdminOnly));

            // On by default so bug reports arrive with diagnostics already captured. Local to each client.
            DebugLogging = Config.Bind("General", "DebugLogging", true, "Enable to show debug logs in the console. On by default so bug reports arrive with diagnostics already captured; turn it off if the log noise bothers you. Local to your own client - not server-synced.");

            // A compass back to the exit while the player is inside the labyrinth. Local to each client.
            ExitCompass = Config.Bind("General", "ExitCompass", true, "Show a faint compass to the labyrinth's exit while you are inside it. Turn this OFF if you would rather be properly lost. Local to your own client - not server-synced.");
            
            // Localization and asset setup run before any manager exists; AddComponent runs each
            // component's Awake at once, so anything those components do on Awake happens after
            // this.
            AvalorWeapons.RegisterLocalization();
            AvalorAssetManager.Init();

            // All managers live on one object that survives scene loads.
            var managerObj = new GameObject("MistsOfAvalor_Managers");
            // DontDestroyOnLoad keeps this object and all its components alive across the scene
            // change into a world; without it the managers would vanish on the first load.
            UnityEngine.Object.DontDestroyOnLoad(managerObj);
            // Each AddComponent runs that component's Awake right away, in the order listed here.
            managerObj.AddComponent<AvalorMazeGenerator>();
            managerObj.AddComponent<AvalorResetManager>();
            managerObj.AddComponent<AvalorMobDirector>();
            managerObj.AddComponent<AvalorCryptEnvZone>();
            managerObj.AddComponent<AvalorInspectDriver>();
            // The boss health bar.
            managerObj.AddComponent<AvalorBossBar>();
            managerObj.AddComponent<AvalorExitCompass>();
            managerObj.AddComponent<AvalorArrivalWatch>();
            managerObj.AddComponent<AvalorGraceCountdown>();
            managerObj.AddComponent<AvalorHuntPinner>();
            managerObj.AddComponent<AvalorHuntEnforcer>();
            managerObj.AddComponent<AvalorGraveGuardDriver>();
            managerObj.AddComponent<AvalorStatsDriver>();

            // Console commands.
            CommandManager.Instance.AddConsoleCommand(new AvalorResetCommand());
            // Jotunn's CommandManager adds each of these command objects to the in-game console;
            // they stay available for the life of the game session.
            CommandManager.Instance.AddConsoleCommand(new AvalorRemoteResetCommand());
            CommandManager.Instance.AddConsoleCommand(new AvalorSpawnPortalCommand());
            CommandManager.Instance.AddConsoleCommand(new AvalorFixStonesCommand());
            CommandManager.Instance.AddConsoleCommand(new AvalorIlluminateCommand());
            CommandManager.Instance.AddConsoleCommand(new AvalorTpCommand());
            CommandManager.Instance.AddConsoleCommand(new AvalorRemoveAllCommand());
            CommandManager.Instance.AddConsoleCommand(new AvalorGenerateAllCommand());
            CommandManager.Instance.AddConsoleCommand(new AvalorTpGraveCommand());
            CommandManager.Instance.AddConsoleCommand(new AvalorRecoverGravesCommand());
            CommandManager.Instance.AddConsoleCommand(new AvalorGatherGravesCommand());
            CommandManager.Instance.AddConsoleCommand(new AvalorOpenCommand());
            CommandManager.Instance.AddConsoleCommand(new AvalorTpEndCommand());

            // Patching one class at a time instead of one PatchAll means a patch that fails to
            // bind loses only its own feature; the string is just the label written to the log.
            ApplyPatch(typeof(Avalor_GlobalMazeEnemyDifficulty_Patch),
                "In-maze enemy health buff (+20%) + sub-boss/boss replication");
            ApplyPatch(typeof(Avalor_TombstoneToGraveyard_Patch),
                "Maze-death tombstone -> graveyard relocation");
            ApplyPatch(typeof(Avalor_NoBuildZone_Patch),
                "No-build protection (maze + portal clearing)");
            ApplyPatch(typeof(Avalor_SkyRegionNoVegetation_Patch),
                "Skip Ashlands vegetation under the sky maze (FPS)");
            ApplyPatch(typeof(Avalor_NoAshlandsDiscovery_Patch),
                "Suppress the 'Ashlands discovered' card inside the maze");
            ApplyPatch(typeof(Avalor_SkyBiomeQuiet_Patch),
                "Silence vanilla's once-a-second 'GetBiome error' inside the sky maze");
            ApplyPatch(typeof(Avalor_GreatswordVitality_Patch),
                "Avalorian Greatsword +100 health / +100 stamina");
            ApplyPatch(typeof(Avalor_HideBladeRecipes_Patch),
                "Avalor blades hidden from the crafting lists");
            ApplyPatch(typeof(Avalor_StatsPlayerDeath_Patch),
                "Report a labyrinth death (and its killer) to the stats ledger");

            // DAMAGE BALANCE, both limited to the labyrinth:
            //   * EnemyDamageScale multiplies the damage before armour and blocking apply.
            //   * MaxHitFraction caps what a single hit can take after mitigation.
            ApplyPatch(typeof(Avalor_MazeEnemyDamageScale_Patch),
                "Labyrinth enemy damage scale (pre-mitigation)");
            // The two damage patches are separate Harmony classes, so if one fails to apply the
            // other still works on its own.
            ApplyPatch(typeof(Avalor_MazeMaxHitCap_Patch),
                "Labyrinth one-shot cap (post-mitigation)");
            ApplyPatch(typeof(Avalor_TerrainOpRegistry_Awake_Patch),
                "Terrain-op prefabs registered in ObjectDB (start scene)");
            ApplyPatch(typeof(Avalor_TerrainOpRegistry_Copy_Patch),
                "Terrain-op prefabs registered in ObjectDB (world scene)");
            ApplyPatch(typeof(Avalor_TerrainCompilerReplaced_Patch),
                "Re-write a portal clearing whose terrain compiler was replaced");
            ApplyPatch(typeof(Avalor_OffGridSectors_Patch),
                "Per-zone sector queries for the sky region (Valheim 1.0 files all off-grid objects together)");
            ApplyPatch(typeof(Avalor_LocalPlayerDestroyed_Patch),
                "Say WHY the local player object was destroyed (death / logout / neither)");
            ApplyPatch(typeof(Avalor_PeerDestroyedLocalPlayer_Patch),
                "Name a network DestroyZDO that targets this player's own ZDO");
            // Reached even when patches failed, because ApplyPatch never lets an exception out;
            // only the FAIL lines mark a lost feature.
            Jotunn.Logger.LogInfo($"{PluginName} loaded successfully.");
        }

        /// <summary>
        /// Builds a class processor for a single patch type and applies it; any exception from
        /// Patch is caught and logged, so Awake always goes on to the next patch.
        /// </summary>
        private void ApplyPatch(System.Type patchType, string feature)
        {
            try
            {
                harmony.CreateClassProcessor(patchType).Patch();
                // Success lines appear only with DebugLogging on; the null check covers a call
                // made before that entry is bound.
                if (DebugLogging != null && DebugLogging.Value)
                {
                    Jotunn.Logger.LogInfo($"[Avalor] Patch applied OK: {feature}");
                }
            }
            catch (Exception ex)
            {
                // A failed patch means a feature stopped working; the mod keeps running without it.
                Jotunn.Logger.LogError($"[Avalor][FAIL] !!! AVALOR PATCH FAILED - FEATURE LOST: \"{feature}\". The mod will keep running WITHOUT it. Reason: {ex}");
            }
        }

        private void OnDestroy()
        {
            // Runs when BepInEx's plugin object is destroyed; the manager GameObject is a separate
            // object and is not torn down here.
            harmony.UnpatchAll(harmony.Id);
        }
    }

    // ==================================================================================
    // Global enemy-difficulty buff (Avalor region only).
    //
    // The health buff mutates the creature's own max health once per spawn, guarded by a
    // ZDO flag so it is never applied twice. Creatures in the maze are registered for
    // stealth exemption, queued for the hunt, get their key drop and, for sub-bosses and
    // bosses, their mutations, names and boss bars.
    // ==================================================================================
    [HarmonyPatch(typeof(Character), "Awake")]
    public static class Avalor_GlobalMazeEnemyDifficulty_Patch
    {
        /// <summary>
        /// Multiplier on a maze creature's max health: 100 becomes 120.
        /// </summary>
        public const float AVALORIAN_HEALTH_BUFF = 1.2f;
        /// <summary>
        /// A value of 1 under this key marks a creature as already buffed; ZDO data is networked
        /// and saved with the world, so the mark outlives this Character instance.
        /// </summary>
        public const string HPBuffAppliedZDOKey = "Avalor_HPBuffed";

        /// <summary>
        /// Runs after every Character.Awake, so players and creatures without a valid network view
        /// are dropped before any ZDO data is touched.
        /// </summary>
        public static void Postfix(Character __instance)
        {
            try
            {
                if (__instance == null || __instance.IsPlayer()) return;
                ZNetView _znv = __instance.GetComponent<ZNetView>();
                if (_znv == null || !_znv.IsValid() || _znv.GetZDO() == null) return;

                // In-maze health buff (+20%), applied once per spawn by the owner; the ZDO flag keeps it from
                // compounding.
                ZDO _zdo = _znv.GetZDO();
                // The buff is gated on the x coordinate alone, a different test from InSkyMaze
                // below, and only the owner writes it so two peers cannot both buff one creature.
                if (__instance.transform.position.x > AvalorRegion.SkyRegionX && _znv.IsOwner() &&
                    _zdo.GetInt(HPBuffAppliedZDOKey, 0) == 0)
                {
                    // The flag is set before the health change: a 100-health creature goes to 120
                    // once, where without the flag a later Awake on the same ZDO would read 120
                    // and write 144.
                    _zdo.Set(HPBuffAppliedZDOKey, 1);
                    __instance.SetMaxHealth(__instance.GetMaxHealth() * AVALORIAN_HEALTH_BUFF);
                    // Health is refilled to the new maximum so a fresh spawn starts full instead
                    // of at 100 out of 120.
                    __instance.SetHealth(__instance.GetMaxHealth());
                }

                // A tamed creature never counts as in the maze for this spawn, even when standing
                // inside it.
                bool inMaze = AvalorRegion.InSkyMaze(__instance.transform.position) && !__instance.IsTamed();
                // Only the owner sets the exemption flag, and the != 1 check avoids rewriting the
                // ZDO on every Awake.
                if (inMaze && _znv.IsOwner() && _zdo.GetInt("SoMStealthExempt", 0) != 1)
                {
                    _zdo.Set("SoMStealthExempt", 1);
                }
                // In the maze now or flagged earlier both count, so a creature that has since
                // wandered out or been tamed keeps its stealth registration, hunt place and key
                // roll.
                bool _mazeZone = inMaze || _zdo.GetInt("SoMStealthExempt", 0) == 1;
                if (_mazeZone)
                {
                    AvalorStealthCompat.Register(__instance);
                }

                // Role flags come from the ZDO, which makes them the same on every peer.
                bool _isWarden = _zdo.GetInt("AvalorWarden", 0) == 1;
                bool _isRevenant = _zdo.GetInt("AvalorRevenant", 0) == 1;
                // A star count where 0 means an ordinary creature; ApplyLocalMutations receives
                // stars minus one, so a one-star sub-boss passes 0, with difficulty falling back
                // to Normal if its entry is still unbound.
                int _subBossStars = _zdo.GetInt("AvalorSubBoss", 0);

                // The Warden guards its gate, so it is kept out of the hunt.
                if (_mazeZone && !_isWarden)
                    AvalorHuntEnforcer.Enqueue(__instance.gameObject);

                // DROPS. Anti-farm strips the inherited drops of creatures in the maze; every creature but the
                // Warden gets its key chance.
                if (_mazeZone && !_isWarden)
                {
                    // Inherited drops are stripped only while the creature is actually in the maze
                    // and anti-farm is on; a flagged creature outside keeps them but still gets
                    // the key roll.
                    if (inMaze && AvalorMobModifier.AntiFarmOn) AvalorMobModifier.StripInheritedDrops(__instance);
                    // Every maze creature except the Warden gets its key drop here, with the
                    // chance picked from its Revenant and sub-boss flags.
                    AvalorMobModifier.EnsureKeyDrop(__instance.gameObject,
                        AvalorMobModifier.KeyChanceFor(_isRevenant, _subBossStars > 0));
                }

                // Apply the mutations.
                if (_subBossStars > 0)
                    AvalorMobModifier.ApplyLocalMutations(__instance.gameObject, _subBossStars - 1,
                                                          MistsofAvalorPlugin.DifficultyConfig != null
                                                              ? MistsofAvalorPlugin.DifficultyConfig.Value
                                                              : DifficultyLevel.Normal);

                // NAME TAGS and boss bars.
                if (_isWarden)
                {
                    // The Warden is checked before the Revenant, so a ZDO with both flags is
                    // treated as the Warden; m_name takes a localization token, not display text.
                    __instance.m_name = "$enemy_avalor_warden";
                    // AvalorBossBar.Instance may be null, in which case ?. skips only the bar, and
                    // ApplyWardenLocal below still runs.
                    AvalorBossBar.Instance?.Track(__instance, "$enemy_avalor_warden",
                                                  "The Avalorian Warden", AvalorMobDirector.WardenBarColour, true);
                    AvalorMobDirector.ApplyWardenLocal(__instance.gameObject, __instance);
                }
                else if (_isRevenant)
                {
                    // The Revenant gets its own token and a bar in the crypt's green, while the
                    // last argument is false where the Warden passes true.
                    __instance.m_name = "$enemy_avalor_revenant";
                    AvalorBossBar.Instance?.Track(__instance, "$enemy_avalor_revenant",
                                                  "Avalorian Revenant", AvalorCryptEnvZone.AvalorGreen, false);
                }
                else if (inMaze && _subBossStars == 0)
                {
                    // Sub-bosses are excluded so their mutated name is not overwritten.
                    AvalorianName.Apply(__instance);
                }
            }
            catch (Exception e)
            {
                // Only the message is logged; steps finished before the throw, such as the HP
                // flag, stay done and the rest is skipped for this spawn alone.
                Jotunn.Logger.LogError($"[Avalor][FAIL] enemy-buff patch threw (skipped this spawn, no harm): {e.Message}");
            }
        }
    }
}

/*
 * Builds the location's runtime prefabs once Jotunn reports vanilla prefabs as available, and
 * afterwards hooks the portal spawner into a vanilla location. ClonePrefabs runs the whole build
 * in a fixed order. It clones vanilla pieces, strips their gameplay components, swaps in a donor
 * material and registers each result with PrefabManager or ItemManager. The composite maze tiles
 * first get a combined mesh of many copies of a vanilla piece. DressCompositeWithAuthored then
 * replaces that mesh with a module from AvalorKitBundle when the bundle holds one, so the vanilla
 * mesh only remains as a fallback. Both event handlers unsubscribe themselves after running. The
 * only shared mutable state is the per-mesh detail-face cache.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MistsofAvalor
{
    /// <summary>
    /// Generates the Avalor location's runtime content by cloning and altering existing vanilla
    /// prefabs: tile building pieces for the maze (composite walls, floors, ceilings and stairs
    /// with combined meshes), the maze chunk proxy, keys, gates, chests, traps, the portals,
    /// torches, mist and clutter decor. Every runtime-built prefab is registered with
    /// PrefabManager.AddPrefab so the names are network-resolvable.
    /// </summary>
    public class AvalorAssetManager
    {
        /// <summary>
        /// Target length of the authored torch along its longest axis. DressTorchWithAuthored
        /// scales the module uniformly so that axis measures this many metres.
        /// </summary>
        private const float TorchHeight = 1.9f;
        private const float TorchSkullAt = 0.9f;

        /// <summary>Standard tile size.</summary>
        private const float CELL = 6.0f;
        /// <summary>
        /// Height of one maze level. It sets the wall collider height, the stair tile's fitted
        /// height and the wall's visual centre (half of this).
        /// </summary>
        private const float STOREY = 4.0f;
        /// <summary>
        /// Thickness that every authored wall, floor and ceiling module is scaled to along its
        /// thinnest axis.
        /// </summary>
        private const float SLAB = 0.4f;
        private const float WALL_HALF = 0.4f;
        private const float SEAM = SLAB;

        /// <summary>Wall overhang past the grid.</summary>
        private const float WALL_OVERHANG = CELL * 0.15f;

        private const float WALL_BLEED = 0.3f;

        /// <summary>Portal height about ground.</summary>
        private const float PortalHeight = 7.0f;

        /// <summary>Distance between the inner faces of the two portal pillars.</summary>
        private const float PortalGap = 3.2f;

        /// <summary>How far each pillar toes in toward the centre line, degrees.</summary>
        private const float PortalToeIn = 6f;

        /// <summary>The green used for the portal glow, its particles and its rune.</summary>
        public static readonly Color AvalorGreen = new Color(0.30f, 1f, 0.55f);

        /// <summary>Cached detail-face sign per mesh instance and axis.</summary>
        private static readonly Dictionary<int, int> _detailSign = new Dictionary<int, int>();

        /// <summary>
        /// Must run before Jotunn raises these events. Each handler removes its own subscription
        /// when it finishes, so each one runs at most once per subscription.
        /// </summary>
        public static void Init()
        {
            PrefabManager.OnVanillaPrefabsAvailable += ClonePrefabs;
            ZoneManager.OnVanillaLocationsAvailable += RegisterLocations;
        }

        /// <summary>
        /// Order matters below. The bundle loads first so the authored dressing can find meshes.
        /// The vanilla sources are cloned and re-materialed before they are combined into
        /// composites. Avalor_Chest is registered before CreateVaultChest looks it up by name.
        /// </summary>
        private static void ClonePrefabs()
        {
            // Later calls check AvalorKitBundle.Available and the per-module lookups. If loading
            // produced nothing, they keep the vanilla-mesh look.
            AvalorKitBundle.Load();

            // This clone is registered as a piece and also serves as the mesh source for every
            // composite wall below. The material swap runs first, so the combined wall meshes
            // inherit the donor material array.
            GameObject wallSource = PrefabManager.Instance.CreateClonedPrefab("Avalor_Wall", "stone_wall_2x1");
            if (wallSource != null) InfuseCryptMaterial(wallSource);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(wallSource, false));

            GameObject floorSource = PrefabManager.Instance.CreateClonedPrefab("Avalor_Floor", "stone_floor_2x2");
            if (floorSource != null) InfuseCryptMaterial(floorSource);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(floorSource, false));

            GameObject stairSource = PrefabManager.Instance.CreateClonedPrefab("Avalor_Stair", "wood_stair");
            if (stairSource != null) InfuseCryptMaterial(stairSource);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(stairSource, false));

            // Mega floor: one large walkable slab.
            GameObject megaFloor = PrefabManager.Instance.CreateEmptyPrefab("Avalor_MegaFloor", true);
            // The empty prefab comes with a renderer and mesh filter. Removing them, and stripping
            // the default collider on the next line, leaves only the box added below.
            UnityEngine.Object.DestroyImmediate(megaFloor.GetComponent<MeshRenderer>());
            UnityEngine.Object.DestroyImmediate(megaFloor.GetComponent<MeshFilter>());
            StripColliders(megaFloor);
            megaFloor.layer = 10; // piece
            megaFloor.GetComponent<ZNetView>().m_persistent = true;
            BoxCollider megaCol = megaFloor.AddComponent<BoxCollider>();
            // A 30 x 0.5 x 30 box centred at y = -0.25 has its top face at exactly y = 0 (-0.25 +
            // 0.25), so the prefab's origin marks the walking surface.
            megaCol.size = new Vector3(30f, 0.5f, 30f);
            megaCol.center = new Vector3(0f, -0.25f, 0f);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(megaFloor, false));

            // Composite wall.
            GameObject compositeWall = PrefabManager.Instance.CreateEmptyPrefab("Avalor_CompositeWall", true);
            UnityEngine.Object.DestroyImmediate(compositeWall.GetComponent<MeshRenderer>());
            UnityEngine.Object.DestroyImmediate(compositeWall.GetComponent<MeshFilter>());
            compositeWall.layer = 10;
            compositeWall.GetComponent<ZNetView>().m_persistent = true;
            BoxCollider wallCol = compositeWall.AddComponent<BoxCollider>();
            // Six wide, four tall, half a metre thick. With its centre at y = 2, the box spans y =
            // 0 to 4, so the wall stands on the origin.
            wallCol.size = new Vector3(CELL, STOREY, 0.5f);
            wallCol.center = new Vector3(0f, STOREY * 0.5f, 0f);
            if (wallSource != null)
            {
                var transforms = new List<Matrix4x4>();
                // Offsets step 2 in x and 1 in y: x takes -2, 0, 2 and y takes 0 to 3, giving
                // twelve copies of the source piece combined into one mesh.
                for (float x = -2f; x <= 2f; x += 2f)
                    for (float y = 0f; y <= 3f; y += 1f)
                        transforms.Add(Matrix4x4.TRS(new Vector3(x, y, 0f), Quaternion.identity, Vector3.one));
                CombineTileMeshes(wallSource, compositeWall, transforms);
            }
            // If the bundle has "wallA", this deletes the combined child made above and puts the
            // authored two-sided wall in its place. Otherwise the combined vanilla mesh stays as
            // the visual.
            DressCompositeWithAuthored(compositeWall, "wallA", 'W');
            PrefabManager.Instance.AddPrefab(new CustomPrefab(compositeWall, false));

            // The variants repeat the same collider and combined tiles with different authored
            // modules, sharing the already-infused wall source.
            CreateWallVariant("Avalor_CompositeWallB", "wallB", wallSource);
            CreateWallVariant("Avalor_CompositeWallC", "wallC", wallSource);

            // Composite stair: two flights plus the landing floor on top.
            GameObject compositeStair = PrefabManager.Instance.CreateEmptyPrefab("Avalor_CompositeStair", true);
            UnityEngine.Object.DestroyImmediate(compositeStair.GetComponent<MeshRenderer>());
            UnityEngine.Object.DestroyImmediate(compositeStair.GetComponent<MeshFilter>());
            compositeStair.layer = 10;
            compositeStair.GetComponent<ZNetView>().m_persistent = true;
            if (stairSource != null && floorSource != null)
            {
                // Two columns of stairs, at x = 0 and x = 2. In each column the lower flight sits
                // at the origin and the upper flight is raised 2 and pushed 2 forward.
                var stairTransforms = new List<Matrix4x4>
                {
                    Matrix4x4.TRS(new Vector3(0f, 0f, 0f), Quaternion.identity, Vector3.one),
                    Matrix4x4.TRS(new Vector3(0f, 2f, 2f), Quaternion.identity, Vector3.one),
                    Matrix4x4.TRS(new Vector3(2f, 0f, 0f), Quaternion.identity, Vector3.one),
                    Matrix4x4.TRS(new Vector3(2f, 2f, 2f), Quaternion.identity, Vector3.one)
                };
                CombineTileMeshes(stairSource, compositeStair, stairTransforms);

                var landingTransforms = new List<Matrix4x4>();
                // Of the nine positions with x and z in {0, 2, 4}, only those on the far edges (x
                // = 4 or z = 4) are kept. That gives five floor pieces, (0,4), (2,4), (4,0), (4,2)
                // and (4,4), all at height 4.
                for (float x = 0f; x <= 4f; x += 2f)
                    for (float z = 0f; z <= 4f; z += 2f)
                        if (x >= 4f || z >= 4f)
                            landingTransforms.Add(Matrix4x4.TRS(new Vector3(x, 4f, z), Quaternion.identity, Vector3.one));
                // A second combine call adds a separate "_Combined" child. The flights and the
                // landing stay as two meshes under the same parent.
                CombineTileMeshes(floorSource, compositeStair, landingTransforms);
            }
            PrefabManager.Instance.AddPrefab(new CustomPrefab(compositeStair, false));

            // Maze chunk proxy.
            GameObject mazeChunk = PrefabManager.Instance.CreateEmptyPrefab("Avalor_MazeChunk", true);
            UnityEngine.Object.DestroyImmediate(mazeChunk.GetComponent<MeshRenderer>());
            UnityEngine.Object.DestroyImmediate(mazeChunk.GetComponent<MeshFilter>());
            StripColliders(mazeChunk);
            mazeChunk.layer = 10;
            mazeChunk.GetComponent<ZNetView>().m_persistent = true;
            mazeChunk.AddComponent<AvalorMazeChunkRenderer>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(mazeChunk, false));

            // Composite floor.
            GameObject compositeFloor = PrefabManager.Instance.CreateEmptyPrefab("Avalor_CompositeFloor", true);
            UnityEngine.Object.DestroyImmediate(compositeFloor.GetComponent<MeshRenderer>());
            UnityEngine.Object.DestroyImmediate(compositeFloor.GetComponent<MeshFilter>());
            compositeFloor.layer = 10;
            compositeFloor.GetComponent<ZNetView>().m_persistent = true;
            // The 6 x 6 footprint matches CELL. The centre at y = 0.25 with a height of 0.5 puts
            // the box between y = 0 and 0.5.
            BoxCollider floorCol = compositeFloor.AddComponent<BoxCollider>();
            floorCol.size = new Vector3(CELL, 0.5f, CELL);
            floorCol.center = new Vector3(0f, 0.25f, 0f);
            if (floorSource != null)
            {
                var transforms = new List<Matrix4x4>();
                // x and z each take -2, 0 and 2, giving nine copies laid 2 m apart across the 6 m
                // cell.
                for (float x = -2f; x <= 2f; x += 2f)
                    for (float z = -2f; z <= 2f; z += 2f)
                        transforms.Add(Matrix4x4.TRS(new Vector3(x, 0f, z), Quaternion.identity, Vector3.one));
                CombineTileMeshes(floorSource, compositeFloor, transforms);
            }
            DressCompositeWithAuthored(compositeFloor, "floorA", 'F');
            PrefabManager.Instance.AddPrefab(new CustomPrefab(compositeFloor, false));

            CreateFloorVariant("Avalor_CompositeFloorB", "floorB", floorSource);
            CreateFloorVariant("Avalor_CompositeFloorC", "floorC", floorSource);

            // Composite ceiling.
            GameObject compositeCeiling = PrefabManager.Instance.CreateEmptyPrefab("Avalor_CompositeCeiling", true);
            UnityEngine.Object.DestroyImmediate(compositeCeiling.GetComponent<MeshRenderer>());
            UnityEngine.Object.DestroyImmediate(compositeCeiling.GetComponent<MeshFilter>());
            // Ceilings get no collider at all. Only floors and walls are solid.
            StripColliders(compositeCeiling);
            compositeCeiling.layer = 10;
            compositeCeiling.GetComponent<ZNetView>().m_persistent = true;
            if (floorSource != null)
            {
                var transforms = new List<Matrix4x4>();
                // The same 3 x 3 grid as the floor, dropped to y = -0.5 so the fallback ceiling
                // sits below the prefab origin.
                for (float x2 = -2f; x2 <= 2f; x2 += 2f)
                    for (float z2 = -2f; z2 <= 2f; z2 += 2f)
                        transforms.Add(Matrix4x4.TRS(new Vector3(x2, -0.5f, z2),
                            Quaternion.identity, Vector3.one));
                CombineTileMeshes(floorSource, compositeCeiling, transforms);
            }
            // Uses "ceilingA" when the bundle has it, else "floorA". Kind 'C' points the module's
            // detail face downward in either case.
            DressCompositeWithAuthored(compositeCeiling, AvalorKitBundle.GetMesh("ceilingA") != null
                ? "ceilingA" : "floorA", 'C');
            PrefabManager.Instance.AddPrefab(new CustomPrefab(compositeCeiling, false));

            // Crypt key.
            GameObject key = PrefabManager.Instance.CreateClonedPrefab("Avalor_Key", "CryptKey");
            if (key != null)
            {
                ItemDrop keyDrop = key.GetComponent<ItemDrop>();
                if (keyDrop != null)
                {
                    keyDrop.m_itemData.m_shared.m_name = "Avalor Crypt Key";
                    keyDrop.m_itemData.m_shared.m_description = "Unlocks the vault gates in the Mists of Avalor.";
                    keyDrop.m_itemData.m_shared.m_maxStackSize = 20;
                    // Points the drop prefab at this clone rather than at the vanilla CryptKey it
                    // came from.
                    keyDrop.m_itemData.m_dropPrefab = key;
                }
                // Items are registered through ItemManager instead of AddPrefab, so this prefab is
                // not added twice.
                ItemManager.Instance.AddItem(new CustomItem(key, false));
            }

            // Vault gate.
            GameObject gate = PrefabManager.Instance.CreateClonedPrefab("Avalor_Gate", "iron_grate");
            if (gate != null)
            {
                // Removing Door and WearNTear takes away the grate's vanilla open/close
                // interaction and its damage handling. Gate behaviour then comes only from the
                // added AvalorGate.
                Door door = gate.GetComponent<Door>();
                if (door != null) UnityEngine.Object.DestroyImmediate(door);
                WearNTear gateWnt = gate.GetComponent<WearNTear>();
                if (gateWnt != null) UnityEngine.Object.DestroyImmediate(gateWnt);
                gate.AddComponent<AvalorGate>();
                // The root is stretched to 3 wide and 2 tall, and every child mesh and collider
                // scales with it.
                gate.transform.localScale = new Vector3(3f, 2f, 1f);
                InfuseCryptMaterial(gate);
                ZNetView gateNv = gate.GetComponent<ZNetView>();
                if (gateNv != null) gateNv.m_persistent = true;
                PrefabManager.Instance.AddPrefab(new CustomPrefab(gate, false));
            }

            // Crypt chest.
            GameObject chest = PrefabManager.Instance.CreateClonedPrefab("Avalor_Chest", "piece_chest_wood");
            if (chest != null)
            {
                // Makes the chest unbreakable and shared first, then swaps its materials.
                // CreateVaultChest later clones this registered result, so it inherits both.
                MakeIndestructibleContainer(chest);
                InfuseCryptMaterial(chest);
            }
            PrefabManager.Instance.AddPrefab(new CustomPrefab(chest, false));

            // Spike trap.
            GameObject spikeTrap = PrefabManager.Instance.CreateClonedPrefab("Avalor_SpikeTrap", "piece_sharpstakes");
            if (spikeTrap != null)
            {
                WearNTear spikeWnt = spikeTrap.GetComponent<WearNTear>();
                if (spikeWnt != null) UnityEngine.Object.DestroyImmediate(spikeWnt);
                // Reuses the clone's own box collider if it has one. It becomes a 4 x 7 x 4
                // trigger centred at y = 3.5, so it covers y = 0 to 7 above the stakes.
                BoxCollider spikeCol = spikeTrap.GetComponent<BoxCollider>();
                if (spikeCol == null) spikeCol = spikeTrap.AddComponent<BoxCollider>();
                spikeCol.isTrigger = true;
                spikeCol.size = new Vector3(4f, 7f, 4f);
                spikeCol.center = new Vector3(0f, 3.5f, 0f);
                // The pressure plate is handed the prefab itself as its spike prefab.
                spikeTrap.AddComponent<AvalorPressurePlate>().SpikePrefab = spikeTrap;
                spikeTrap.AddComponent<AvalorSpikeAnim>();
                InfuseCryptMaterial(spikeTrap);
                PrefabManager.Instance.AddPrefab(new CustomPrefab(spikeTrap, false));
            }

            // Poison trap.
            GameObject poisonTrap = PrefabManager.Instance.CreateClonedPrefab("Avalor_PoisonTrap", "piece_chest_wood");
            if (poisonTrap != null)
            {
                WearNTear poisonWnt = poisonTrap.GetComponent<WearNTear>();
                if (poisonWnt != null) UnityEngine.Object.DestroyImmediate(poisonWnt);
                Piece poisonPiece = poisonTrap.GetComponent<Piece>();
                if (poisonPiece != null) UnityEngine.Object.DestroyImmediate(poisonPiece);
                Container poisonContainer = poisonTrap.GetComponent<Container>();
                if (poisonContainer != null) UnityEngine.Object.DestroyImmediate(poisonContainer);
                BoxCollider poisonCol = poisonTrap.GetComponent<BoxCollider>();
                if (poisonCol == null) poisonCol = poisonTrap.AddComponent<BoxCollider>();
                poisonCol.isTrigger = true;
                poisonCol.size = new Vector3(4f, 7f, 4f);
                poisonCol.center = new Vector3(0f, 3.5f, 0f);
                // The trigger box matches the spike trap's. The IsPoison flag is the only setting
                // that tells the plate component which kind it is.
                poisonTrap.AddComponent<AvalorPressurePlate>().IsPoison = true;
                InfuseCryptMaterial(poisonTrap);
                PrefabManager.Instance.AddPrefab(new CustomPrefab(poisonTrap, false));
            }

            // Each builder below catches and logs its own exception, so one failure does not stop
            // the rest. CreateVaultChest must stay after the chest block above.
            CreateOverworldPortal();
            CreateExitPortal();
            CreateEnvZone();
            CreateRecallRune();
            CreatePortalDecor();
            CreatePathLeveler();
            CreateCryptTorch();
            CreateMistVolume();
            CreateStairTile();
            CreateArchway();
            CreateVaultChest();
            CreatePrizeChest();
            CreateStartDais();
            CreateEndShrine();

            // Each entry is cloned as "Avalor_Clutter_" plus the vanilla name. Entries missing
            // from the game are skipped quietly.
            string[] clutterSources =
            {
                "bone_stack", "stone_pile", "wood_stack", "BoneFragments",
                "Pickable_SunkenCryptRandom", "Pickable_ForestCryptRandom",
                "Pickable_ForestCryptRemains01", "Pickable_ForestCryptRemains02",
                "Pickable_ForestCryptRemains03", "Pickable_ForestCryptRemains04",
                "dvergrprops_crate", "dvergrprops_barrel", "dvergrprops_crate_long",
                "crypt_skeleton_chest", "Chain",
                "piece_banner01", "piece_banner02", "piece_banner03", "piece_banner04", "piece_banner05",
                "dvergrprops_banner", "dvergrprops_hooknchain",
                "ShieldWood", "ShieldBronzeBuckler", "ShieldIronBuckler", "ShieldSerpentscale", "ShieldCarapace"
            };
            foreach (string sourceName in clutterSources)
            {
                // The try sits inside the loop, so a clone that throws only logs a warning and the
                // remaining sources are still built.
                try
                {
                    GameObject clutter = PrefabManager.Instance.CreateClonedPrefab("Avalor_Clutter_" + sourceName, sourceName);
                    if (clutter == null) continue;
                    MakeStaticDecor(clutter);
                    // Per-source size corrections. Sources not listed keep their vanilla scale.
                    switch (sourceName)
                    {
                        case "crypt_skeleton_chest":
                            clutter.transform.localScale = Vector3.one * 0.7f;
                            break;
                        case "dvergrprops_crate_long":
                            clutter.transform.localScale = Vector3.one * 0.8f;
                            break;
                        case "Pickable_SunkenCryptRandom":
                        case "Pickable_ForestCryptRandom":
                        case "Pickable_ForestCryptRemains01":
                        case "Pickable_ForestCryptRemains02":
                        case "Pickable_ForestCryptRemains03":
                        case "Pickable_ForestCryptRemains04":
                            clutter.transform.localScale = Vector3.one * 1.3f;
                            break;
                    }

                    // Drop particle/vfx/sparkle children so the decor stays static.
                    var fxChildren = new List<GameObject>();
                    // The matches are collected first and destroyed afterwards, so the hierarchy
                    // is not changed while it is being walked. Name matching is case-insensitive
                    // because the name is lowered.
                    foreach (Transform t in clutter.GetComponentsInChildren<Transform>(true))
                    {
                        if (t == null || t == clutter.transform) continue;
                        string childName = t.name.ToLower();
                        if (childName.Contains("particle") || childName.Contains("vfx") || childName.Contains("sparkle"))
                            fxChildren.Add(t.gameObject);
                    }
                    // A parent and its child can both match. Destroying the parent also destroys
                    // the child, and the null test skips the child's now-destroyed entry.
                    foreach (GameObject fx in fxChildren)
                        if (fx != null) UnityEngine.Object.DestroyImmediate(fx);

                    PrefabManager.Instance.AddPrefab(new CustomPrefab(clutter, false));
                }
                catch (Exception ex)
                {
                    Jotunn.Logger.LogWarning("Avalor: failed to build clutter clone for '" + sourceName + "': " + ex.Message);
                }
            }

            // Weapons register last, after every prefab above exists. The handler then
            // unsubscribes so a later raise of the event does not clone the same names again.
            AvalorWeapons.Register();
            PrefabManager.OnVanillaPrefabsAvailable -= ClonePrefabs;
        }

        /// <summary>Overworld entry portal: a stripped portal_stone dressed as a twin-pillar gateway.</summary>
        private static void CreateOverworldPortal()
        {
            // Removing TeleportWorld and every TeleportWorldTrigger, inactive ones included, stops
            // the vanilla teleport from firing. Entry is left to AvalorPortalTrigger. The clone's
            // own colliders are not stripped here.
            try
            {
                GameObject prefab = PrefabManager.Instance.CreateClonedPrefab("Avalor_OverworldPortal", "portal_stone");
                if (prefab == null) return;
                TeleportWorld tw = prefab.GetComponent<TeleportWorld>();
                if (tw != null) UnityEngine.Object.DestroyImmediate(tw);
                foreach (TeleportWorldTrigger trigger in prefab.GetComponentsInChildren<TeleportWorldTrigger>(true))
                    UnityEngine.Object.DestroyImmediate(trigger);
                WearNTear wnt = prefab.GetComponent<WearNTear>();
                if (wnt != null) UnityEngine.Object.DestroyImmediate(wnt);
                prefab.AddComponent<AvalorPortalTrigger>();
                // The glow, the approach trigger and the rune use 7 m only when the authored
                // pillars were fitted. Otherwise they use 2.5 m to suit the vanilla stone.
                float height = DressPortalWithAuthored(prefab, PortalHeight) ? PortalHeight : 2.5f;
                AddPortalPresence(prefab, height);
                ZNetView nv = prefab.GetComponent<ZNetView>();
                if (nv != null) nv.m_persistent = true;
                PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError("Avalor: CreateOverworldPortal failed: " + ex);
            }
        }

        /// <summary>Exit portal: a stripped portal_stone with its "target found" visuals switched on and no colliders.</summary>
        private static void CreateExitPortal()
        {
            try
            {
                // Same stripping as the overworld portal. In addition, the "_target_found"
                // children are forced active so the clone always looks connected, and every
                // collider is removed.
                GameObject prefab = PrefabManager.Instance.CreateClonedPrefab("Avalor_ExitPortal", "portal_stone");
                if (prefab == null) return;
                TeleportWorld tw = prefab.GetComponent<TeleportWorld>();
                if (tw != null) UnityEngine.Object.DestroyImmediate(tw);
                foreach (TeleportWorldTrigger trigger in prefab.GetComponentsInChildren<TeleportWorldTrigger>(true))
                    UnityEngine.Object.DestroyImmediate(trigger);
                WearNTear wnt = prefab.GetComponent<WearNTear>();
                if (wnt != null) UnityEngine.Object.DestroyImmediate(wnt);
                // Searches inactive children too, because the target-found visuals are normally
                // hidden. The root is skipped.
                foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true))
                {
                    if (t == null || t == prefab.transform) continue;
                    if (t.name.StartsWith("_target_found"))
                        t.gameObject.SetActive(true);
                }
                // Runs after the visuals are switched on and before AddPortalPresence adds its
                // trigger box, so that box is the only collider left.
                foreach (Collider col in prefab.GetComponentsInChildren<Collider>(true))
                    UnityEngine.Object.DestroyImmediate(col);
                prefab.AddComponent<AvalorPortalTrigger>();
                AddPortalPresence(prefab, 2.5f);
                ZNetView nv = prefab.GetComponent<ZNetView>();
                if (nv != null) nv.m_persistent = true;
                PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError("Avalor: CreateExitPortal failed: " + ex);
            }
        }

        private static void CreateEnvZone()
        {
            try
            {
                // An invisible, collider-free networked carrier whose only job is to host
                // AvalorCryptEnvZone.
                GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab("Avalor_EnvZone", true);
                if (prefab == null) return;
                UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MeshRenderer>());
                UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MeshFilter>());
                StripColliders(prefab);
                ZNetView nv = prefab.GetComponent<ZNetView>();
                if (nv != null) nv.m_persistent = true;
                prefab.AddComponent<AvalorCryptEnvZone>();
                PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError("Avalor: CreateEnvZone failed: " + ex);
            }
        }

        /// <summary>Consumable rune that applies the recall status effect.</summary>
        private static void CreateRecallRune()
        {
            try
            {
                // A clone of the Ruby item turned into a consumable with its own name, description
                // and stack size of 10.
                GameObject prefab = PrefabManager.Instance.CreateClonedPrefab("Avalor_RecallRune", "Ruby");
                if (prefab == null) return;
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop != null)
                {
                    drop.m_itemData.m_shared.m_name = "Avalor Recall Rune";
                    drop.m_itemData.m_shared.m_description = "Channel to return to your last bed. Consumed on use.";
                    drop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                    drop.m_itemData.m_shared.m_maxStackSize = 10;
                    drop.m_itemData.m_dropPrefab = prefab;
                    // The status effect is created, named, given a 5 s duration and registered
                    // before it is attached as the consume effect. It exists only when the clone
                    // has an ItemDrop.
                    SE_AvalorRecall recall = ScriptableObject.CreateInstance<SE_AvalorRecall>();
                    recall.name = "SE_AvalorRecall";
                    recall.m_name = "Recalling";
                    recall.m_ttl = 5f;
                    ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(recall, false));
                    drop.m_itemData.m_shared.m_consumeStatusEffect = recall;
                }
                ItemManager.Instance.AddItem(new CustomItem(prefab, false));
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError("Avalor: CreateRecallRune failed: " + ex);
            }
        }

        private static void CreatePortalDecor()
        {
            try
            {
                // Same bare carrier pattern as the env zone. It hosts the terrain flattener and
                // the portal env zone together.
                GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab("Avalor_PortalDecor", true);
                if (prefab == null) return;
                UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MeshRenderer>());
                UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MeshFilter>());
                StripColliders(prefab);
                ZNetView nv = prefab.GetComponent<ZNetView>();
                if (nv != null) nv.m_persistent = true;
                prefab.AddComponent<AvalorTerrainFlattener>();
                prefab.AddComponent<AvalorPortalEnvZone>();
                PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError("Avalor: CreatePortalDecor failed: " + ex);
            }
        }

        private static void CreatePathLeveler()
        {
            try
            {
                // Bare carrier for AvalorPathLeveler, with no visual and no collider.
                GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab("Avalor_PathLeveler", true);
                if (prefab == null) return;
                UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MeshRenderer>());
                UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MeshFilter>());
                StripColliders(prefab);
                ZNetView nv = prefab.GetComponent<ZNetView>();
                if (nv != null) nv.m_persistent = true;
                prefab.AddComponent<AvalorPathLeveler>();
                PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError("Avalor: CreatePathLeveler failed: " + ex);
            }
        }

        /// <summary>
        /// Fits the named authored mesh as a child of the prefab, scaled per axis from its bounds
        /// to targetSize; yaw spins about the parent's up axis; localCentre is where the mesh's
        /// bounds centre lands in parent space. Returns null if the bundle or module is missing.
        /// </summary>
        private static GameObject FitAuthoredVisual(GameObject parent, string module,
            Vector3 targetSize, Vector3 localCentre, float yaw)
        {
            // Returns null when the parent, the bundle, the mesh or the material is missing. The
            // tile builders that use this then destroy their half-built prefab instead of
            // registering it.
            if (parent == null || !AvalorKitBundle.Available) return null;
            Mesh mesh = AvalorKitBundle.GetMesh(module);
            if (mesh == null) return null;
            Material mat = AvalorKitBundle.GetMaterial(module);
            if (mat == null) return null;

            Bounds b = mesh.bounds;
            // Scale is per axis, target over raw size. A divisor below 0.001 is clamped to avoid
            // dividing by zero on a flat mesh. Example: bounds 2 x 1 x 0.5 fitted to 6.4 x 4.3 x
            // 0.55 gives scales 3.2, 4.3 and 1.1.
            Vector3 scale = new Vector3(
                targetSize.x / Mathf.Max(0.001f, b.size.x),
                targetSize.y / Mathf.Max(0.001f, b.size.y),
                targetSize.z / Mathf.Max(0.001f, b.size.z));
            Quaternion rot = Quaternion.Euler(0f, yaw, 0f);

            GameObject vis = new GameObject("Avalor_Authored_" + module);
            vis.transform.SetParent(parent.transform, false);
            vis.transform.localRotation = rot;
            vis.transform.localScale = scale;
            // Subtracting the rotated, scaled bounds centre puts that centre at localCentre.
            // Example: the archway's bounds centre y is 0.5 at a y scale of 4.3, which scales to
            // 2.15. Against a localCentre of 2.15 the position comes out as 0, so the mesh's base
            // sits on the origin.
            vis.transform.localPosition = localCentre
                - rot * Vector3.Scale(b.center, scale);

            var mf = vis.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = vis.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;

            // Here a missing config entry counts as enabled, so fits made before the config exists
            // are still logged.
            if (MistsofAvalorPlugin.DebugLogging == null || MistsofAvalorPlugin.DebugLogging.Value)
                Jotunn.Logger.LogInfo(string.Format("[Avalor] authored '{0}' -> {1}: raw {2:F2} fit {3:F2} yaw {4:F0}",
                    module, parent.name, b.size, targetSize, yaw));
            return vis;
        }

        /// <summary>Strips colliders and effect areas from a prefab.</summary>
        private static void StripColliders(GameObject prefab)
        {
            // Includes inactive children. Removing EffectArea as well keeps the prefab from
            // carrying a vanilla area effect.
            if (prefab == null) return;
            foreach (Collider col in prefab.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(col);
            foreach (EffectArea ea in prefab.GetComponentsInChildren<EffectArea>(true))
                UnityEngine.Object.DestroyImmediate(ea);
        }

        /// <summary>
        /// The shared shell for the authored-only prefabs: no renderer, filter, collider or effect
        /// area, on the piece layer, with a persistent ZNetView. Callers add only the authored
        /// child.
        /// </summary>
        private static GameObject CreateBarePrefab(string name)
        {
            GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab(name, true);
            if (prefab == null) return null;
            var mr = prefab.GetComponent<MeshRenderer>();
            if (mr != null) UnityEngine.Object.DestroyImmediate(mr);
            var mf = prefab.GetComponent<MeshFilter>();
            if (mf != null) UnityEngine.Object.DestroyImmediate(mf);
            StripColliders(prefab);
            prefab.layer = 10; // piece
            var nv = prefab.GetComponent<ZNetView>();
            if (nv != null) nv.m_persistent = true;
            return prefab;
        }

        /// <summary>Authored stair tile with a mesh collider on its steps.</summary>
        private static void CreateStairTile()
        {
            try
            {
                // The module is fitted to a full 6 x 4 x 6 cell with its centre at y = 2, so it
                // spans y = 0 to 4.
                GameObject prefab = CreateBarePrefab("Avalor_CompositeStairTile");
                if (prefab == null) return;
                GameObject vis = FitAuthoredVisual(prefab, "stairs",
                    new Vector3(CELL, STOREY, CELL), new Vector3(0f, STOREY * 0.5f, 0f), 0f);
                // Without the "stairs" module the shell is destroyed and no stair tile is
                // registered at all.
                if (vis == null)
                {
                    UnityEngine.Object.DestroyImmediate(prefab);
                    return;
                }
                // The collider uses the unscaled shared mesh on the scaled child, so the child's
                // transform sizes it to match the visual.
                var mc = vis.AddComponent<MeshCollider>();
                mc.sharedMesh = vis.GetComponent<MeshFilter>().sharedMesh;
                PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError("Avalor: CreateStairTile failed: " + ex);
            }
        }

        /// <summary>Authored archway, fitted from its bounds. No collider.</summary>
        private static void CreateArchway()
        {
            try
            {
                GameObject prefab = CreateBarePrefab("Avalor_Archway");
                if (prefab == null) return;
                // 6.4 x 4.3 x 0.55 with the centre at half height, so the arch rises from y = 0.
                // It keeps no collider because the bare shell stripped them all.
                GameObject vis = FitAuthoredVisual(prefab, "archway",
                    new Vector3(6.4f, 4.3f, 0.55f), new Vector3(0f, 4.3f * 0.5f, 0f), 0f);
                if (vis == null)
                {
                    UnityEngine.Object.DestroyImmediate(prefab);
                    return;
                }
                PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError("Avalor: CreateArchway failed: " + ex);
            }
        }

        /// <summary>
        /// Vault chest: a clone of Avalor_Chest with its placeholder renderers hidden (colliders
        /// kept) and the authored "vault" mesh fitted in their place.
        /// </summary>
        private static void CreateVaultChest()
        {
            try
            {
                // Looks up the already-registered chest by name, which is why the chest block has
                // to run first in ClonePrefabs.
                GameObject source = PrefabManager.Instance.GetPrefab("Avalor_Chest");
                if (source == null)
                {
                    Jotunn.Logger.LogWarning(
                        "[Avalor] Avalor_Chest not yet registered - vault chests keep the plain look. "
                        + "(Ordering: CreateVaultChest must run after the Avalor_Chest block.)");
                    return;
                }
                // Cloning the registered chest carries over its indestructible setup, shared
                // access and donor material. Only the visual changes here.
                GameObject prefab = PrefabManager.Instance.CreateClonedPrefab("Avalor_VaultChest", source);
                if (prefab == null) return;
                // The renderers are disabled rather than destroyed, so the chest's colliders and
                // Container stay working under the authored mesh.
                foreach (MeshRenderer mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
                    mr.enabled = false;
                FitAuthoredVisual(prefab, "vault",
                    new Vector3(1.7f, 1.05f, 1.45f), new Vector3(0f, 0.52f, 0f), 0f);
                PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError("Avalor: CreateVaultChest failed: " + ex);
            }
        }

        /// <summary>
        /// Blackmetal chest clone for the boss prize, made indestructible and open to everyone.
        /// </summary>
        private static void CreatePrizeChest()
        {
            try
            {
                // Cloned directly from vanilla, so it does not get the crypt material swap, only
                // the indestructible container setup.
                GameObject prefab = PrefabManager.Instance.CreateClonedPrefab("Avalor_PrizeChest",
                    "piece_chest_blackmetal");
                if (prefab == null)
                {
                    Jotunn.Logger.LogWarning("[Avalor][FAIL] could not clone piece_chest_blackmetal - "
                        + "the greatsword prize chest will fall back to the raw vanilla piece, which "
                        + "DESTROYS ITSELF on the maze floor.");
                    return;
                }
                MakeIndestructibleContainer(prefab);
                PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError("Avalor: CreatePrizeChest failed: " + ex);
            }
        }

        /// <summary>
        /// Makes a chest clone unbreakable and shared: strips WearNTear and Piece, sets every
        /// container's privacy to Everyone without a guard-stone check, and marks the ZNetView
        /// persistent. No-op on null.
        /// </summary>
        private static void MakeIndestructibleContainer(GameObject chest)
        {
            // Every lookup includes inactive children. Containers become open to everyone with the
            // guard-stone check off, so any player can open them anywhere in the maze.
            if (chest == null) return;
            foreach (WearNTear wnt in chest.GetComponentsInChildren<WearNTear>(true))
                UnityEngine.Object.DestroyImmediate(wnt);
            foreach (Container container in chest.GetComponentsInChildren<Container>(true))
            {
                container.m_privacy = Container.PrivacySetting.Everyone;
                container.m_checkGuardStone = false;
            }
            foreach (Piece piece in chest.GetComponentsInChildren<Piece>(true))
                UnityEngine.Object.DestroyImmediate(piece);
            ZNetView nv = chest.GetComponent<ZNetView>();
            if (nv != null) nv.m_persistent = true;
        }

        /// <summary>Start dais: 14m x 14m, 0.35m thick, with a mesh collider.</summary>
        private static void CreateStartDais()
        {
            try
            {
                GameObject prefab = CreateBarePrefab("Avalor_StartDais");
                if (prefab == null) return;
                // With its centre at half the 0.35 m thickness, the fitted slab spans y = 0 to
                // 0.35.
                const float dh = 0.35f;
                GameObject vis = FitAuthoredVisual(prefab, "start",
                    new Vector3(14f, dh, 14f), new Vector3(0f, dh * 0.5f, 0f), 0f);
                if (vis == null)
                {
                    UnityEngine.Object.DestroyImmediate(prefab);
                    return;
                }
                var mc = vis.AddComponent<MeshCollider>();
                mc.sharedMesh = vis.GetComponent<MeshFilter>().sharedMesh;
                PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError("Avalor: CreateStartDais failed: " + ex);
            }
        }

        /// <summary>Boss shrine: 6.6m x 3.9m x 2.6m authored piece. Collider-free like the archways.</summary>
        private static void CreateEndShrine()
        {
            try
            {
                GameObject prefab = CreateBarePrefab("Avalor_EndShrine");
                if (prefab == null) return;
                // The centre sits at 1.95, half of 3.9, so the shrine rises from y = 0.
                GameObject vis = FitAuthoredVisual(prefab, "end",
                    new Vector3(6.6f, 3.9f, 2.6f), new Vector3(0f, 1.95f, 0f), 0f);
                if (vis == null)
                {
                    UnityEngine.Object.DestroyImmediate(prefab);
                    return;
                }
                PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError("Avalor: CreateEndShrine failed: " + ex);
            }
        }

        /// <summary>
        /// Replaces the placeholder torch's visual with the authored torch module: hides the
        /// placeholder renderers, moves light/particle children to the flame height and fits the
        /// module to TorchHeight along its longest axis.
        /// </summary>
        private static bool DressTorchWithAuthored(GameObject torch)
        {
            // Returns false before changing anything when the bundle, mesh or material is missing,
            // so the placeholder then stays fully visible.
            if (torch == null || !AvalorKitBundle.Available) return false;
            Mesh mesh = AvalorKitBundle.GetMesh("torch");
            if (mesh == null) return false;
            Material mat = AvalorKitBundle.GetMaterial("torch");
            if (mat == null) return false;

            // Hide the whole placeholder so it can't show through behind the authored asset.
            foreach (MeshRenderer old in torch.GetComponentsInChildren<MeshRenderer>(true))
                old.enabled = false;

            // The authored module's flame height relative to its own origin.
            float torchSkullCentre = 1.7099999f;

            float flameHeight = torchSkullCentre;
            // Only direct children are checked, but a whole child subtree holding a Light or
            // ParticleSystem is moved up to the flame height.
            foreach (Transform t in torch.transform)
                if (t.GetComponentInChildren<Light>(true) != null
                    || t.GetComponentInChildren<ParticleSystem>(true) != null)
                    t.localPosition = new Vector3(0f, flameHeight, 0f);

            // Scale from the mesh bounds along the module's longest axis.
            Bounds tb = mesh.bounds;
            // The longest bounds axis is taken as the torch's up direction, and the larger
            // remaining axis becomes its side.
            int tl = LongAxis(tb.size);
            OtherAxes(tl, tb.size, out int uAxis, out int wAxis);
            // LookRotation maps forward to the w axis and up to the long axis. Its inverse maps
            // the mesh's long axis onto local up and its w axis onto forward.
            Quaternion torchRot = Quaternion.Inverse(
                Quaternion.LookRotation(Axis(wAxis), Axis(tl)));
            // Uniform scale from the longest side only. Example: a mesh 3.8 units long gives 1.9 /
            // 3.8 = 0.5 on every axis.
            float tScale = TorchHeight / Mathf.Max(0.001f, tb.size[tl]);

            // The bounds centre is placed at y = 0.95, half of TorchHeight, so the fitted torch
            // spans y = 0 to 1.9 above the prefab origin.
            var go = new GameObject("AvalorAuthoredTorch");
            go.transform.SetParent(torch.transform, false);
            go.transform.localRotation = torchRot;
            go.transform.localScale = Vector3.one * tScale;
            // Offset by the rotated, scaled bounds centre so the visual stays anchored on the origin.
            go.transform.localPosition = new Vector3(0f, 0.95f, 0f) - torchRot * (tb.center * tScale);
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;

            if (MistsofAvalorPlugin.DebugLogging == null
                || MistsofAvalorPlugin.DebugLogging.Value)
                Jotunn.Logger.LogInfo(string.Format("[Avalor] authored torch fitted (mesh {0:F2} -> {1}m, flame at y={2:F2}).",
                    tb.size, TorchHeight, torchSkullCentre));
            return true;
        }

        /// <summary>
        /// Avalor_Mist: an ambient mist volume cloned from vanilla vfx_swamp_mist and tagged as an
        /// atmosphere prop.
        /// </summary>
        private static void CreateMistVolume()
        {
            try
            {
                // Mist cloned from the vanilla volume and tagged with AvalorAtmoProp, with no
                // other changes.
                GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(
                    "Avalor_Mist", "vfx_swamp_mist");
                if (prefab == null) return;
                prefab.AddComponent<AvalorAtmoProp>().Kind = AvalorAtmoKind.Mist;
                var nv = prefab.GetComponent<ZNetView>();
                if (nv != null) nv.m_persistent = true;
                PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError("Avalor: CreateMistVolume failed: " + ex);
            }
        }

        /// <summary>
        /// Glowing crypt torch. Clones the vanilla ground torch, strips it down to a static asset
        /// and re-dresses it as a green sconce.
        /// </summary>
        private static void CreateCryptTorch()
        {
            try
            {
                // Clones the blue ground torch, then strips it in a fixed order: wear and
                // fireplace first, then particles, then the light animators.
                GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(
                    "Avalor_CryptTorch", "piece_groundtorch_blue");
                if (prefab == null) return;

                // Static decor: no wear and no fuel/fire behaviour.
                var wnt0 = prefab.GetComponent<WearNTear>();
                if (wnt0 != null) UnityEngine.Object.DestroyImmediate(wnt0);
                var fp = prefab.GetComponent<Fireplace>();
                if (fp != null) UnityEngine.Object.DestroyImmediate(fp);
                // Renderers first: a ParticleSystem can't be destroyed while its renderer remains.
                foreach (ParticleSystemRenderer pr in prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    UnityEngine.Object.DestroyImmediate(pr);
                foreach (ParticleSystem ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
                    UnityEngine.Object.DestroyImmediate(ps);
                // Without LightFlicker/LightLod the lights just hold their authored state.
                foreach (LightFlicker lf in prefab.GetComponentsInChildren<LightFlicker>(true))
                    UnityEngine.Object.DestroyImmediate(lf);
                foreach (LightLod ll in prefab.GetComponentsInChildren<LightLod>(true))
                    UnityEngine.Object.DestroyImmediate(ll);

                // Re-colour and re-range the torch's lights green.
                foreach (Light l in prefab.GetComponentsInChildren<Light>(true))
                {
                    // The colour comes from AvalorCryptEnvZone's own AvalorGreen, not from this
                    // class's field. Shadows off, a 12 m range and intensity 1.6 apply to every
                    // light, including inactive ones.
                    l.shadows = LightShadows.None;
                    l.color = AvalorCryptEnvZone.AvalorGreen;
                    l.range = 12f;
                    l.intensity = 1.6f;
                    l.enabled = true;
                    // A light on a child object is forced active. The prefab root itself is never
                    // deactivated or reactivated here.
                    if (l.gameObject != prefab)
                        l.gameObject.SetActive(true);
                }

                // The result is not checked. Without the bundle's torch module, the stripped
                // vanilla torch stays as the visual.
                DressTorchWithAuthored(prefab);
                prefab.AddComponent<AvalorAtmoProp>().Kind = AvalorAtmoKind.Torch;

                var nv = prefab.GetComponent<ZNetView>();
                if (nv != null) nv.m_persistent = true;

                PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError("Avalor: CreateCryptTorch failed: " + ex);
            }
        }

        /// <summary>
        /// Crypt puddle: the vanilla TarLiquid visual flattened, with its Aoe damage removed.
        /// </summary>
        private static void CreatePuddle()
        {
            try
            {
                GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(
                    "Avalor_Puddle", "TarLiquid");
                if (prefab == null) return;
                // A puddle that hurts is a lie.
                foreach (Aoe aoe in prefab.GetComponentsInChildren<Aoe>(true))
                    if (aoe != null) UnityEngine.Object.DestroyImmediate(aoe);
                // The scale is set on the clone's root, so every child of the tar visual shrinks
                // with it.
                prefab.transform.localScale = new Vector3(0.12f, 0.35f, 0.12f);
                var nv = prefab.GetComponent<ZNetView>();
                if (nv != null) nv.m_persistent = true;
                PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError("Avalor: CreatePuddle failed: " + ex);
            }
        }

        /// <summary>
        /// Strips a decor prefab down to a static asset: gameplay components, the rigidbody,
        /// particles, lights and projectors are removed.
        /// </summary>
        private static void MakeStaticDecor(GameObject go)
        {
            // Marks the ZNetView persistent before anything is removed, so the decor is kept even
            // after it loses all gameplay components.
            if (go == null) return;

            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv != null) nv.m_persistent = true;

            // Strip the piece / pickable / damage machinery the bases carry.
            foreach (Component comp in go.GetComponentsInChildren<Component>(true))
            {
                // GetComponentsInChildren returns a fixed array, so destroying entries during the
                // loop does not disturb the iteration.
                if (comp is ItemDrop || comp is Piece || comp is Destructible
                    || comp is Pickable || comp is Floating || comp is CharacterDrop
                    || comp is HoverText || comp is EggHatch || comp is WearNTear
                    || comp is MineRock || comp is MineRock5)
                {
                    UnityEngine.Object.DestroyImmediate(comp);
                }
            }

            // Make the rigidbody inert, then remove it.
            Rigidbody rb = go.GetComponent<Rigidbody>();
            // Only a rigidbody on the root is handled. Rigidbodies on child objects are left in
            // place.
            if (rb != null)
            {
                rb.isKinematic = true;
                rb.useGravity = false;
                UnityEngine.Object.DestroyImmediate(rb);
            }

            // Particle renderers go before their systems, as in the crypt torch. Lights and
            // projectors are then removed, so clutter adds no light or decals.
            foreach (ParticleSystemRenderer psr in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
                if (psr != null) UnityEngine.Object.DestroyImmediate(psr);
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
                if (ps != null) UnityEngine.Object.DestroyImmediate(ps);
            foreach (Light lt in go.GetComponentsInChildren<Light>(true))
                if (lt != null) UnityEngine.Object.DestroyImmediate(lt);
            foreach (Projector pj in go.GetComponentsInChildren<Projector>(true))
                if (pj != null) UnityEngine.Object.DestroyImmediate(pj);
        }

        // ---------------- Maze tile building-piece builders ------------------

        /// <summary>
        /// Combines the source prefab's LOD0 visual at each transform under the composite and,
        /// when requested, adds a MeshCollider on the combined mesh.
        /// </summary>
        public static void CombineTileMeshes(GameObject sourcePrefab, GameObject compositeParent, List<Matrix4x4> transforms, bool copyColliders = false)
        {
            // No caller in this class passes copyColliders, so every composite built here gets a
            // render-only combined mesh and relies on its box collider, or on none.
            GameObject meshObj;
            Mesh combined = BuildCombined(sourcePrefab, compositeParent, transforms, out meshObj);
            if (combined == null) return;
            if (copyColliders && meshObj != null) meshObj.AddComponent<MeshCollider>().sharedMesh = combined;
        }

        /// <summary>
        /// Coroutine variant of CombineTileMeshes: the per-instance vertex transform runs on the
        /// thread pool, then the combined mesh, its renderer and a MeshCollider are built on the
        /// main thread and handed to onComplete (null, null when there is nothing to combine).
        /// </summary>
        public static IEnumerator CombineTileMeshesThreaded(GameObject sourcePrefab,
            GameObject compositeParent, List<Matrix4x4> transforms,
            Action<Mesh, MeshCollider> onComplete)
        {
            // Every early exit still invokes onComplete with (null, null), so callers waiting on
            // the callback always get one.
            if (transforms.Count == 0)
            {
                onComplete?.Invoke(null, null);
                yield break;
            }
            MeshFilter bestLod0 = FindLOD0(sourcePrefab);
            if (bestLod0 == null)
            {
                onComplete?.Invoke(null, null);
                yield break;
            }
            Mesh sourceMesh = bestLod0.sharedMesh;
            Material[] sourceMaterials = bestLod0.GetComponent<MeshRenderer>().sharedMaterials;
            // All mesh data is copied into plain arrays on the main thread. The worker thread
            // below touches only these arrays, never the Mesh itself.
            Vector3[] sVerts = sourceMesh.vertices;
            if (sVerts == null || sVerts.Length == 0)
            {
                onComplete?.Invoke(null, null);
                yield break;
            }
            var sNormals = sourceMesh.normals;
            var sTangents = sourceMesh.tangents;
            var sUV = sourceMesh.uv;
            int[] sTris = sourceMesh.triangles;
            Matrix4x4 localT = Matrix4x4.TRS(bestLod0.transform.localPosition,
                bestLod0.transform.localRotation, bestLod0.transform.localScale);

            int count = transforms.Count;
            var mats = new Matrix4x4[count];
            // Each instance matrix is premultiplied by the LOD child's local transform, so the
            // child's offset inside the source prefab is kept in every copy.
            for (int i = 0; i < count; i++) mats[i] = transforms[i] * localT;
            int sv = sVerts.Length, st = sTris.Length;
            // A channel is copied only when its length matches the vertex count. Otherwise it is
            // left null and recalculated after the mesh is built.
            bool hasNormals = sNormals != null && sNormals.Length == sv;
            bool hasTangents = sTangents != null && sTangents.Length == sv;
            bool hasUV = sUV != null && sUV.Length == sv;

            // The buffers hold one full copy per instance. Example: a 500-vertex source with nine
            // instances needs 4,500 vertices, which can exceed the 16-bit index limit and is why
            // the mesh uses UInt32 indices.
            var verts = new Vector3[sv * count];
            var normals = hasNormals ? new Vector3[sv * count] : null;
            var tangents = hasTangents ? new Vector4[sv * count] : null;
            var uvs = hasUV ? new Vector2[sv * count] : null;
            var tris = new int[st * count];

            bool done = false;
            // The worker sets done only after the loops finish, or after the catch. The coroutine
            // polls it once per frame and builds the mesh on the main thread afterwards.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    for (int i = 0; i < count; i++)
                    {
                        Matrix4x4 m = mats[i];
                        int vBase = i * sv;
                        for (int j = 0; j < sv; j++)
                        {
                            verts[vBase + j] = m.MultiplyPoint3x4(sVerts[j]);
                            if (hasNormals) normals[vBase + j] = m.MultiplyVector(sNormals[j]).normalized;
                            if (hasTangents)
                            {
                                Vector4 tg = sTangents[j];
                                Vector3 w = m.MultiplyVector(new Vector3(tg.x, tg.y, tg.z)).normalized;
                                tangents[vBase + j] = new Vector4(w.x, w.y, w.z, tg.w);
                            }
                            if (hasUV) uvs[vBase + j] = sUV[j];
                        }
                        int tBase = i * st;
                        // Indices are shifted by each copy's vertex base, so copy i points at its
                        // own block. Example: with 500 vertices per copy, index 7 in copy 2
                        // becomes 1,007.
                        for (int j = 0; j < st; j++) tris[tBase + j] = sTris[j] + vBase;
                    }
                }
                catch
                {
                    // Errors are swallowed; the mesh is built from whatever was written.
                }
                done = true;
            });

            while (!done) yield return null;

            var mesh = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(verts);
            if (normals != null) mesh.SetNormals(normals);
            if (tangents != null) mesh.SetTangents(tangents);
            if (uvs != null) mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            // Fallback for sources that serialize without normals/tangents.
            if (normals == null) mesh.RecalculateNormals();
            if (tangents == null) mesh.RecalculateTangents();
            mesh.RecalculateBounds();

            // The result goes on a new "_Combined" child with the source's layer and materials,
            // added under the composite without replacing anything already there.
            var go = new GameObject(sourcePrefab.name + "_Combined") { layer = sourcePrefab.layer };
            go.transform.SetParent(compositeParent.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = sourceMaterials;
            // The MeshCollider is added with no mesh assigned here. The new mesh and the collider
            // are both handed to onComplete.
            MeshCollider mc = go.AddComponent<MeshCollider>();
            onComplete?.Invoke(mesh, mc);
        }

        /// <summary>
        /// Picks the MeshFilter with the most vertices as the detailed level. Names containing
        /// "shadow" or "proxy", null meshes and filters without a renderer or materials are
        /// skipped. On a tie the first one found wins, and null comes back when nothing qualifies.
        /// </summary>
        private static MeshFilter FindLOD0(GameObject sourcePrefab)
        {
            MeshFilter bestLod0 = null;
            int bestLod0Verts = -1;
            foreach (MeshFilter mf in sourcePrefab.GetComponentsInChildren<MeshFilter>(true))
            {
                string n = mf.gameObject.name.ToLower();
                if (n.Contains("shadow") || n.Contains("proxy") || mf.sharedMesh == null) continue;
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                if (mr == null || mr.sharedMaterials.Length == 0) continue;
                int v = mf.sharedMesh.vertexCount;
                if (v > bestLod0Verts) { bestLod0 = mf; bestLod0Verts = v; }
            }
            return bestLod0;
        }

        /// <summary>Gathers the LOD0 mesh and combines it once per instance transform.</summary>
        private static Mesh BuildCombined(GameObject sourcePrefab, GameObject compositeParent, List<Matrix4x4> transforms, out GameObject meshObj)
        {
            meshObj = null;
            if (transforms.Count == 0) return null;

            MeshFilter bestLod0 = FindLOD0(sourcePrefab);
            if (bestLod0 == null) return null;

            Mesh sourceMesh = bestLod0.sharedMesh;
            Material[] sourceMaterials = bestLod0.GetComponent<MeshRenderer>().sharedMaterials;
            Matrix4x4 localT = Matrix4x4.TRS(bestLod0.transform.localPosition,
                bestLod0.transform.localRotation, bestLod0.transform.localScale);

            // Every CombineInstance shares the one source mesh and differs only in its matrix: the
            // instance placement times the LOD child's local transform.
            var combines = new List<CombineInstance>();
            foreach (Matrix4x4 worldPos in transforms)
            {
                var combine = new CombineInstance();
                combine.mesh = sourceMesh;
                combine.transform = worldPos * localT;
                combines.Add(combine);
            }

            var mesh = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            // Submeshes are merged into one and the instance matrices are applied. UInt32 indices
            // allow many copies of a dense mesh.
            mesh.CombineMeshes(combines.ToArray(), true, true);

            // Returns the mesh and hands back its new child through meshObj, so CombineTileMeshes
            // can attach a collider to the same object.
            meshObj = new GameObject(sourcePrefab.name + "_Combined");
            meshObj.layer = sourcePrefab.layer;
            meshObj.transform.SetParent(compositeParent.transform, false);
            meshObj.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = meshObj.AddComponent<MeshRenderer>();
            mr.sharedMaterials = sourceMaterials;
            return mesh;
        }

        // ---- material infusion on cloned prefabs -------------

        /// <summary>
        /// Swaps every material on every renderer under <paramref name="prefab"/> for the donor
        /// material taken from the vanilla blackmarble_2x2x1 piece.
        /// </summary>
        private static void InfuseCryptMaterial(GameObject prefab)
        {
            // The donor is looked up on every call, and only the first renderer's first material
            // is used. Without it the prefab keeps its vanilla materials and a warning is logged.
            if (prefab == null) return;
            Material donor = null;
            GameObject donorPrefab = PrefabManager.Instance.GetPrefab("blackmarble_2x2x1");
            if (donorPrefab != null)
            {
                MeshRenderer mr = donorPrefab.GetComponentInChildren<MeshRenderer>();
                if (mr != null) donor = mr.sharedMaterial;
            }
            if (donor == null) { Jotunn.Logger.LogWarning("Avalor: InfuseCryptMaterial could not find a donor material for " + prefab.name + " - it will keep its original vanilla appearance."); return; }

            foreach (MeshRenderer mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                // sharedMaterials returns an array copy, so the filled array must be assigned
                // back. Every slot gets the donor, and the slot count is kept.
                Material[] sm = mr.sharedMaterials;
                for (int i = 0; i < sm.Length; i++) sm[i] = donor;
                mr.sharedMaterials = sm;
            }
        }

        // ---- clone placement & scaling helpers ---------------
        private static float Sz(float v) { return Mathf.Max(0.001f, v); }

        /// <summary>
        /// Replaces the composite's children with the authored module, oriented so its detail face
        /// points along the tile's normal and scaled per axis. Walls ('W') get a two-sided baked
        /// mesh; floors ('F') and ceilings ('C') get a transformed child.
        /// </summary>
        private static void DressCompositeWithAuthored(GameObject composite, string moduleName, char kind)
        {
            // Nothing is changed unless the bundle, mesh and material are all present. Only then
            // are the existing children, such as the combined vanilla mesh, deleted.
            if (composite == null || !AvalorKitBundle.Available)
                return;

            Mesh mesh = AvalorKitBundle.GetMesh(moduleName);
            if (mesh == null) return;
            Material mat = AvalorKitBundle.GetMaterial(moduleName);
            if (mat == null) return;

            // Children are gathered into a list before destroying, because destroying while
            // enumerating the transform would skip entries.
            var old = new List<GameObject>();
            foreach (Transform child in composite.transform)
                old.Add(child.gameObject);
            foreach (GameObject go in old)
                UnityEngine.Object.DestroyImmediate(go);

            Bounds b = mesh.bounds;
            // The thinnest bounds axis is taken as the slab's normal. OtherAxes then gives the
            // wider of the two remaining axes as u (width) and the other as w (height).
            int ti = ThinAxis(b.size);
            OtherAxes(ti, b.size, out int uAxis, out int wAxis);
            // The normal points toward whichever side of the thin axis has more outward-facing
            // area, so the decorated face, not the back, is turned toward the tile's normal.
            Vector3 fromNormal = Axis(ti) * DetailSign(mesh, ti);
            Vector3 fromSide = Axis(uAxis);
            Vector3 toNormal, toSide;
            float wantWide, wantTall, wantThin;
            Vector3 localCentre;
            // The kinds differ in target normal, target size and centre. Walls are 6.9 x 4.3,
            // centred at y = 2 and z = 0.2. Floors are 6.4 square with the centre at -0.2, so the
            // top face is at y = 0. Ceilings are 6.4 square, centred at -0.56.
            if (kind == 'W')
            {
                toNormal = Vector3.forward; toSide = Vector3.right;
                wantWide = 6.9f; wantTall = 4.3f; wantThin = SLAB;
                localCentre = new Vector3(0f, STOREY * 0.5f, 0.2f);
            }
            else if (kind == 'C')
            {
                toNormal = Vector3.down; toSide = Vector3.right;
                wantWide = 6.4f; wantThin = SLAB;
                wantTall = wantWide;
                localCentre = new Vector3(0f, -0.56f, 0f);
            }
            else
            {
                toNormal = Vector3.up; toSide = Vector3.right;
                wantWide = 6.4f; wantThin = SLAB;
                wantTall = wantWide;
                localCentre = new Vector3(0f, -SLAB * 0.5f, 0f);
            }
            // The composed rotation takes fromNormal onto toNormal and fromSide onto toSide. It
            // undoes the mesh's own frame, then applies the target frame.
            Quaternion normalRot = Quaternion.LookRotation(toNormal, toSide) * Quaternion.Inverse(Quaternion.LookRotation(fromNormal, fromSide));
            Vector3 axisScale = Vector3.one;
            // Scale is indexed by the mesh's own axes because it applies before rotation. Example:
            // bounds 2 x 3 x 0.2 give thin = z, u = y and w = x. A wall then scales y by 6.9 / 3 =
            // 2.3, x by 4.3 / 2 = 2.15 and z by 0.4 / 0.2 = 2.
            axisScale[uAxis] = wantWide / Sz(b.size[uAxis]);
            axisScale[wAxis] = wantTall / Sz(b.size[wAxis]);
            axisScale[ti] = wantThin / Sz(b.size[ti]);
            // The scaled, rotated bounds centre is subtracted so the module's centre lands exactly
            // on localCentre.
            Vector3 localPos = localCentre - normalRot * Vector3.Scale(axisScale, b.center);

            Mesh visualMesh = mesh;
            if (kind == 'W')
            {
                // Bake the fitted module plus a copy turned 180° so both wall faces carry detail.
                Matrix4x4 front = Matrix4x4.TRS(localPos, normalRot, axisScale);
                // The back copy is the fitted front turned 180° about the composite's vertical
                // axis. The front, centred at z = 0.2 with 0.4 thickness, spans z = 0 to 0.4, and
                // the back mirrors it to -0.4 to 0, giving two detailed faces back to back.
                Matrix4x4 back = Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0f, 180f, 0f), Vector3.one) * front;
                visualMesh = new Mesh
                {
                    name = moduleName + "_twosided",
                    indexFormat = UnityEngine.Rendering.IndexFormat.UInt32
                };
                visualMesh.CombineMeshes(new[]
                {
                    new CombineInstance { mesh = mesh, transform = front },
                    new CombineInstance { mesh = mesh, transform = back }
                }, true, true);
                visualMesh.RecalculateBounds();
            }

            var vis = new GameObject(moduleName + "_LOD0");
            vis.transform.SetParent(composite.transform, false);
            // Walls already have their transform baked into the vertices, so their child keeps an
            // identity transform. Floors and ceilings carry the fit on the child transform
            // instead.
            if (kind != 'W')
            {
                vis.transform.localScale = axisScale;
                vis.transform.localRotation = normalRot;
                vis.transform.localPosition = localPos;
            }
            vis.AddComponent<MeshFilter>().sharedMesh = visualMesh;
            var mr2 = vis.AddComponent<MeshRenderer>();
            mr2.sharedMaterial = mat;
            vis.layer = composite.layer;

            // Unlike FitAuthoredVisual, this logs only when the config entry exists and is
            // switched on.
            if (MistsofAvalorPlugin.DebugLogging != null && MistsofAvalorPlugin.DebugLogging.Value)
            {
                Vector3 fit = kind == 'W' ? visualMesh.bounds.size : Vector3.Scale(axisScale, b.size);
                Jotunn.Logger.LogInfo(
                    string.Format("[Avalor] authored '{0}' -> {1} [{2}]: raw {3:F2} ", moduleName, composite.name, kind, b.size)
                    + string.Format("thinAxis={0} detail={1}{2} fit {3:F2}", "XYZ"[ti],
                        DetailSign(mesh, ti) > 0 ? "+" : "-", "XYZ"[ti], fit));
            }
        }

        // ---- twin-pillar overworld gateway dressing -------

        private static bool DressPortalWithAuthored(GameObject portal, float targetHeight)
        {
            // The prefers "portalpillar" and falls back to "portalArch", and returns false without
            // changes when neither mesh or its material is present.
            if (portal == null || !AvalorKitBundle.Available) return false;
            // 'portalpillar' is preferred, 'portalArch' is the fallback module name.
            string moduleName = AvalorKitBundle.GetMesh("portalpillar") != null
                ? "portalpillar" : "portalArch";
            Mesh mesh = AvalorKitBundle.GetMesh(moduleName);
            if (mesh == null) return false;
            Material mat = AvalorKitBundle.GetMaterial(moduleName);
            if (mat == null) return false;

            // Vanilla renderers are disabled, not removed. The portal_stone colliders stay unless
            // the caller strips them.
            foreach (MeshRenderer old in portal.GetComponentsInChildren<MeshRenderer>(true))
                old.enabled = false;

            Bounds b = mesh.bounds;
            // The longest bounds axis becomes the pillar's height. The flip rotation maps that
            // axis onto up and the w axis onto forward.
            int ti = LongAxis(b.size);
            OtherAxes(ti, b.size, out int uAxis, out int wAxis);
            Quaternion rot = Quaternion.LookRotation(Axis(wAxis), Axis(ti));
            Quaternion flip = Quaternion.LookRotation(Vector3.forward, Vector3.up)
                            * Quaternion.Inverse(rot);
            float overallYaw = 0f;
            // One uniform scale sets the pillar to targetHeight. halfActual is half the scaled
            // width along u, and adding it to half the gap puts each pillar's inner face at the
            // gap edge.
            float scale = targetHeight / Sz(b.size[ti]);
            float halfActual = b.size[uAxis] * scale * 0.5f;
            // Example: bounds 1 x 3.5 x 0.8 at a height of 7 give up = y, u = x and a scale of 2.
            // halfActual is then 1, so pillarOffset is 1.6 + 1 = 2.6: pillar centres at ±2.6 m and
            // inner faces 3.2 m apart.
            float pillarOffset = PortalGap * 0.5f + halfActual;
            for (int i = 0; i < 2; i++)
            {
                float sign = (i == 0 ? -1f : 1f);
                var pv = new GameObject(i == 0 ? "AvalorPillar_L" : "AvalorPillar_R");
                pv.transform.SetParent(portal.transform, false);
                pv.transform.localScale = new Vector3(scale, scale, scale);
                // The left pillar (sign -1) yaws +6° and the right -6°, so both turn in toward the
                // centre line. The toe-in is applied after the flip.
                Quaternion pRot = Quaternion.Euler(0f, overallYaw - sign * PortalToeIn, 0f) * flip;
                pv.transform.localRotation = pRot;
                Vector3 verticalOffset = pRot * Vector3.Scale((Vector3.one * scale), b.center);
                // Pillar bounds centre lands at half the target height, offset sideways from the centre line.
                pv.transform.localPosition = new Vector3(
                    sign * pillarOffset - verticalOffset.x,
                    targetHeight * 0.5f - verticalOffset.y,
                    -verticalOffset.z);
                var pf = pv.AddComponent<MeshFilter>();
                pf.sharedMesh = mesh;
                var pr2 = pv.AddComponent<MeshRenderer>();
                pr2.sharedMaterial = mat;
                pv.layer = portal.layer;

                // One box collider per pillar, centred on it.
                var box = portal.AddComponent<BoxCollider>();
                // Each box is 85% of the pillar's width and 70% of its depth at full height. The
                // boxes sit on the portal root and do not turn with the toe-in.
                box.size = new Vector3(b.size[uAxis] * scale * 0.85f, targetHeight, b.size[wAxis] * scale * 0.7f);
                box.center = new Vector3(sign * pillarOffset, targetHeight * 0.5f, 0f);
            }
            if (MistsofAvalorPlugin.DebugLogging != null && MistsofAvalorPlugin.DebugLogging.Value)
                Jotunn.Logger.LogInfo(
                    string.Format("[Avalor] authored '{0}' -> twin-pillar gateway: raw {1:F2} ", moduleName, b.size)
                    + string.Format("(up={0} face={1}) scale {2:F2}, pillar {3:F2}w x ",
                        "XYZ"[ti], "XYZ"[uAxis], scale, b.size[uAxis] * scale)
                    + string.Format("{0:F2}h, gap {1:F2}, span {2:F2}m", targetHeight, PortalGap, 2f * pillarOffset));
            return true;
        }

        /// <summary>
        /// Adds the portal's green glow light, an approach trigger, the rune VFX, and tints the
        /// existing portal effects.
        /// </summary>
        private static void AddPortalPresence(GameObject portal, float targetHeight)
        {
            // A point light at half the portal height with a 26 m range. AvalorPortalGlow is
            // attached to this same object.
            var glowGo = new GameObject("AvalorPortalGlow");
            glowGo.transform.SetParent(portal.transform, false);
            glowGo.transform.localPosition = new Vector3(0f, targetHeight * 0.5f, 0f);
            var glow = glowGo.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = AvalorGreen;
            glow.range = 26f;
            glow.intensity = 2.4f;
            glow.shadows = LightShadows.None;
            glowGo.AddComponent<AvalorPortalGlow>();

            var zoneGo = new GameObject("AvalorPortalApproach");
            zoneGo.transform.SetParent(portal.transform, false);
            zoneGo.transform.localPosition = new Vector3(0f, targetHeight * 0.35f, 0f);
            zoneGo.layer = portal.layer;
            // For a height of 7 the trigger is centred at 2.45 m and is 4.9 m tall, so it spans
            // the ground up to 4.9 m. The 0.35 centre against the 0.7 height always puts its
            // bottom at y = 0.
            var zone = zoneGo.AddComponent<BoxCollider>();
            zone.isTrigger = true;
            zone.size = new Vector3(PortalGap * 0.9f, targetHeight * 0.7f, 3f);
            zoneGo.AddComponent<AvalorPortalWalkTrigger>();

            // The rune VFX gets the gate's colour, the fixed pillar gap and the height used for
            // this portal.
            var rune = portal.AddComponent<AvalorPortalRuneVFX>();
            rune.Colour = AvalorGreen;
            rune.GateWidth = PortalGap;
            rune.GateHeight = targetHeight;

            // Tinting runs last, so it also reaches the glow light just added, which is skipped by
            // name.
            TintPortalVfx(portal, targetHeight);
        }

        /// <summary>
        /// Recolours the clone's lights and particle systems green, rescales and repositions the
        /// particles, and replaces an enabled colour-over-lifetime with a white fade-out.
        /// </summary>
        private static void TintPortalVfx(GameObject portal, float targetHeight)
        {
            // Every other light, including inactive ones, is recoloured to the portal green.
            foreach (Light l in portal.GetComponentsInChildren<Light>(true))
                if (l.gameObject.name != "AvalorPortalGlow")
                    l.color = AvalorGreen;
            foreach (ParticleSystem ps in portal.GetComponentsInChildren<ParticleSystem>(true))
            {
                // With Hierarchy scaling, the 2.2 transform scale enlarges the emission shape and
                // particle size. Every system is moved to 35% of the portal height.
                ps.transform.localScale = Vector3.one * 2.2f;
                ps.transform.localPosition = new Vector3(0f, targetHeight * 0.35f, 0f);
                // The module accessors are struct handles. Setting properties on these copies
                // writes straight through to the particle system.
                var mm = ps.main;
                mm.scalingMode = ParticleSystemScalingMode.Hierarchy;
                mm.startColor = new ParticleSystem.MinMaxGradient(AvalorGreen);
                var col = ps.colorOverLifetime;
                // The colour-over-lifetime gradient is only replaced where it was already enabled.
                // White multiplies the green start colour unchanged while alpha fades from 1 to 0.
                if (col.enabled)
                {
                    Gradient g = new Gradient();
                    g.SetKeys(
                        new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                        new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
                    col.color = new ParticleSystem.MinMaxGradient(g);
                }
            }
        }

        /// <summary>
        /// Variant composite wall: same collider and combined wall tiles as Avalor_CompositeWall,
        /// dressed with the given authored module.
        /// </summary>
        private static void CreateWallVariant(string prefabName, string moduleName, GameObject wallPrefab)
        {
            // Builds the same shell, 6 x 4 x 0.5 box and twelve combined wall copies as the main
            // composite wall. Here the variable named layer is the vertical offset of each row.
            GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab(prefabName, true);
            if (prefab == null) return;
            UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MeshRenderer>());
            UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MeshFilter>());
            prefab.layer = 10; // piece
            var nv = prefab.GetComponent<ZNetView>();
            if (nv != null) nv.m_persistent = true;
            BoxCollider col = prefab.AddComponent<BoxCollider>();
            col.size = new Vector3(CELL, STOREY, 0.5f);
            col.center = new Vector3(0f, STOREY * 0.5f, 0f);

            if (wallPrefab != null)
            {
                var transforms = new List<Matrix4x4>();
                for (float x = -2f; x <= 2f; x += 2f)
                    for (float layer = 0f; layer <= 3f; layer += 1f)
                        transforms.Add(Matrix4x4.TRS(new Vector3(x, layer, 0f), Quaternion.identity, Vector3.one));
                CombineTileMeshes(wallPrefab, prefab, transforms);
            }
            // When the module is missing from the bundle, the variant keeps the combined vanilla
            // wall and looks like the plain composite.
            DressCompositeWithAuthored(prefab, moduleName, 'W');

            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
        }

        /// <summary>
        /// Variant composite floor: same collider and combined floor tiles as
        /// Avalor_CompositeFloor, dressed with the given authored module.
        /// </summary>
        private static void CreateFloorVariant(string prefabName, string moduleName, GameObject floorPrefab)
        {
            // Builds the same shell, 6 x 0.5 x 6 box and nine combined floor copies as the main
            // composite floor, then dresses the result with the given floor module.
            GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab(prefabName, true);
            if (prefab == null) return;
            UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MeshRenderer>());
            UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MeshFilter>());
            prefab.layer = 10; // piece
            var nv = prefab.GetComponent<ZNetView>();
            if (nv != null) nv.m_persistent = true;
            BoxCollider col = prefab.AddComponent<BoxCollider>();
            col.size = new Vector3(CELL, 0.5f, CELL);
            col.center = new Vector3(0f, 0.25f, 0f);

            if (floorPrefab != null)
            {
                var transforms = new List<Matrix4x4>();
                for (float x = -2f; x <= 2f; x += 2f)
                    for (float z = -2f; z <= 2f; z += 2f)
                        transforms.Add(Matrix4x4.TRS(new Vector3(x, 0f, z), Quaternion.identity, Vector3.one));
                CombineTileMeshes(floorPrefab, prefab, transforms);
            }
            DressCompositeWithAuthored(prefab, moduleName, 'F');

            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
        }

        // ---- axis helpers ---------------

        private static Vector3 Axis(int i)
        {
            // Maps an axis index to its unit vector. Any index other than 0 or 1 returns forward.
            switch (i)
            {
                case 0: return Vector3.right;
                case 1: return Vector3.up;
                default: return Vector3.forward;
            }
        }

        /// <summary>
        /// Ties favour x, then y. Example: a slab sized (6, 0.4, 6) returns 1.
        /// </summary>
        private static int ThinAxis(Vector3 s)
        {
            if (s.x <= s.y && s.x <= s.z) return 0;
            return s.y <= s.z ? 1 : 2;
        }

        /// <summary>
        /// Ties favour x, then y. Example: (1, 3.5, 0.8) returns 1.
        /// </summary>
        private static int LongAxis(Vector3 s)
        {
            if (s.x >= s.y && s.x >= s.z) return 0;
            return s.y >= s.z ? 1 : 2;
        }

        /// <summary>The two axes other than ni, the larger one first.</summary>
        private static void OtherAxes(int ni, Vector3 s, out int ui, out int wi)
        {
            // The remaining two axes are taken in cyclic order and swapped when the second is
            // larger. Example: ni = 1 gives z then x, and sizes (1, 3.5, 0.8) swap them to x then
            // z. Equal sizes keep the cyclic order.
            int first = (ni + 1) % 3;
            int second = (ni + 2) % 3;
            if (s[first] >= s[second])
            {
                ui = first;
                wi = second;
                return;
            }
            ui = second;
            wi = first;
        }

        /// <summary>
        /// Which side of the given axis carries the mesh's detail: compares the triangle area
        /// facing +axis with the area facing -axis. Cached per mesh and axis; +1 on failure.
        /// </summary>
        private static int DetailSign(Mesh mesh, int axis)
        {
            // The axis is 0 to 2, so multiplying the instance ID by 4 keeps the three keys for one
            // mesh distinct. The cache is static and is never cleared.
            int key = mesh.GetInstanceID() * 4 + axis;
            if (_detailSign.TryGetValue(key, out int cached))
                return cached;

            // Defaults to +1, and that value is cached even when measuring throws, so the failure
            // is logged only once per mesh and axis.
            int sign = 1;
            try
            {
                Vector3[] verts = mesh.vertices;
                int[] tris = mesh.triangles;
                Vector3 dir = Axis(axis);
                double positiveArea = 0d;
                double negativeArea = 0d;
                // The loop stops before a partial trailing triple, so a triangle list whose length
                // is not a multiple of three is read safely.
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    // The edge cross product's length is twice the triangle's area, and its
                    // direction is the face normal. Degenerate triangles are skipped on the next
                    // check.
                    Vector3 cross = Vector3.Cross(verts[tris[t + 1]] - verts[tris[t]], verts[tris[t + 2]] - verts[tris[t]]);
                    float area = cross.magnitude * 0.5f;
                    if (area <= 0f) continue;
                    // Only faces within about 66° of the axis count (a dot product above 0.4).
                    // Side faces add to neither total.
                    float facing = Vector3.Dot(cross.normalized, dir);
                    if (facing > 0.4f) positiveArea += area;
                    else if (facing < -0.4f) negativeArea += area;
                }
                // A strict comparison: a symmetric slab with equal front and back area, such as 6
                // m² each way, keeps +1.
                if (negativeArea > positiveArea) sign = -1;
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("[Avalor] could not measure detail face of '" + mesh.name + "' - assuming +axis. " + ex.Message);
            }
            _detailSign[key] = sign;
            return sign;
        }

        /// <summary>
        /// Once vanilla locations are available, attaches the portal spawner to the StartTemple
        /// location prefab (if the overworld portal was registered), then unsubscribes.
        /// </summary>
        private static void RegisterLocations()
        {
            // The spawner is attached only when the overworld portal prefab was actually
            // registered and the StartTemple location prefab exists.
            if (PrefabManager.Instance.GetPrefab("Avalor_OverworldPortal") != null)
            {
                GameObject startTemple = PrefabManager.Instance.GetPrefab("StartTemple");
                if (startTemple != null)
                    startTemple.AddComponent<AvalorPortalSpawner>();
            }
            // Unsubscribes even when nothing was attached, so this runs at most once per Init.
            ZoneManager.OnVanillaLocationsAvailable -= RegisterLocations;
        }
    }
}

/*
 * Builds the crypt's prefabs with Jotunn once the vanilla prefabs exist. It clones vanilla pieces
 * and strips their interactive or destructible components, repaints some with a donor material,
 * and merges copies of vanilla tile meshes into composite walls, floors, stairs and ceilings. When
 * the authored asset bundle has a matching module, that module replaces the merged tiles.
 * ClonePrefabs runs every builder in a fixed order, and some later steps look up prefabs
 * registered by earlier ones: the vault chest needs Avalor_Chest, and RegisterLocations needs
 * Avalor_OverworldPortal. Both event handlers unsubscribe themselves after one run.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;

namespace MistsofAvalor;

/// <summary>
/// Registers every crypt prefab (structure tiles, gates, traps, chests, portals, props)
/// once the vanilla prefabs are available, and hooks the portal spawner onto the
/// start temple once the vanilla locations are available.
/// </summary>
public class AvalorAssetManager
{
    /// <summary>
    /// The authored torch mesh is scaled so its long axis is this many metres tall. TorchSkullAt is
    /// the fraction of that height where light and particle children are placed, so 1.9 × 0.9 puts
    /// the flame at y = 1.71.
    /// </summary>
    private const float TorchHeight = 1.9f;
    private const float TorchSkullAt = 0.9f;
    private const float CELL = 6f;
    private const float STOREY = 4f;
    private const float SLAB = 0.4f;
    private const float WALL_HALF = 0.4f;
    private const float SEAM = 0.4f;
    private const float WALL_OVERHANG = 0.90000004f;
    private const float WALL_BLEED = 0.3f;
    /// <summary>
    /// Portal gateway sizing. PortalHeight is the pillar height when authored pillars are used.
    /// PortalGap is the clear width between the two pillars, and it also sizes the walk-in trigger
    /// and the rune VFX. PortalToeIn is the angle in degrees that each pillar is turned inward
    /// about Y.
    /// </summary>
    private const float PortalHeight = 7f;
    private const float PortalGap = 3.2f;
    private const float PortalToeIn = 6f;

    /// <summary>
    /// Shared tint for the portal glow, the portal lights, the particle start colour and the rune
    /// VFX. The crypt torch takes its colour from AvalorCryptEnvZone.AvalorGreen instead.
    /// </summary>
    public static readonly Color AvalorGreen = new Color(0.3f, 1f, 0.55f);
    /// <summary>
    /// Cache for DetailSign, keyed by mesh instance id × 4 + axis index (0 to 2). Each mesh and
    /// axis pair is measured once per session and reused when several prefabs are dressed with the
    /// same module.
    /// </summary>
    private static readonly Dictionary<int, int> _detailSign = new Dictionary<int, int>();

    /// <summary>
    /// Call once, early, so both handlers are attached before Jotunn raises the events.
    /// RegisterLocations expects ClonePrefabs to have registered the overworld portal already.
    /// </summary>
    public static void Init()
    {
        PrefabManager.OnVanillaPrefabsAvailable += ClonePrefabs;
        ZoneManager.OnVanillaLocationsAvailable += RegisterLocations;
    }

    /// <summary>
    /// Handler for the vanilla-prefab event, run once. It builds the raw vanilla-tile clones first
    /// because the composite and variant builders merge copies of their meshes. Each composite is
    /// an empty prefab stripped to a layer-10, persistent network object with a hand-sized
    /// BoxCollider. Merged tile meshes are then added as children, and DressCompositeWithAuthored
    /// may replace those children with an authored module.
    /// </summary>
    private static void ClonePrefabs()
    {
        // The bundle loads before any Dress or Fit helper runs. Those helpers check
        // AvalorKitBundle.Available and fall back to the vanilla look when it is false.
        AvalorKitBundle.Load();

        // ---- Wall ----
        GameObject wallObj = PrefabManager.Instance.CreateClonedPrefab("Avalor_Wall", "stone_wall_2x1");
        if (wallObj != null)
        {
            InfuseCryptMaterial(wallObj);
        }
        PrefabManager.Instance.AddPrefab(new CustomPrefab(wallObj, false));

        // ---- Floor ----
        GameObject floorObj = PrefabManager.Instance.CreateClonedPrefab("Avalor_Floor", "stone_floor_2x2");
        if (floorObj != null)
        {
            InfuseCryptMaterial(floorObj);
        }
        PrefabManager.Instance.AddPrefab(new CustomPrefab(floorObj, false));

        // ---- Stair ----
        GameObject stairObj = PrefabManager.Instance.CreateClonedPrefab("Avalor_Stair", "wood_stair");
        if (stairObj != null)
        {
            InfuseCryptMaterial(stairObj);
        }
        PrefabManager.Instance.AddPrefab(new CustomPrefab(stairObj, false));

        // ---- Mega Floor ----
        // Plain 30 x 30 m ground: emptied prefab with only its own box collider.
        GameObject megaFloor = PrefabManager.Instance.CreateEmptyPrefab("Avalor_MegaFloor", true);
        // Removes the empty prefab's default mesh parts so only the collider added below remains.
        // The same three removals recur for every composite in this method.
        UnityEngine.Object.DestroyImmediate(megaFloor.GetComponent<MeshRenderer>());
        UnityEngine.Object.DestroyImmediate(megaFloor.GetComponent<MeshFilter>());
        StripColliders(megaFloor);
        // Layer 10 and a persistent ZNetView are set on every composite. Persistence keeps the
        // placed instances saved with the world.
        megaFloor.layer = 10;
        megaFloor.GetComponent<ZNetView>().m_persistent = true;
        BoxCollider megaCol = megaFloor.AddComponent<BoxCollider>();
        // A 30 × 0.5 × 30 m box centred 0.25 m down, so its top face sits exactly at the prefab
        // origin (y = 0).
        megaCol.size = new Vector3(30f, 0.5f, 30f);
        megaCol.center = new Vector3(0f, -0.25f, 0f);
        PrefabManager.Instance.AddPrefab(new CustomPrefab(megaFloor, false));

        // ---- Composite Wall: 3 x 4 vanilla wall tiles in one combined mesh, 6 x 4 m ----
        GameObject composite = PrefabManager.Instance.CreateEmptyPrefab("Avalor_CompositeWall", true);
        UnityEngine.Object.DestroyImmediate(composite.GetComponent<MeshRenderer>());
        UnityEngine.Object.DestroyImmediate(composite.GetComponent<MeshFilter>());
        composite.layer = 10;
        composite.GetComponent<ZNetView>().m_persistent = true;
        // Collider for the 6 m wide, 4 m tall wall. Centred at y = 2, it spans y 0 to 4 and z
        // −0.25 to 0.25. It stays on the prefab root, so it survives when
        // DressCompositeWithAuthored replaces the children.
        BoxCollider compBox = composite.AddComponent<BoxCollider>();
        compBox.size = new Vector3(6f, 4f, 0.5f);
        compBox.center = new Vector3(0f, 2f, 0f);

        // Without the cloned wall, the composite gets no merged tiles. If the bundle has wallA it
        // is still dressed; otherwise it is only a collider.
        if (wallObj != null)
        {
            List<Matrix4x4> wallTransforms = new List<Matrix4x4>();
            // x takes −2, 0 and 2, and y takes 0, 1, 2 and 3. That makes 12 copies of the vanilla
            // tile, 6 m wide and stacked 4 m high. The 2 m and 1 m steps match the vanilla tile's
            // footprint.
            for (float x = -2f; x <= 2f; x += 2f)
            {
                for (float y = 0f; y <= 3f; y += 1f)
                {
                    wallTransforms.Add(Matrix4x4.TRS(new Vector3(x, y, 0f), Quaternion.identity, Vector3.one));
                }
            }
            CombineTileMeshes(wallObj, composite, wallTransforms, false);
        }

        // With the bundle present, this destroys the 12 merged tiles just added and puts the
        // authored two-sided wall in their place. Without it, the merged tiles stay as the visible
        // wall.
        DressCompositeWithAuthored(composite, "wallA", 'W');
        PrefabManager.Instance.AddPrefab(new CustomPrefab(composite, false));

        // Wall variants: the same composite dressed with the other authored wall modules.
        CreateWallVariant("Avalor_CompositeWallB", "wallB", wallObj);
        CreateWallVariant("Avalor_CompositeWallC", "wallC", wallObj);

        // ---- Composite Stair: sloped tiles 0..4 m + floor tiles along the far edges of the top ----
        GameObject compStair = PrefabManager.Instance.CreateEmptyPrefab("Avalor_CompositeStair", true);
        UnityEngine.Object.DestroyImmediate(compStair.GetComponent<MeshRenderer>());
        UnityEngine.Object.DestroyImmediate(compStair.GetComponent<MeshFilter>());
        compStair.layer = 10;
        compStair.GetComponent<ZNetView>().m_persistent = true;

        if (stairObj != null && floorObj != null)
        {
            // Four stair copies in two columns at x = 0 and x = 2. The second copy in each column
            // is raised 2 m and moved 2 m forward to continue the slope up to 4 m.
            List<Matrix4x4> slopeTransforms = new List<Matrix4x4>
            {
                Matrix4x4.TRS(new Vector3(0f, 0f, 0f), Quaternion.identity, Vector3.one),
                Matrix4x4.TRS(new Vector3(0f, 2f, 2f), Quaternion.identity, Vector3.one),
                Matrix4x4.TRS(new Vector3(2f, 0f, 0f), Quaternion.identity, Vector3.one),
                Matrix4x4.TRS(new Vector3(2f, 2f, 2f), Quaternion.identity, Vector3.one),
            };
            CombineTileMeshes(stairObj, compStair, slopeTransforms, false);

            // x and z each step through 0, 2 and 4, but only tiles on the x = 4 or z = 4 edge are
            // kept. That gives five tiles at height 4: (0,4), (2,4), (4,0), (4,2) and (4,4).
            List<Matrix4x4> topTransforms = new List<Matrix4x4>();
            for (float x = 0f; x <= 4f; x += 2f)
            {
                for (float z = 0f; z <= 4f; z += 2f)
                {
                    // only the tiles on the x = 4 or z = 4 edge
                    if (x < 4f && z < 4f) continue;
                    topTransforms.Add(Matrix4x4.TRS(new Vector3(x, 4f, z), Quaternion.identity, Vector3.one));
                }
            }
            // The floor copies merge into a second child mesh under the same stair prefab. No
            // collider is added to this prefab.
            CombineTileMeshes(floorObj, compStair, topTransforms, false);
        }

        PrefabManager.Instance.AddPrefab(new CustomPrefab(compStair, false));

        // ---- Invisible Maze Chunk Anchor ----
        // AvalorMazeChunkRenderer builds the chunk's modules from this anchor.
        GameObject mazeChunk = PrefabManager.Instance.CreateEmptyPrefab("Avalor_MazeChunk", true);
        UnityEngine.Object.DestroyImmediate(mazeChunk.GetComponent<MeshRenderer>());
        UnityEngine.Object.DestroyImmediate(mazeChunk.GetComponent<MeshFilter>());
        StripColliders(mazeChunk);
        mazeChunk.layer = 10;
        mazeChunk.GetComponent<ZNetView>().m_persistent = true;
        // The anchor has no mesh or collider of its own. Placed instances get their geometry from
        // AvalorMazeChunkRenderer at runtime.
        mazeChunk.AddComponent<AvalorMazeChunkRenderer>();
        PrefabManager.Instance.AddPrefab(new CustomPrefab(mazeChunk, false));

        // ---- Composite Floor: 3x3 floor tiles, 6 x 6 m ----
        GameObject compFloor = PrefabManager.Instance.CreateEmptyPrefab("Avalor_CompositeFloor", true);
        UnityEngine.Object.DestroyImmediate(compFloor.GetComponent<MeshRenderer>());
        UnityEngine.Object.DestroyImmediate(compFloor.GetComponent<MeshFilter>());
        compFloor.layer = 10;
        compFloor.GetComponent<ZNetView>().m_persistent = true;
        // A 6 × 0.5 × 6 m box centred 0.25 m up, so it spans y 0 to 0.5 above the prefab origin.
        BoxCollider compFloorCol = compFloor.AddComponent<BoxCollider>();
        compFloorCol.size = new Vector3(6f, 0.5f, 6f);
        compFloorCol.center = new Vector3(0f, 0.25f, 0f);

        if (floorObj != null)
        {
            // x and z each take −2, 0 and 2, giving a 3 × 3 grid of 2 m floor tiles covering 6 × 6
            // m centred on the origin.
            List<Matrix4x4> floorTransforms = new List<Matrix4x4>();
            for (float x = -2f; x <= 2f; x += 2f)
            {
                for (float z = -2f; z <= 2f; z += 2f)
                {
                    floorTransforms.Add(Matrix4x4.TRS(new Vector3(x, 0f, z), Quaternion.identity, Vector3.one));
                }
            }
            CombineTileMeshes(floorObj, compFloor, floorTransforms, false);
        }

        // An authored floorA replaces the nine merged tiles when the bundle provides it. Its 'F'
        // placement puts the slab's top surface at y = 0.
        DressCompositeWithAuthored(compFloor, "floorA", 'F');
        PrefabManager.Instance.AddPrefab(new CustomPrefab(compFloor, false));

        // Floor variants repeat this build with other authored floor modules and the same 6 × 6 m
        // collider.
        CreateFloorVariant("Avalor_CompositeFloorB", "floorB", floorObj);
        CreateFloorVariant("Avalor_CompositeFloorC", "floorC", floorObj);

        // ---- Composite Ceiling: 3x3 floor tiles 0.5 m below origin, no collider ----
        GameObject compCeiling = PrefabManager.Instance.CreateEmptyPrefab("Avalor_CompositeCeiling", true);
        UnityEngine.Object.DestroyImmediate(compCeiling.GetComponent<MeshRenderer>());
        UnityEngine.Object.DestroyImmediate(compCeiling.GetComponent<MeshFilter>());
        // The ceiling has no collider at all, so nothing stands on or collides with it. It is a
        // visual layer only.
        StripColliders(compCeiling);
        compCeiling.layer = 10;
        compCeiling.GetComponent<ZNetView>().m_persistent = true;

        if (floorObj != null)
        {
            List<Matrix4x4> ceilingTransforms = new List<Matrix4x4>();
            for (float x = -2f; x <= 2f; x += 2f)
            {
                for (float z = -2f; z <= 2f; z += 2f)
                {
                    // The same 3 × 3 grid as the floor, but 0.5 m below the origin, so a ceiling
                    // placed at a storey's top hangs under that height.
                    ceilingTransforms.Add(Matrix4x4.TRS(new Vector3(x, -0.5f, z), Quaternion.identity, Vector3.one));
                }
            }
            CombineTileMeshes(floorObj, compCeiling, ceilingTransforms, false);
        }
        // Uses the ceilingA module when the bundle has it, otherwise floorA. Either way the 'C'
        // kind turns the detail face downward.
        DressCompositeWithAuthored(compCeiling, AvalorKitBundle.GetMesh("ceilingA") != null ? "ceilingA" : "floorA", 'C');
        PrefabManager.Instance.AddPrefab(new CustomPrefab(compCeiling, false));

        // ---- Avalor Crypt Key ----
        GameObject keyObj = PrefabManager.Instance.CreateClonedPrefab("Avalor_Key", "CryptKey");
        if (keyObj != null)
        {
            ItemDrop keyDrop = keyObj.GetComponent<ItemDrop>();
            if (keyDrop != null)
            {
                // These changes go on the clone's shared item data, so the original CryptKey keeps
                // its own name and stack size.
                keyDrop.m_itemData.m_shared.m_name = "Avalor Crypt Key";
                keyDrop.m_itemData.m_shared.m_description = "Unlocks the vault gates in the Mists of Avalor.";
                keyDrop.m_itemData.m_shared.m_maxStackSize = 20;
                // Pointing the drop prefab at the clone makes a dropped key spawn as Avalor_Key
                // rather than as the vanilla key.
                keyDrop.m_itemData.m_dropPrefab = keyObj; // 3D world form == the clone itself
            }
            ItemManager.Instance.AddItem(new CustomItem(keyObj, false));
        }

        // ---- Avalor Gate ----
        // Cloned from iron_grate with its Door and WearNTear removed; AvalorGate drives it.
        GameObject gateObj = PrefabManager.Instance.CreateClonedPrefab("Avalor_Gate", "iron_grate");
        if (gateObj != null)
        {
            Door door = gateObj.GetComponent<Door>();
            if (door != null)
            {
                UnityEngine.Object.DestroyImmediate(door);
            }
            WearNTear wnt = gateObj.GetComponent<WearNTear>();
            if (wnt != null)
            {
                UnityEngine.Object.DestroyImmediate(wnt);
            }

            // The Door and WearNTear components are removed first, so AvalorGate is the only
            // script that controls the grate's opening.
            gateObj.AddComponent<AvalorGate>();
            // Scales the vanilla grate by 3 along x and 2 along y so it fills a wider, taller
            // opening. Depth stays unchanged.
            gateObj.transform.localScale = new Vector3(3f, 2f, 1f);
            InfuseCryptMaterial(gateObj);

            ZNetView zv = gateObj.GetComponent<ZNetView>();
            if (zv != null)
            {
                zv.m_persistent = true;
            }

            PrefabManager.Instance.AddPrefab(new CustomPrefab(gateObj, false));
        }

        // ---- Avalor Chest ----
        // Cloned from piece_chest_wood, made indestructible and given the crypt material.
        GameObject chestObj = PrefabManager.Instance.CreateClonedPrefab("Avalor_Chest", "piece_chest_wood");
        if (chestObj != null)
        {
            MakeIndestructibleContainer(chestObj);
            InfuseCryptMaterial(chestObj);
        }
        PrefabManager.Instance.AddPrefab(new CustomPrefab(chestObj, false));

        // ---- Avalor Spike Trap ----
        GameObject spikeObj = PrefabManager.Instance.CreateClonedPrefab("Avalor_SpikeTrap", "piece_sharpstakes");
        if (spikeObj != null)
        {
            WearNTear wnt = spikeObj.GetComponent<WearNTear>();
            if (wnt != null)
            {
                UnityEngine.Object.DestroyImmediate(wnt);
            }

            // The trap reuses the prefab's BoxCollider if it has one, or adds one. Either way it
            // becomes a trigger volume, so players pass through it and set off the plate.
            BoxCollider sc = spikeObj.GetComponent<BoxCollider>();
            if (sc == null) sc = spikeObj.AddComponent<BoxCollider>();
            sc.isTrigger = true;
            // A 4 × 7 × 4 m trigger centred 3.5 m up covers y 0 to 7 above the trap's origin.
            sc.size = new Vector3(4f, 7f, 4f);
            sc.center = new Vector3(0f, 3.5f, 0f);
            // The plate is told its own prefab as SpikePrefab, so it is handed the spike object it
            // should spawn.
            AvalorPressurePlate plate = spikeObj.AddComponent<AvalorPressurePlate>();
            plate.SpikePrefab = spikeObj;
            spikeObj.AddComponent<AvalorSpikeAnim>();

            InfuseCryptMaterial(spikeObj);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(spikeObj, false));
        }

        // ---- Avalor Poison Trap ----
        GameObject poisonObj = PrefabManager.Instance.CreateClonedPrefab("Avalor_PoisonTrap", "piece_chest_wood");
        if (poisonObj != null)
        {
            WearNTear wnt = poisonObj.GetComponent<WearNTear>();
            if (wnt != null)
            {
                UnityEngine.Object.DestroyImmediate(wnt);
            }
            // Piece and Container are removed so the chest-shaped poison trap cannot be built,
            // deconstructed or opened. It keeps only the chest's look and the trigger below.
            Piece piece = poisonObj.GetComponent<Piece>();
            if (piece != null)
            {
                UnityEngine.Object.DestroyImmediate(piece);
            }
            Container cont = poisonObj.GetComponent<Container>();
            if (cont != null)
            {
                UnityEngine.Object.DestroyImmediate(cont);
            }

            // Same 4 × 7 × 4 m trigger as the spike trap. IsPoison switches the shared plate
            // script to its poison behaviour.
            BoxCollider pc = poisonObj.GetComponent<BoxCollider>();
            if (pc == null) pc = poisonObj.AddComponent<BoxCollider>();
            pc.isTrigger = true;
            pc.size = new Vector3(4f, 7f, 4f);
            pc.center = new Vector3(0f, 3.5f, 0f);
            // Unlike the spike trap, no SpikePrefab is set here; the poison plate is only flagged
            // with IsPoison.
            AvalorPressurePlate plate = poisonObj.AddComponent<AvalorPressurePlate>();
            plate.IsPoison = true;

            InfuseCryptMaterial(poisonObj);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(poisonObj, false));
        }

        // ---- Portals, zones and props ----
        CreateOverworldPortal();
        CreateExitPortal();
        CreateEnvZone();
        CreateRecallRune();
        CreatePortalDecor();
        CreatePathLeveler();
        CreateRuinWall();
        CreateCryptTorch();     // Avalor Crypt Torch: blue ground torch re-lit green, no flicker, no particles
        CreateMistVolume();     // Avalor Mist: vfx_swamp_mist clone
        CreateStairTile();      // Avalor Stair Tile: authored 'stairs' module, 6x4x6 m
        CreateArchway();        // Avalor Archway: authored 'archway' module
        CreateVaultChest();     // Avalor Vault Chest: Avalor_Chest clone with the authored 'vault' body
        CreatePrizeChest();     // Avalor Prize Chest: indestructible blackmetal chest
        CreateStartDais();      // Avalor Start Dais: authored 'start' module
        CreateEndShrine();      // Avalor End Shrine: authored 'end' module

        // Clutter: clones of vanilla props with their runtime components stripped.
        string[] clutter = { "bone_stack", "stone_pile", "wood_stack", "BoneFragments",
                             "Pickable_SunkenCryptRandom", "Pickable_ForestCryptRandom",
                             "Pickable_ForestCryptRemains01", "Pickable_ForestCryptRemains02",
                             "Pickable_ForestCryptRemains03", "Pickable_ForestCryptRemains04",
                             "dvergrprops_crate", "dvergrprops_barrel", "dvergrprops_crate_long", "crypt_skeleton_chest",
                             "Chain", "piece_banner01", "piece_banner02", "piece_banner03", "piece_banner04", "piece_banner05",
                             "dvergrprops_banner", "dvergrprops_hooknchain",
                             "ShieldWood", "ShieldBronzeBuckler", "ShieldIronBuckler", "ShieldSerpentscale", "ShieldCarapace" };
        // Each clutter prop is built inside its own try, so one bad source only loses that prop. A
        // missing source returns null from the clone call and is skipped without a log.
        for (int i = 0; i < clutter.Length; i++)
        {
            string src = clutter[i];
            try
            {
                GameObject clone = PrefabManager.Instance.CreateClonedPrefab("Avalor_Clutter_" + src, src);
                if (clone == null) continue; // source prefab missing - skip quietly
                MakeStaticDecor(clone);
                // Per-prop scale overrides applied after stripping. For example,
                // Pickable_ForestCryptRemains01 matches the Pickable_ prefix and ends up 1.3 times
                // its vanilla size.
                if (src == "crypt_skeleton_chest") { clone.transform.localScale = Vector3.one * 0.7f; }
                if (src == "dvergrprops_crate_long") { clone.transform.localScale = Vector3.one * 0.8f; }
                if (src.StartsWith("Pickable_")) { clone.transform.localScale = Vector3.one * 1.3f; }
                // Remove particle / vfx / sparkle children so the static props do not sparkle.
                List<GameObject> fxChildren = new List<GameObject>();
                foreach (Transform t in clone.GetComponentsInChildren<Transform>(true))
                {
                    if (t == null || t == clone.transform) continue;
                    string n = t.name.ToLower();
                    if (n.Contains("particle") || n.Contains("vfx") || n.Contains("sparkle")) fxChildren.Add(t.gameObject);
                }
                // Destroying a matched child also removes any matched descendants under it. That
                // is why each entry is checked for null before it is destroyed.
                foreach (GameObject go in fxChildren) if (go != null) UnityEngine.Object.DestroyImmediate(go);
                PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, false));
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("[Avalor][FAIL] failed to build clutter clone for '" + src + "' - that prop will simply be missing from every labyrinth this session: " + e.Message); }
        }

        // Weapons register in the same vanilla-prefab pass as the other prefabs.
        AvalorWeapons.Register();

        // Detaching here means a later raise of the event does not try to register every prefab
        // name a second time.
        PrefabManager.OnVanillaPrefabsAvailable -= ClonePrefabs;
    }

    /// <summary>Overworld gateway: a portal_stone clone with its travel (TeleportWorld, triggers)
    /// and WearNTear removed, dressed with the authored pillars and the portal presence.</summary>
    private static void CreateOverworldPortal()
    {
        // Unlike the raw tile clones above, a missing source here is logged and returns before
        // anything is registered.
        try
        {
            GameObject overworldPortal = PrefabManager.Instance.CreateClonedPrefab("Avalor_OverworldPortal", "portal_stone");
            if (overworldPortal == null)
            {
                Jotunn.Logger.LogError("[Avalor][FAIL] could not clone portal_stone - Avalor_OverworldPortal will not exist, so no Avalor gate, clearing, graveyard or avenue can be built in any world.");
                return;
            }
            // Removing TeleportWorld and every TeleportWorldTrigger, including those on inactive
            // children, stops the stone from acting as a vanilla portal. AvalorPortalTrigger,
            // added below, takes over.
            TeleportWorld tw = overworldPortal.GetComponent<TeleportWorld>();
            if (tw != null)
            {
                UnityEngine.Object.DestroyImmediate(tw);
            }
            foreach (TeleportWorldTrigger trigger in overworldPortal.GetComponentsInChildren<TeleportWorldTrigger>(true))
            {
                UnityEngine.Object.DestroyImmediate(trigger);
            }
            WearNTear wnt = overworldPortal.GetComponent<WearNTear>();
            if (wnt != null)
            {
                UnityEngine.Object.DestroyImmediate(wnt);
            }

            // Unlike the exit portal, colliders are kept here, so the vanilla stone's own
            // colliders stay solid.
            overworldPortal.AddComponent<AvalorPortalTrigger>();

            // Twin authored pillars at full portal height; falls back to 2.5 m when the bundle part is missing.
            float gateHeight = DressPortalWithAuthored(overworldPortal, PortalHeight) ? PortalHeight : 2.5f;
            // The glow, walk-in trigger and rune VFX are sized from the gate height chosen on the
            // previous line, so they match whichever look the portal ended up with.
            AddPortalPresence(overworldPortal, gateHeight);

            ZNetView zv = overworldPortal.GetComponent<ZNetView>();
            if (zv != null)
            {
                zv.m_persistent = true;
            }

            PrefabManager.Instance.AddPrefab(new CustomPrefab(overworldPortal, false));
        }
        catch (Exception ex)
        {
            Jotunn.Logger.LogError("[Avalor][FAIL] CreateOverworldPortal failed: " + ex);
        }
    }

    /// <summary>Return from the crypt: portal_stone clone with TeleportWorld, its triggers,
    /// WearNTear and all colliders removed.</summary>
    private static void CreateExitPortal()
    {
        // Same stripping as the overworld portal, but always at the vanilla 2.5 m size and with
        // every collider removed.
        try
        {
            GameObject exitPortal = PrefabManager.Instance.CreateClonedPrefab("Avalor_ExitPortal", "portal_stone");
            if (exitPortal == null)
            {
                Jotunn.Logger.LogError("[Avalor][FAIL] CreateExitPortal: 'portal_stone' could not be cloned, so the maze has no exit gate prefab and the way out of the labyrinth is never built.");
                return;
            }
            TeleportWorld tw = exitPortal.GetComponent<TeleportWorld>();
            if (tw != null)
            {
                UnityEngine.Object.DestroyImmediate(tw);
            }
            foreach (TeleportWorldTrigger trigger in exitPortal.GetComponentsInChildren<TeleportWorldTrigger>(true))
            {
                UnityEngine.Object.DestroyImmediate(trigger);
            }
            WearNTear wnt = exitPortal.GetComponent<WearNTear>();
            if (wnt != null)
            {
                UnityEngine.Object.DestroyImmediate(wnt);
            }
            // Activate the portal's '_target_found' children.
            foreach (Transform tt in exitPortal.GetComponentsInChildren<Transform>(true))
            {
                // Every descendant whose name starts with _target_found is switched on, including
                // inactive ones, because the search includes inactive children. With TeleportWorld
                // removed, nothing else would switch these visuals on.
                if (tt != null && tt != exitPortal.transform && tt.name.StartsWith("_target_found"))
                {
                    tt.gameObject.SetActive(true);
                }
            }
            // Colliders are stripped before AddPortalPresence runs. The approach trigger it adds
            // is the only collider left on the exit portal.
            StripColliders(exitPortal);
            exitPortal.AddComponent<AvalorPortalTrigger>();
            AddPortalPresence(exitPortal, 2.5f);
            ZNetView zv = exitPortal.GetComponent<ZNetView>();
            if (zv != null)
            {
                zv.m_persistent = true;
            }
            PrefabManager.Instance.AddPrefab(new CustomPrefab(exitPortal, false));
        }
        catch (Exception ex)
        {
            Jotunn.Logger.LogError("[Avalor][FAIL] CreateExitPortal failed: " + ex);
        }
    }

    /// <summary>Invisible prefab carrying the crypt's environment zone (AvalorCryptEnvZone).</summary>
    private static void CreateEnvZone()
    {
        try
        {
            // The zone is an invisible, collider-free carrier whose only behaviour is
            // AvalorCryptEnvZone.
            GameObject zone = PrefabManager.Instance.CreateEmptyPrefab("Avalor_EnvZone", true);
            if (zone == null)
            {
                Jotunn.Logger.LogError("[Avalor][FAIL] CreateEnvZone: the empty prefab could not be created, so the crypt keeps the overworld's weather and lighting for the session.");
                return;
            }
            UnityEngine.Object.DestroyImmediate(zone.GetComponent<MeshRenderer>());
            UnityEngine.Object.DestroyImmediate(zone.GetComponent<MeshFilter>());
            StripColliders(zone);
            ZNetView zv = zone.GetComponent<ZNetView>();
            if (zv != null)
            {
                zv.m_persistent = true;
            }
            zone.AddComponent<AvalorCryptEnvZone>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(zone, false));
        }
        catch (Exception ex)
        {
            Jotunn.Logger.LogError("[Avalor][FAIL] CreateEnvZone failed: " + ex);
        }
    }

    /// <summary>The recall rune: a consumable Ruby clone whose consume effect is a 5 s
    /// SE_AvalorRecall channel back to the player's last bed.</summary>
    private static void CreateRecallRune()
    {
        try
        {
            // The Ruby is used only as a cloneable item base; its item data is rewritten below.
            GameObject rune = PrefabManager.Instance.CreateClonedPrefab("Avalor_RecallRune", "Ruby");
            if (rune == null)
            {
                Jotunn.Logger.LogError("[Avalor][FAIL] CreateRecallRune: 'Ruby' could not be cloned, so the recall rune does not exist and nothing that hands one out can hand one out.");
                return;
            }
            ItemDrop id = rune.GetComponent<ItemDrop>();
            if (id != null)
            {
                id.m_itemData.m_shared.m_name = "Avalor Recall Rune";
                id.m_itemData.m_shared.m_description = "Channel to return to your last bed. Consumed on use.";
                // Changing the item type to Consumable is what lets using the rune apply the
                // consume status effect set at the end of this block.
                id.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                id.m_itemData.m_shared.m_maxStackSize = 10;
                id.m_itemData.m_dropPrefab = rune; // 3D world form == the clone itself
                // Consuming the rune starts a 5 s SE_AvalorRecall effect. The effect is registered
                // with Jotunn before it is assigned, so it is registered for the session when the
                // item uses it.
                SE_AvalorRecall se = ScriptableObject.CreateInstance<SE_AvalorRecall>();
                se.name = "SE_AvalorRecall";
                se.m_name = "Recalling";
                se.m_ttl = 5f; // 5 s channel
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
                id.m_itemData.m_shared.m_consumeStatusEffect = se;
            }
            ItemManager.Instance.AddItem(new CustomItem(rune, false));
        }
        catch (Exception ex)
        {
            Jotunn.Logger.LogError("[Avalor][FAIL] CreateRecallRune failed: " + ex);
        }
    }

    /// <summary>Invisible prefab that shapes the portal clearing (AvalorTerrainFlattener)
    /// and gives it its atmosphere (AvalorPortalEnvZone).</summary>
    private static void CreatePortalDecor()
    {
        try
        {
            // A single prefab carries two behaviours: the clearing's terrain shaping and its
            // atmosphere zone.
            GameObject flattener = PrefabManager.Instance.CreateEmptyPrefab("Avalor_PortalDecor", true);
            if (flattener == null)
            {
                Jotunn.Logger.LogError("[Avalor][FAIL] CreatePortalDecor: 'Avalor_PortalDecor' could not be created, so NO portal clearing will be shaped on this machine - every site is dressed on natural ground.");
                return;
            }
            UnityEngine.Object.DestroyImmediate(flattener.GetComponent<MeshRenderer>());
            UnityEngine.Object.DestroyImmediate(flattener.GetComponent<MeshFilter>());
            StripColliders(flattener);
            ZNetView zv = flattener.GetComponent<ZNetView>();
            if (zv != null)
            {
                zv.m_persistent = true;
            }
            flattener.AddComponent<AvalorTerrainFlattener>();
            flattener.AddComponent<AvalorPortalEnvZone>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(flattener, false));
        }
        catch (Exception ex)
        {
            Jotunn.Logger.LogError("[Avalor][FAIL] CreatePortalDecor failed: " + ex);
        }
    }

    /// <summary>Invisible, persistent prefab carrying AvalorPathLeveler.</summary>
    private static void CreatePathLeveler()
    {
        try
        {
            // The empty, stripped prefab stays registered so that saved instances of it still
            // resolve to a known prefab on load.
            GameObject leveler = PrefabManager.Instance.CreateEmptyPrefab("Avalor_PathLeveler", true);
            if (leveler == null)
            {
                Jotunn.Logger.LogError("[Avalor][FAIL] CreatePathLeveler: 'Avalor_PathLeveler' could not be created. No new site needs one, but every leveller an older version left down an avenue becomes an unknown prefab and is destroyed on load - and avalor_remove_all then has nothing left to read that road's footprint from.");
                return;
            }
            UnityEngine.Object.DestroyImmediate(leveler.GetComponent<MeshRenderer>());
            UnityEngine.Object.DestroyImmediate(leveler.GetComponent<MeshFilter>());
            StripColliders(leveler);
            ZNetView zv = leveler.GetComponent<ZNetView>();
            if (zv != null)
            {
                zv.m_persistent = true;
            }
            leveler.AddComponent<AvalorPathLeveler>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(leveler, false));
        }
        catch (Exception ex)
        {
            Jotunn.Logger.LogError("[Avalor][FAIL] CreatePathLeveler failed: " + ex);
        }
    }

    /// <summary>Ruin wall for the portal clearing: a stone_wall_4x2 clone frozen in its worn
    /// damage state, with WearNTear and Piece removed and the ZNetView persistent.</summary>
    private static void CreateRuinWall()
    {
        try
        {
            // The wall keeps its vanilla colliders and materials. Only its damage-state meshes and
            // components are changed.
            GameObject ruinWall = PrefabManager.Instance.CreateClonedPrefab("Avalor_RuinWall", "stone_wall_4x2");
            if (ruinWall == null)
            {
                Jotunn.Logger.LogError("[Avalor][FAIL] could not clone stone_wall_4x2 - Avalor_RuinWall will not exist, so the portal clearing is dressed with no ruins at all and AvalorSafePlatform loses one of its material donors. The vanilla donor prefab has been renamed or removed.");
                return;
            }
            // Show the 'worn' damage state (or 'new' if there is none) before WearNTear is removed.
            WearNTear wnt = ruinWall.GetComponent<WearNTear>();
            if (wnt != null)
            {
                if (wnt.m_worn != null)
                {
                    // The checks for inequality stop the code from hiding the mesh it is about to
                    // show when two damage states share the same GameObject.
                    if (wnt.m_new != null && wnt.m_new != wnt.m_worn) wnt.m_new.SetActive(false);
                    if (wnt.m_broken != null && wnt.m_broken != wnt.m_worn) wnt.m_broken.SetActive(false);
                    wnt.m_worn.SetActive(true);
                }
                else if (wnt.m_new != null)
                {
                    // no worn state: show the only one that exists
                    Jotunn.Logger.LogError("[Avalor][FAIL] stone_wall_4x2 has no worn damage-state mesh - the clearing's ruins will stand pristine rather than weathered.");
                    wnt.m_new.SetActive(true);
                    if (wnt.m_broken != null && wnt.m_broken != wnt.m_new) wnt.m_broken.SetActive(false);
                }
                // WearNTear is destroyed only after the damage-state mesh has been chosen. Without
                // the component, nothing later switches the wall back to its new or broken look.
                UnityEngine.Object.DestroyImmediate(wnt);
            }
            Piece piece = ruinWall.GetComponent<Piece>();
            if (piece != null)
            {
                UnityEngine.Object.DestroyImmediate(piece); // render-only, never an interactable build piece
            }
            ZNetView zv = ruinWall.GetComponent<ZNetView>();
            if (zv != null)
            {
                zv.m_persistent = true;
            }
            PrefabManager.Instance.AddPrefab(new CustomPrefab(ruinWall, false));
        }
        catch (Exception ex)
        {
            Jotunn.Logger.LogError("[Avalor][FAIL] CreateRuinWall failed: " + ex);
        }
    }

    /// <summary>Adds the bundle's '<i>module</i>' mesh as a child of <i>parent</i>, scaled per axis
    /// to <i>targetSize</i>, rotated by <i>yaw</i> about Y and centred on <i>localCentre</i>.
    /// Null when the bundle, mesh or material is missing.</summary>
    private static GameObject FitAuthoredVisual(GameObject parent, string module, Vector3 targetSize, Vector3 localCentre, float yaw)
    {
        // Returns null when there is no parent, the bundle is unavailable, or the module has no
        // mesh or material. Callers treat null as "keep or drop the plain prefab".
        if (parent == null || !AvalorKitBundle.Available) return null;
        Mesh mesh = AvalorKitBundle.GetMesh(module);
        if (mesh == null) return null;
        Material material = AvalorKitBundle.GetMaterial(module);
        if (material == null) return null;
        // The scale is fitted per axis from the mesh's raw bounds, so proportions can change. Each
        // size is clamped to at least 1 mm to avoid dividing by zero on a flat mesh.
        Bounds b = mesh.bounds;
        float sx = targetSize.x / Mathf.Max(0.001f, b.size.x);
        float sy = targetSize.y / Mathf.Max(0.001f, b.size.y);
        float sz = targetSize.z / Mathf.Max(0.001f, b.size.z);
        // Example: raw bounds 3 × 2 × 3 centred at (0, 1, 0), target 6 × 4 × 6 at (0, 2, 0). The
        // scale is (2, 2, 2), the scaled centre offset is (0, 2, 0), so the local position is (0,
        // 0, 0) and the mesh's bounds centre lands on localCentre.
        Quaternion q = Quaternion.Euler(0f, yaw, 0f);
        GameObject vis = new GameObject("Avalor_Authored_" + module);
        vis.transform.SetParent(parent.transform, false);
        vis.transform.localRotation = q;
        vis.transform.localScale = new Vector3(sx, sy, sz);
        vis.transform.localPosition = localCentre - q * Vector3.Scale(b.center, vis.transform.localScale);
        vis.AddComponent<MeshFilter>().sharedMesh = mesh;
        vis.AddComponent<MeshRenderer>().sharedMaterial = material;
        // This logs when the setting does not exist yet or is on. The dressing helpers further
        // down log only when the setting exists and is on.
        if (MistsofAvalorPlugin.DebugLogging == null || MistsofAvalorPlugin.DebugLogging.Value)
        {
            Jotunn.Logger.LogInfo(string.Format("[Avalor] authored '{0}' -> {1}: raw {2:F2} fit {3:F2} yaw {4:F0}", module, parent.name, b.size, targetSize, yaw));
        }
        return vis;
    }

    /// <summary>Recursive strip of all Colliders and EffectArea components.</summary>
    private static void StripColliders(GameObject prefab)
    {
        if (prefab == null)
        {
            return;
        }
        // Collects every Collider, including those on inactive children, and destroys each one.
        // Triggers go too, since they are Colliders.
        Collider[] cols = prefab.GetComponentsInChildren<Collider>(true);
        foreach (Collider c in cols)
        {
            UnityEngine.Object.DestroyImmediate(c);
        }
        // EffectArea components are removed together with the colliders.
        EffectArea[] eas = prefab.GetComponentsInChildren<EffectArea>(true);
        foreach (EffectArea ea in eas)
        {
            UnityEngine.Object.DestroyImmediate(ea);
        }
    }

    /// <summary>
    /// Creates an empty Jotunn prefab without mesh, renderer or colliders, on layer 10,
    /// with a persistent ZNetView.
    /// </summary>
    private static GameObject CreateBarePrefab(string name)
    {
        // Shared setup for the authored-only prefabs below. It repeats the composite setup but
        // checks each component for null before destroying it, and returns null if Jotunn could
        // not create the prefab.
        GameObject go = PrefabManager.Instance.CreateEmptyPrefab(name, true);
        if (go == null)
        {
            Jotunn.Logger.LogError("[Avalor][FAIL] the empty prefab '" + name + "' could not be created, so whatever is built out of it is missing for this session.");
            return null;
        }
        MeshRenderer mr = go.GetComponent<MeshRenderer>();
        if (mr != null) { UnityEngine.Object.DestroyImmediate(mr); }
        MeshFilter mf = go.GetComponent<MeshFilter>();
        if (mf != null) { UnityEngine.Object.DestroyImmediate(mf); }
        StripColliders(go);
        // Same layer-10 and persistent settings as the composites in ClonePrefabs.
        go.layer = 10;
        ZNetView zv = go.GetComponent<ZNetView>();
        if (zv != null) { zv.m_persistent = true; }
        return go;
    }

    /// <summary>One authored stair tile: the 'stairs' module fitted to 6 x 4 x 6 m, with its own MeshCollider.</summary>
    private static void CreateStairTile()
    {
        try
        {
            GameObject go = CreateBarePrefab("Avalor_CompositeStairTile");
            if (go == null) return;
            // The authored stairs occupy a 6 × 4 × 6 m block whose centre is 2 m up, so the block
            // spans y 0 to 4 above the origin.
            GameObject vis = FitAuthoredVisual(go, "stairs", new Vector3(6f, 4f, 6f), new Vector3(0f, 2f, 0f), 0f);
            if (vis == null)
            {
                UnityEngine.Object.DestroyImmediate(go);
                return;
            }
            // The collider uses the authored mesh itself, so players can walk the actual stair
            // shape. It sits on the child and inherits the child's fitted scale and rotation.
            vis.AddComponent<MeshCollider>().sharedMesh = vis.GetComponent<MeshFilter>().sharedMesh;
            PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
        }
        catch (Exception e) { Jotunn.Logger.LogError("[Avalor][FAIL] CreateStairTile failed: " + e); }
    }

    /// <summary>Archway trim: the 'archway' module fitted to 6.4 x 4.3 x 0.55 m, no collider.</summary>
    private static void CreateArchway()
    {
        try
        {
            GameObject go = CreateBarePrefab("Avalor_Archway");
            if (go == null) return;
            // Without the authored module the empty prefab is destroyed and never registered, so
            // there is no plain fallback archway.
            GameObject vis = FitAuthoredVisual(go, "archway", new Vector3(6.4f, 4.3f, 0.55f), new Vector3(0f, 2.15f, 0f), 0f);
            if (vis == null) { UnityEngine.Object.DestroyImmediate(go); return; }
            PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
        }
        catch (Exception e) { Jotunn.Logger.LogError("[Avalor][FAIL] CreateArchway failed: " + e); }
    }

    /// <summary>The vault's reward chest: a clone of Avalor_Chest with its renderers muted
    /// (not stripped) and the authored 'vault' body fitted to 1.7 x 1.05 x 1.45 m.</summary>
    private static void CreateVaultChest()
    {
        try
        {
            // Looks up the chest registered earlier in ClonePrefabs. It returns null if this runs
            // before that block or if the chest block failed.
            GameObject src = PrefabManager.Instance.GetPrefab("Avalor_Chest");
            if (src == null)
            {
                Jotunn.Logger.LogWarning("[Avalor][FAIL] Avalor_Chest not yet registered - vault chests keep the plain look. (Ordering: CreateVaultChest must run after the Avalor_Chest block.)");
                return;
            }
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab("Avalor_VaultChest", src);
            if (clone == null)
            {
                Jotunn.Logger.LogError("[Avalor][FAIL] CreateVaultChest: 'Avalor_Chest' could not be cloned, so the vault's reward chest falls back to the plain one.");
                return;
            }
            // The renderers are disabled, not removed, and only once the authored body is added,
            // so it is the only renderer left enabled; without it the chest keeps the plain look.
            MeshRenderer[] plain = clone.GetComponentsInChildren<MeshRenderer>(true);
            // The plain renderers are gathered before the fit, so the authored body's own renderer
            // is not in the array and stays enabled.
            GameObject vis = FitAuthoredVisual(clone, "vault", new Vector3(1.7f, 1.05f, 1.45f), new Vector3(0f, 0.52f, 0f), 0f);
            if (vis != null)
            {
                foreach (MeshRenderer mr in plain)
                {
                    mr.enabled = false;
                }
            }
            PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, false));
        }
        catch (Exception e) { Jotunn.Logger.LogError("[Avalor][FAIL] CreateVaultChest failed: " + e); }
    }

    /// <summary>The greatsword prize chest: an indestructible piece_chest_blackmetal clone.</summary>
    private static void CreatePrizeChest()
    {
        try
        {
            // The blackmetal chest keeps its own look. No crypt material is applied, unlike
            // Avalor_Chest.
            GameObject prizeChest = PrefabManager.Instance.CreateClonedPrefab("Avalor_PrizeChest", "piece_chest_blackmetal");
            if (prizeChest == null)
            {
                Jotunn.Logger.LogWarning("[Avalor][FAIL] could not clone piece_chest_blackmetal - the greatsword prize chest will fall back to the raw vanilla piece, which DESTROYS ITSELF on the maze floor.");
                return;
            }
            // Removes the chest's destructible and buildable components and opens up its
            // containers, so players can loot it without it taking damage or being deconstructed.
            MakeIndestructibleContainer(prizeChest);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prizeChest, false));
        }
        catch (Exception e) { Jotunn.Logger.LogError("[Avalor][FAIL] CreatePrizeChest failed: " + e); }
    }

    /// <summary>Removes WearNTear and Piece, makes every Container public without a ward check
    /// and at least 8 x 4 slots, and sets the ZNetView persistent.</summary>
    private static void MakeIndestructibleContainer(GameObject chest)
    {
        if (chest == null)
        {
            return;
        }
        // Components are removed from the whole hierarchy, including inactive children, not just
        // the root.
        foreach (WearNTear wnt in chest.GetComponentsInChildren<WearNTear>(true))
        {
            UnityEngine.Object.DestroyImmediate(wnt);
        }
        foreach (Container container in chest.GetComponentsInChildren<Container>(true))
        {
            container.m_privacy = Container.PrivacySetting.Public;
            container.m_checkGuardStone = false;
            // Any container under 32 slots becomes 8 × 4. For example, a 5 × 2 (10-slot) chest
            // grows to 32 slots, while an 8 × 4 or larger one keeps its size.
            if (container.m_width * container.m_height < 32)
            {
                container.m_width = 8;
                container.m_height = 4;
            }
        }
        // Removing Piece means the chest is no longer treated as a player build piece, so it
        // cannot be deconstructed.
        foreach (Piece piece in chest.GetComponentsInChildren<Piece>(true))
        {
            UnityEngine.Object.DestroyImmediate(piece);
        }
        ZNetView zv = chest.GetComponent<ZNetView>();
        if (zv != null)
        {
            zv.m_persistent = true;
        }
    }

    /// <summary>Start dais: the 'start' module fitted to 14 x 0.35 x 14 m, with its own MeshCollider.</summary>
    private static void CreateStartDais()
    {
        try
        {
            GameObject go = CreateBarePrefab("Avalor_StartDais");
            if (go == null) return;
            // The dais is fitted 14 m square and 0.35 m thick, centred at half that thickness, so
            // its base rests at y = 0 and its top is at 0.35 m.
            GameObject vis = FitAuthoredVisual(go, "start", new Vector3(14f, 0.35f, 14f), new Vector3(0f, 0.175f, 0f), 0f);
            if (vis == null)
            {
                UnityEngine.Object.DestroyImmediate(go);
                return;
            }
            // The collider uses the authored mesh so players stand on the dais's real surface
            // rather than on a box.
            vis.AddComponent<MeshCollider>().sharedMesh = vis.GetComponent<MeshFilter>().sharedMesh;
            PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
        }
        catch (Exception e) { Jotunn.Logger.LogError("[Avalor][FAIL] CreateStartDais failed: " + e); }
    }

    /// <summary>End shrine: the 'end' module fitted to 6.6 x 3.9 x 2.6 m.</summary>
    private static void CreateEndShrine()
    {
        try
        {
            GameObject go = CreateBarePrefab("Avalor_EndShrine");
            if (go == null) return;
            // Like the archway, the shrine gets no collider, and the prefab is dropped entirely
            // when the module is missing.
            GameObject vis = FitAuthoredVisual(go, "end", new Vector3(6.6f, 3.9f, 2.6f), new Vector3(0f, 1.95f, 0f), 0f);
            if (vis == null) { UnityEngine.Object.DestroyImmediate(go); return; }
            PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
        }
        catch (Exception e) { Jotunn.Logger.LogError("[Avalor][FAIL] CreateEndShrine failed: " + e); }
    }

    /// <summary>Mutes the torch's own renderers, moves its light/particle children to the flame
    /// height and stands the bundle's 'torch' mesh upright at TorchHeight.</summary>
    private static bool DressTorchWithAuthored(GameObject torch)
    {
        // Returns false without changing the torch when the bundle, mesh or material is missing.
        // The caller ignores the result, so the vanilla torch stays visible in that case.
        if (torch == null || !AvalorKitBundle.Available) return false;
        Mesh mesh = AvalorKitBundle.GetMesh("torch");
        if (mesh == null) return false;
        Material material = AvalorKitBundle.GetMaterial("torch");
        if (material == null) return false;

        // Vanilla renderers are disabled rather than removed. Any renderer found here stays on the
        // prefab but is hidden.
        foreach (MeshRenderer mr in torch.GetComponentsInChildren<MeshRenderer>(true))
        {
            mr.enabled = false;
        }
        // Only direct children of the torch are checked. A child moves to (0, 1.71, 0) if it or
        // any of its descendants holds a Light or ParticleSystem.
        float flameY = TorchHeight * TorchSkullAt;
        foreach (Transform child in torch.transform)
        {
            if (child.GetComponentInChildren<Light>(true) != null || child.GetComponentInChildren<ParticleSystem>(true) != null)
            {
                child.localPosition = new Vector3(0f, flameY, 0f);
            }
        }

        // The mesh's longest bounds axis is taken as its up direction. The larger of the other two
        // is ignored, and the smaller becomes the depth used to fix rotation about that up axis.
        Bounds b = mesh.bounds;
        int up = LongAxis(b.size);
        OtherAxes(up, b.size, out _, out int depth);
        // LookRotation(depth axis, up axis) maps local z and y onto those mesh axes. Its inverse
        // turns the mesh so its long axis points along +Y and its thin axis along +Z.
        Quaternion rot = Quaternion.Inverse(Quaternion.LookRotation(Axis(depth), Axis(up)));
        // The scale is uniform. For example, a mesh 0.95 m long on its long axis gets 1.9 / 0.95 =
        // 2.
        float scale = TorchHeight / Mathf.Max(0.001f, b.size[up]);
        GameObject vis = new GameObject("AvalorAuthoredTorch");
        vis.transform.SetParent(torch.transform, false);
        vis.transform.localRotation = rot;
        vis.transform.localScale = Vector3.one * scale;
        // The bounds centre goes to half the torch height, so the mesh stands from y = 0 up to 1.9
        // m. The rotation is applied to the scaled centre because the child's rotation also turns
        // the mesh's offset.
        vis.transform.localPosition = new Vector3(0f, TorchHeight * 0.5f, 0f) - rot * (b.center * scale);
        vis.AddComponent<MeshFilter>().sharedMesh = mesh;
        vis.AddComponent<MeshRenderer>().sharedMaterial = material;
        if (MistsofAvalorPlugin.DebugLogging == null || MistsofAvalorPlugin.DebugLogging.Value)
        {
            Jotunn.Logger.LogInfo(string.Format("[Avalor] authored torch fitted (mesh {0:F2} -> {1}m, flame at y={2:F2}).", b.size, TorchHeight, flameY));
        }
        return true;
    }

    /// <summary>Avalor Mist: a persistent vfx_swamp_mist clone tagged as a mist atmosphere prop.</summary>
    private static void CreateMistVolume()
    {
        try
        {
            // Returns quietly without a log if vfx_swamp_mist is missing.
            GameObject mist = PrefabManager.Instance.CreateClonedPrefab("Avalor_Mist", "vfx_swamp_mist");
            if (mist == null) return;
            // The Kind tag tells AvalorAtmoProp to treat this object as mist. The torch below uses
            // the same component with the Torch kind.
            mist.AddComponent<AvalorAtmoProp>().Kind = AvalorAtmoKind.Mist;
            ZNetView zv = mist.GetComponent<ZNetView>();
            if (zv != null)
            {
                zv.m_persistent = true;
            }
            PrefabManager.Instance.AddPrefab(new CustomPrefab(mist, false));
        }
        catch (Exception e) { Jotunn.Logger.LogError("[Avalor][FAIL] CreateMistVolume failed: " + e); }
    }

    /// <summary>Avalor Crypt Torch: piece_groundtorch_blue without WearNTear, Piece, Fireplace,
    /// particles, flicker or light LOD; its lights are steady green, shadowless, 12 m range.</summary>
    private static void CreateCryptTorch()
    {
        try
        {
            // Order matters here. Fireplace, particle renderers and flicker are removed before the
            // lights are set, so nothing later overrides their colour or intensity.
            GameObject torch = PrefabManager.Instance.CreateClonedPrefab("Avalor_CryptTorch", "piece_groundtorch_blue");
            if (torch == null)
            {
                Jotunn.Logger.LogError("[Avalor][FAIL] CreateCryptTorch: 'piece_groundtorch_blue' could not be cloned, so the avenue and the maze lose every light this mod places.");
                return;
            }
            WearNTear wnt = torch.GetComponent<WearNTear>();
            if (wnt != null)
            {
                UnityEngine.Object.DestroyImmediate(wnt);
            }
            Piece piece = torch.GetComponent<Piece>();
            if (piece != null)
            {
                UnityEngine.Object.DestroyImmediate(piece);
            }
            Fireplace fireplace = torch.GetComponent<Fireplace>();
            if (fireplace != null)
            {
                UnityEngine.Object.DestroyImmediate(fireplace);
            }
            // Renderers first: a ParticleSystem can't be destroyed while its renderer remains.
            foreach (ParticleSystemRenderer psr in torch.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                UnityEngine.Object.DestroyImmediate(psr);
            }
            foreach (ParticleSystem ps in torch.GetComponentsInChildren<ParticleSystem>(true))
            {
                UnityEngine.Object.DestroyImmediate(ps);
            }
            foreach (LightFlicker flicker in torch.GetComponentsInChildren<LightFlicker>(true))
            {
                UnityEngine.Object.DestroyImmediate(flicker);
            }
            foreach (LightLod lod in torch.GetComponentsInChildren<LightLod>(true))
            {
                UnityEngine.Object.DestroyImmediate(lod);
            }
            // Every Light in the hierarchy, including inactive ones, gets the same steady
            // settings: shadowless, 12 m range, intensity 1.6.
            foreach (Light light in torch.GetComponentsInChildren<Light>(true))
            {
                light.shadows = LightShadows.None;
                light.color = AvalorCryptEnvZone.AvalorGreen;
                light.range = 12f;
                light.intensity = 1.6f;
                light.enabled = true;
                // A light on a child is re-activated along with its GameObject so hidden vanilla
                // light children still shine. A light on the root only needs enabled.
                if (light.gameObject != torch)
                {
                    light.gameObject.SetActive(true);
                }
            }
            // Runs after the lights are configured because it moves light and particle children to
            // the authored flame height.
            DressTorchWithAuthored(torch);
            torch.AddComponent<AvalorAtmoProp>().Kind = AvalorAtmoKind.Torch;
            ZNetView zv = torch.GetComponent<ZNetView>();
            if (zv != null)
            {
                zv.m_persistent = true;
            }
            PrefabManager.Instance.AddPrefab(new CustomPrefab(torch, false));
        }
        catch (Exception e) { Jotunn.Logger.LogError("[Avalor][FAIL] CreateCryptTorch failed: " + e); }
    }

    /// <summary>Avalor Puddle: a TarLiquid clone without its Aoe, flattened to a thin floor layer.</summary>
    private static void CreatePuddle()
    {
        try
        {
            // The Aoe damage components are removed first, so the puddle is only visual.
            GameObject puddle = PrefabManager.Instance.CreateClonedPrefab("Avalor_Puddle", "TarLiquid");
            if (puddle == null)
            {
                Jotunn.Logger.LogError("[Avalor][FAIL] CreatePuddle: 'TarLiquid' could not be cloned, so the maze floor gets no puddles.");
                return;
            }
            foreach (Aoe aoe in puddle.GetComponentsInChildren<Aoe>(true))
            {
                if (aoe != null)
                {
                    UnityEngine.Object.DestroyImmediate(aoe);
                }
            }
            // Shrinks the tar to 12 % across and 35 % in height so it reads as a thin patch on the
            // floor.
            puddle.transform.localScale = new Vector3(0.12f, 0.35f, 0.12f);
            ZNetView zv = puddle.GetComponent<ZNetView>();
            if (zv != null)
            {
                zv.m_persistent = true;
            }
            PrefabManager.Instance.AddPrefab(new CustomPrefab(puddle, false));
        }
        catch (Exception e) { Jotunn.Logger.LogError("[Avalor][FAIL] CreatePuddle failed: " + e); }
    }

    /// <summary>Turns a cloned prop into static decoration: persistent ZNetView, no interactive
    /// or destructible components, no rigidbody, particles, lights or projectors.</summary>
    private static void MakeStaticDecor(GameObject go)
    {
        if (go == null)
        {
            return;
        }
        // Shared by every clutter clone. It leaves colliders and mesh renderers in place, so props
        // stay solid and visible while losing behaviour.
        ZNetView zv = go.GetComponent<ZNetView>();
        if (zv != null)
        {
            zv.m_persistent = true;
        }
        // A single pass over every component in the hierarchy, inactive ones included. The array
        // is fetched once before the loop, so destroying components inside the loop does not
        // disturb the iteration.
        foreach (Component c in go.GetComponentsInChildren<Component>(true))
        {
            if (c is ItemDrop || c is Piece || c is Destructible || c is Pickable || c is Floating || c is CharacterDrop
                || c is HoverText || c is EggHatch || c is WearNTear || c is MineRock || c is MineRock5)
            {
                UnityEngine.Object.DestroyImmediate(c);
            }
        }
        // Only a Rigidbody on the root is handled; it is set kinematic and gravity-free, then
        // destroyed.
        Rigidbody rb = go.GetComponent<Rigidbody>();
        if (rb != null)
        {
            rb.isKinematic = true;
            rb.useGravity = false;
            UnityEngine.Object.DestroyImmediate(rb);
        }
        // Particle renderers are destroyed before their systems, the same order CreateCryptTorch
        // uses.
        foreach (ParticleSystemRenderer psr in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
        {
            if (psr != null) UnityEngine.Object.DestroyImmediate(psr);
        }
        foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (ps != null) UnityEngine.Object.DestroyImmediate(ps);
        }
        // Lights and projectors are removed too, so a static prop adds no light or decal of its
        // own.
        foreach (Light light in go.GetComponentsInChildren<Light>(true))
        {
            if (light != null) UnityEngine.Object.DestroyImmediate(light);
        }
        foreach (Projector projector in go.GetComponentsInChildren<Projector>(true))
        {
            if (projector != null) UnityEngine.Object.DestroyImmediate(projector);
        }
    }

    /// <summary>
    /// The synchronous merge used at prefab-build time. By default no collider is added, because
    /// the composites carry their own box colliders. With copyColliders, the merged mesh also
    /// becomes a MeshCollider.
    /// </summary>
    public static void CombineTileMeshes(GameObject sourcePrefab, GameObject compositeParent, List<Matrix4x4> transforms, bool copyColliders = false)
    {
        // BuildCombined returns null when there are no transforms or no usable source mesh. In
        // that case no child object is created.
        Mesh combined = BuildCombined(sourcePrefab, compositeParent, transforms, out GameObject meshObj);
        if (combined == null)
        {
            return;
        }
        if (copyColliders)
        {
            meshObj.AddComponent<MeshCollider>().sharedMesh = combined;
        }
    }

    /// <summary>Same combine as CombineTileMeshes, with the vertex work done on a pool thread;
    /// adds a MeshCollider and reports the mesh and collider through <i>onComplete</i>.</summary>
    public static IEnumerator CombineTileMeshesThreaded(GameObject sourcePrefab, GameObject compositeParent, List<Matrix4x4> transforms, Action<Mesh, MeshCollider> onComplete)
    {
        // Vertex and index work runs on a thread-pool thread. Mesh and GameObject calls happen
        // before and after it on the coroutine's thread. Every early exit still calls onComplete
        // with nulls, so callers always receive one callback.
        if (transforms.Count == 0)
        {
            onComplete?.Invoke(null, null);
            yield break;
        }
        // Picks the same source mesh as the synchronous path, so both give matching output for the
        // same tile prefab.
        MeshFilter lod0 = FindLOD0(sourcePrefab);
        if (lod0 == null)
        {
            onComplete?.Invoke(null, null);
            yield break;
        }
        Mesh source = lod0.sharedMesh;
        // Source data is copied into plain arrays here, before the worker starts, because only
        // these arrays are touched off the main thread.
        Material[] sourceMaterials = lod0.GetComponent<MeshRenderer>().sharedMaterials;
        Vector3[] sVerts = source.vertices;
        if (sVerts == null || sVerts.Length == 0)
        {
            onComplete?.Invoke(null, null);
            yield break;
        }
        Vector3[] sNormals = source.normals;
        Vector4[] sTangents = source.tangents;
        Vector2[] sUV = source.uv;
        int[] sTris = source.triangles;
        // The source child's local offset is folded into each placement matrix. That way the
        // merged tile sits where the child sat inside its own prefab.
        Matrix4x4 local = Matrix4x4.TRS(lod0.transform.localPosition, lod0.transform.localRotation, lod0.transform.localScale);
        int n = transforms.Count;
        Matrix4x4[] mats = new Matrix4x4[n];
        for (int i = 0; i < n; i++)
        {
            // Order is placement × local: the child's offset is applied first, then the tile's
            // placement in the composite.
            mats[i] = transforms[i] * local;
        }
        int sv = sVerts.Length;
        int st = sTris.Length;
        // A channel is copied only when it has one entry per vertex. A missing or short channel is
        // left null here and rebuilt after the merge.
        bool hasNormals = sNormals != null && sNormals.Length == sv;
        bool hasTangents = sTangents != null && sTangents.Length == sv;
        bool hasUV = sUV != null && sUV.Length == sv;
        // The output holds one full copy of the source per transform. For example, 100 source
        // vertices and 150 indices with 3 transforms give 300 vertices and 450 indices.
        Vector3[] verts = new Vector3[sv * n];
        Vector3[] normals = hasNormals ? new Vector3[sv * n] : null;
        Vector4[] tangents = hasTangents ? new Vector4[sv * n] : null;
        Vector2[] uvs = hasUV ? new Vector2[sv * n] : null;
        int[] tris = new int[st * n];
        bool done = false;

        // The worker writes only to arrays preallocated here. The coroutine reads them after done
        // becomes true.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                for (int k = 0; k < n; k++)
                {
                    Matrix4x4 m = mats[k];
                    // Copy k takes vertex slots k × sv to k × sv + sv − 1. With sv = 100, copy 2
                    // fills slots 200 to 299.
                    int vBase = k * sv;
                    for (int s = 0; s < sv; s++)
                    {
                        verts[vBase + s] = m.MultiplyPoint3x4(sVerts[s]);
                        if (hasNormals)
                        {
                            normals[vBase + s] = m.MultiplyVector(sNormals[s]).normalized;
                        }
                        if (hasTangents)
                        {
                            Vector4 t = sTangents[s];
                            Vector3 tv = m.MultiplyVector(new Vector3(t.x, t.y, t.z)).normalized;
                            // Only the tangent direction is transformed. The w component is kept
                            // as-is because it holds the handedness sign, not a direction.
                            tangents[vBase + s] = new Vector4(tv.x, tv.y, tv.z, t.w);
                        }
                        if (hasUV)
                        {
                            uvs[vBase + s] = sUV[s];
                        }
                    }
                    int tBase = k * st;
                    for (int w = 0; w < st; w++)
                    {
                        // Indices are shifted by the copy's vertex base. In the example above,
                        // source index 5 in copy 2 becomes 205.
                        tris[tBase + w] = sTris[w] + vBase;
                    }
                }
            }
            catch
            {
            }
            // done is set after the try/catch, so the waiting loop below ends even if the worker
            // throws.
            done = true;
        });

        // Yields one frame at a time until the worker finishes, so the main thread keeps running
        // while the vertex work is done.
        while (!done)
        {
            yield return null;
        }

        Mesh combined = new Mesh();
        // A 32-bit index format is needed because several copies can exceed the 65,535 vertices a
        // 16-bit index buffer can address.
        combined.indexFormat = IndexFormat.UInt32;
        combined.SetVertices(verts);
        if (normals != null) combined.SetNormals(normals);
        if (tangents != null) combined.SetTangents(tangents);
        if (uvs != null) combined.SetUVs(0, uvs);
        combined.SetTriangles(tris, 0);
        // Channels the source lacked are derived from the merged geometry instead.
        if (normals == null) combined.RecalculateNormals();
        if (tangents == null) combined.RecalculateTangents();
        combined.RecalculateBounds();

        // The merged child takes the source prefab's layer and is parented without keeping world
        // position, so it lines up with the composite's local axes.
        GameObject meshObj = new GameObject(sourcePrefab.name + "_Combined") { layer = sourcePrefab.layer };
        meshObj.transform.SetParent(compositeParent.transform, false);
        meshObj.AddComponent<MeshFilter>().sharedMesh = combined;
        meshObj.AddComponent<MeshRenderer>().sharedMaterials = sourceMaterials;
        // The collider is added to the merged child and handed to onComplete together with the
        // mesh.
        MeshCollider collider = meshObj.AddComponent<MeshCollider>();
        onComplete?.Invoke(combined, collider);
    }

    /// <summary>The child MeshFilter with the most vertices that is not a shadow/proxy mesh and has a renderer with materials.</summary>
    private static MeshFilter FindLOD0(GameObject sourcePrefab)
    {
        // Starts at −1 so the first qualifying mesh always wins. Returns null when no child
        // qualifies, and both merge paths stop there.
        MeshFilter best = null;
        int bestCount = -1;
        foreach (MeshFilter mf in sourcePrefab.GetComponentsInChildren<MeshFilter>(true))
        {
            string name = mf.gameObject.name.ToLower();
            // The comparison is strict, so with two equally dense meshes the first one found is
            // kept.
            if (!name.Contains("shadow") && !name.Contains("proxy") && mf.sharedMesh != null && mf.sharedMesh.vertexCount > bestCount)
            {
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                // A candidate needs a renderer with at least one material slot, because the merged
                // child copies that renderer's materials.
                if (mr != null && mr.sharedMaterials.Length != 0)
                {
                    best = mf;
                    bestCount = mf.sharedMesh.vertexCount;
                }
            }
        }
        return best;
    }

    /// <summary>
    /// Shared by CombineTileMeshes. Unity's CombineMeshes does the merge here, and meshObj is set
    /// only on success so callers can check it.
    /// </summary>
    private static Mesh BuildCombined(GameObject sourcePrefab, GameObject compositeParent, List<Matrix4x4> transforms, out GameObject meshObj)
    {
        meshObj = null;
        if (transforms.Count == 0)
        {
            return null;
        }
        MeshFilter lod0 = FindLOD0(sourcePrefab);
        if (lod0 == null)
        {
            return null;
        }
        Mesh source = lod0.sharedMesh;
        Material[] materials = lod0.GetComponent<MeshRenderer>().sharedMaterials;
        // As in the threaded path, the source child's own offset is folded into every placement.
        Matrix4x4 local = Matrix4x4.TRS(lod0.transform.localPosition, lod0.transform.localRotation, lod0.transform.localScale);
        List<CombineInstance> instances = new List<CombineInstance>();
        foreach (Matrix4x4 t in transforms)
        {
            CombineInstance ci = default(CombineInstance);
            ci.mesh = source;
            // Each instance reuses the same source mesh with its own matrix.
            ci.transform = t * local;
            instances.Add(ci);
        }
        Mesh combined = new Mesh();
        combined.indexFormat = IndexFormat.UInt32;
        // mergeSubMeshes is true, so all copies end up in one submesh. useMatrices is true, so
        // each instance's transform is baked into its vertices.
        combined.CombineMeshes(instances.ToArray(), true, true);
        meshObj = new GameObject(sourcePrefab.name + "_Combined");
        meshObj.layer = sourcePrefab.layer;
        meshObj.transform.SetParent(compositeParent.transform, false);
        meshObj.AddComponent<MeshFilter>().sharedMesh = combined;
        meshObj.AddComponent<MeshRenderer>().sharedMaterials = materials;
        return combined;
    }

    /// <summary>Replaces every material on the prefab with blackmarble_2x2x1's material.</summary>
    private static void InfuseCryptMaterial(GameObject prefab)
    {
        if (prefab == null)
        {
            return;
        }
        // The donor material is looked up again on each call. It comes from the first MeshRenderer
        // found under blackmarble_2x2x1.
        Material donor = null;
        GameObject donorPrefab = PrefabManager.Instance.GetPrefab("blackmarble_2x2x1");
        if (donorPrefab != null)
        {
            MeshRenderer mr = donorPrefab.GetComponentInChildren<MeshRenderer>();
            if (mr != null)
            {
                donor = mr.sharedMaterial;
            }
        }
        if (donor == null)
        {
            Jotunn.Logger.LogWarning("[Avalor][FAIL] InfuseCryptMaterial could not find a donor material for " + prefab.name + " - it will keep its original vanilla appearance.");
            return;
        }
        // Every slot of every renderer is replaced with the one donor material, including
        // renderers on inactive children. The slot count per renderer stays the same.
        foreach (MeshRenderer renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
        {
            Material[] mats = renderer.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                mats[i] = donor;
            }
            renderer.sharedMaterials = mats;
        }
    }

    /// <summary>
    /// Clamps a size to at least 1 mm so the fitting divisions below never divide by zero on a flat
    /// axis.
    /// </summary>
    private static float Sz(float v)
    {
        return Mathf.Max(0.001f, v);
    }

    /// <summary>Replaces the composite's children with the bundle's authored module, oriented by
    /// its thin axis and detail face: 'W' walls (6.9 x 4.3 m, baked two-sided), 'C' ceilings
    /// facing down and 'F' floors facing up (6.4 x 6.4 m).</summary>
    private static void DressCompositeWithAuthored(GameObject composite, string moduleName, char kind)
    {
        // Returns without touching the composite when the bundle, mesh or material is missing, so
        // the merged vanilla tiles stay as the fallback look.
        if (composite == null || !AvalorKitBundle.Available) return;
        Mesh mesh = AvalorKitBundle.GetMesh(moduleName);
        if (mesh == null) return;
        Material material = AvalorKitBundle.GetMaterial(moduleName);
        if (material == null) return;

        // Children are collected first and destroyed afterwards, because destroying them while
        // iterating the transform would skip entries.
        List<GameObject> old = new List<GameObject>();
        foreach (Transform child in composite.transform)
        {
            old.Add(child.gameObject);
        }
        foreach (GameObject go in old)
        {
            UnityEngine.Object.DestroyImmediate(go);
        }

        // The mesh's thinnest bounds axis is treated as the slab's thickness. Of the other two
        // axes, the larger becomes wide and the smaller becomes tall.
        Bounds b = mesh.bounds;
        int thin = ThinAxis(b.size);
        OtherAxes(thin, b.size, out int wide, out int tall);
        // The source normal points out of the face with more area, the detail face. Aligning this
        // vector with dstNormal makes the detailed side face the room.
        Vector3 srcNormal = Axis(thin) * DetailSign(mesh, thin);
        Vector3 srcUp = Axis(wide);

        Vector3 dstNormal;
        Vector3 dstUp;
        float width;
        float height;
        float depth;
        Vector3 centre;
        // 'W' walls face +Z and are fitted 6.9 × 4.3 × 0.4 m centred at (0, 2, 0.2). 'C' ceilings
        // face down, 6.4 × 6.4 × 0.4 m at y = −0.56, spanning −0.76 to −0.36. Floors ('F' and any
        // other kind) face up at y = −0.2, so their top is at y = 0.
        if (kind == 'W')
        {
            dstNormal = Vector3.forward;
            dstUp = Vector3.right;
            width = 6.9f;
            height = 4.3f;
            depth = 0.4f;
            centre = new Vector3(0f, 2f, 0.2f);
        }
        else if (kind == 'C')
        {
            dstNormal = Vector3.down;
            dstUp = Vector3.right;
            width = 6.4f;
            height = 6.4f;
            depth = 0.4f;
            centre = new Vector3(0f, -0.56f, 0f);
        }
        else
        {
            dstNormal = Vector3.up;
            dstUp = Vector3.right;
            width = 6.4f;
            height = 6.4f;
            depth = 0.4f;
            centre = new Vector3(0f, -0.2f, 0f);
        }

        // This rotation takes the mesh's detail-face normal to dstNormal and its wide axis to
        // dstUp. The two source vectors lie on different bounds axes, so they are never parallel
        // and LookRotation is well defined.
        Quaternion rot = Quaternion.LookRotation(dstNormal, dstUp) * Quaternion.Inverse(Quaternion.LookRotation(srcNormal, srcUp));
        Vector3 scale = Vector3.one;
        // Scale is set on the mesh's own axes, before rotation, because a Transform or TRS matrix
        // applies scale first. For example, a wide axis 3.2 m raw fits 6.4 m with a factor of 2.
        scale[wide] = width / Sz(b.size[wide]);
        scale[tall] = height / Sz(b.size[tall]);
        scale[thin] = depth / Sz(b.size[thin]);
        // Offsets by the rotated, scaled bounds centre so the mesh's centre lands exactly on the
        // chosen centre, whatever pivot the module was authored with.
        Vector3 pos = centre - rot * Vector3.Scale(scale, b.center);

        Mesh shown = mesh;
        if (kind == 'W')
        {
            // bake front + 180 deg copy into one mesh so the wall reads from both sides
            Matrix4x4 front = Matrix4x4.TRS(pos, rot, scale);
            // The back copy is the front one turned 180° about the prefab's Y axis. With the front
            // centred at z = 0.2, the back copy centres near z = −0.2, and the two form one
            // two-sided wall.
            Matrix4x4 back = Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0f, 180f, 0f), Vector3.one) * front;
            Mesh twoSided = new Mesh();
            twoSided.name = moduleName + "_twosided";
            twoSided.indexFormat = IndexFormat.UInt32;
            shown = twoSided;
            shown.CombineMeshes(new CombineInstance[]
            {
                new CombineInstance { mesh = mesh, transform = front },
                new CombineInstance { mesh = mesh, transform = back },
            }, true, true);
            shown.RecalculateBounds();
        }

        GameObject lod = new GameObject(moduleName + "_LOD0");
        lod.transform.SetParent(composite.transform, false);
        // Walls already have their placement baked into the two-sided mesh, so their child keeps
        // an identity transform. Floors and ceilings use the source mesh and get the fit through
        // the transform.
        if (kind != 'W')
        {
            lod.transform.localScale = scale;
            lod.transform.localRotation = rot;
            lod.transform.localPosition = pos;
        }
        lod.AddComponent<MeshFilter>().sharedMesh = shown;
        lod.AddComponent<MeshRenderer>().sharedMaterial = material;
        lod.layer = composite.layer;

        // For walls the logged fit is the baked mesh's bounds, which covers both faces. For other
        // kinds it is the scaled raw size.
        if (MistsofAvalorPlugin.DebugLogging != null && MistsofAvalorPlugin.DebugLogging.Value)
        {
            Vector3 fit = kind == 'W' ? shown.bounds.size : Vector3.Scale(scale, b.size);
            Jotunn.Logger.LogInfo(string.Format("[Avalor] authored '{0}' -> {1} [{2}]: raw {3:F2} ", moduleName, composite.name, kind, b.size)
                + string.Format("thinAxis={0} detail={1}{2} fit {3:F2}", "XYZ"[thin], DetailSign(mesh, thin) > 0 ? "+" : "-", "XYZ"[thin], fit));
        }
    }

    /// <summary>Mutes the portal's renderers and stands two authored pillars (portalpillar, else
    /// portalArch) either side of a PortalGap mouth, toed in by PortalToeIn degrees, each with a box collider.</summary>
    private static bool DressPortalWithAuthored(GameObject portal, float targetHeight)
    {
        // Returns false, leaving the vanilla portal visible, when the bundle or both pillar
        // modules are unavailable. CreateOverworldPortal then falls back to the 2.5 m presence.
        if (portal == null || !AvalorKitBundle.Available) return false;
        // Prefers a dedicated pillar mesh. Otherwise it uses portalArch as the pillar shape.
        string module = AvalorKitBundle.GetMesh("portalpillar") != null ? "portalpillar" : "portalArch";
        Mesh mesh = AvalorKitBundle.GetMesh(module);
        if (mesh == null) return false;
        Material material = AvalorKitBundle.GetMaterial(module);
        if (material == null) return false;

        foreach (MeshRenderer mr in portal.GetComponentsInChildren<MeshRenderer>(true))
        {
            mr.enabled = false;
        }

        // Same axis pick as the torch: the longest axis stands up, the larger of the other two is
        // the face width across the gap, and the smallest is the depth.
        Bounds b = mesh.bounds;
        int up = LongAxis(b.size);
        OtherAxes(up, b.size, out int face, out int depth);
        Quaternion src = Quaternion.LookRotation(Axis(depth), Axis(up));
        // Turns the mesh so its long axis is +Y and its depth axis faces +Z, the way a player
        // looks through the gateway.
        Quaternion stand = Quaternion.LookRotation(Vector3.forward, Vector3.up) * Quaternion.Inverse(src);
        // One uniform scale sets the pillar height to targetHeight. For example, a 3.5 m tall mesh
        // fitted to 7 m gets a scale of 2.
        float scale = targetHeight / Sz(b.size[up]);
        float halfWidth = b.size[face] * scale * 0.5f;
        // Each pillar's centre is half the gap plus half its own width from the middle. With a 1.2
        // m wide scaled pillar, the offset is 1.6 + 0.6 = 2.2 m, for a 4.4 m span.
        float offset = PortalGap * 0.5f + halfWidth;

        for (int side = 0; side < 2; side++)
        {
            float sign = side == 0 ? -1f : 1f;
            GameObject pillar = new GameObject(side == 0 ? "AvalorPillar_L" : "AvalorPillar_R");
            pillar.transform.SetParent(portal.transform, false);
            pillar.transform.localScale = new Vector3(scale, scale, scale);
            // The left pillar (sign −1) turns by +6° and the right one by −6°. The yaw is applied
            // after standing the mesh upright.
            Quaternion rot = Quaternion.Euler(0f, -sign * PortalToeIn, 0f) * stand;
            pillar.transform.localRotation = rot;
            // Subtracting the rotated, scaled bounds centre puts each pillar's centre at (±offset,
            // half height, 0), whatever pivot the mesh was authored with.
            Vector3 c = rot * Vector3.Scale(Vector3.one * scale, b.center);
            pillar.transform.localPosition = new Vector3(sign * offset - c.x, targetHeight * 0.5f - c.y, -c.z);
            pillar.AddComponent<MeshFilter>().sharedMesh = mesh;
            pillar.AddComponent<MeshRenderer>().sharedMaterial = material;
            pillar.layer = portal.layer;

            // The boxes sit on the portal root, not on the pillars, so they are not rotated by the
            // toe-in. They are 85 % of the pillar's width and 70 % of its depth.
            BoxCollider col = portal.AddComponent<BoxCollider>();
            col.size = new Vector3(b.size[face] * scale * 0.85f, targetHeight, b.size[depth] * scale * 0.7f);
            col.center = new Vector3(sign * offset, targetHeight * 0.5f, 0f);
        }

        if (MistsofAvalorPlugin.DebugLogging != null && MistsofAvalorPlugin.DebugLogging.Value)
        {
            Jotunn.Logger.LogInfo(string.Format("[Avalor] authored '{0}' -> twin-pillar gateway: raw {1:F2} ", module, b.size)
                + string.Format("(up={0} face={1}) scale {2:F2}, pillar {3:F2}w x ", "XYZ"[up], "XYZ"[face], scale, b.size[face] * scale)
                + string.Format("{0:F2}h, gap {1:F2}, span {2:F2}m", targetHeight, PortalGap, 2f * offset));
        }
        return true;
    }

    /// <summary>Green glow light, walk-in approach trigger, rune VFX and tinted portal effects.</summary>
    private static void AddPortalPresence(GameObject portal, float targetHeight)
    {
        // The glow sits at mid-gate height, 3.5 m for a 7 m gate. TintPortalVfx recognises it by
        // this name and leaves its colour alone.
        GameObject glow = new GameObject("AvalorPortalGlow");
        glow.transform.SetParent(portal.transform, false);
        glow.transform.localPosition = new Vector3(0f, targetHeight * 0.5f, 0f);
        Light light = glow.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = AvalorGreen;
        light.range = 20f;
        light.intensity = 1.35f;
        light.shadows = LightShadows.None;
        glow.AddComponent<AvalorPortalGlow>();

        // The trigger is centred at 35 % of the gate height with a height of 70 %, so it spans
        // from the ground up. At 7 m that is a box 2.88 × 4.9 × 3 m from y 0 to 4.9.
        GameObject approach = new GameObject("AvalorPortalApproach");
        approach.transform.SetParent(portal.transform, false);
        approach.transform.localPosition = new Vector3(0f, targetHeight * 0.35f, 0f);
        approach.layer = portal.layer;
        BoxCollider trigger = approach.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        // The trigger is 90 % of the gap wide, so it fits between the pillars, and 3 m deep to
        // catch players approaching from either side.
        trigger.size = new Vector3(PortalGap * 0.9f, targetHeight * 0.7f, 3f);
        approach.AddComponent<AvalorPortalWalkTrigger>();

        // The rune effect is sized from the same gap and height as the trigger, so both line up
        // with the gateway.
        AvalorPortalRuneVFX runes = portal.AddComponent<AvalorPortalRuneVFX>();
        runes.Colour = AvalorGreen;
        runes.GateWidth = PortalGap;
        runes.GateHeight = targetHeight;
        TintPortalVfx(portal, targetHeight);
    }

    /// <summary>
    /// Recolours whatever lights and particles the cloned portal still carries. It runs last in
    /// AddPortalPresence, after the glow light has been added.
    /// </summary>
    private static void TintPortalVfx(GameObject portal, float targetHeight)
    {
        // Every light except the added glow is tinted green; the name check is how the glow is
        // told apart.
        foreach (Light light in portal.GetComponentsInChildren<Light>(true))
        {
            if (light.gameObject.name != "AvalorPortalGlow")
            {
                light.color = AvalorGreen;
            }
        }
        foreach (ParticleSystem ps in portal.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Each particle system is moved to the trigger's height and scaled up 2.2 times.
            // Hierarchy scaling mode makes the system honour that transform scale.
            ps.transform.localScale = Vector3.one * 2.2f;
            ps.transform.localPosition = new Vector3(0f, targetHeight * 0.35f, 0f);
            ParticleSystem.MainModule main = ps.main;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.startColor = new ParticleSystem.MinMaxGradient(AvalorGreen);
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            // An existing colour-over-lifetime curve is replaced with white fading to transparent.
            // Since this gradient multiplies the start colour, particles stay green and fade out
            // over their lifetime.
            if (col.enabled)
            {
                Gradient gradient = new Gradient();
                gradient.SetKeys(
                    new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
                col.color = new ParticleSystem.MinMaxGradient(gradient);
            }
        }
    }

    /// <summary>
    /// Builds the same 6 × 4 m collider wall as Avalor_CompositeWall, with the same 12 merged
    /// vanilla tiles, then dresses it with the given module. Jotunn creation failure is logged and
    /// nothing is registered.
    /// </summary>
    private static void CreateWallVariant(string prefabName, string moduleName, GameObject wallPrefab)
    {
        GameObject wallVar = PrefabManager.Instance.CreateEmptyPrefab(prefabName, true);
        if (wallVar == null)
        {
            Jotunn.Logger.LogError("[Avalor][FAIL] CreateWallVariant: '" + prefabName + "' could not be created, so the maze falls back to the plain wall wherever this variant was picked.");
            return;
        }
        UnityEngine.Object.DestroyImmediate(wallVar.GetComponent<MeshRenderer>());
        UnityEngine.Object.DestroyImmediate(wallVar.GetComponent<MeshFilter>());
        wallVar.layer = 10;
        ZNetView zv = wallVar.GetComponent<ZNetView>();
        if (zv != null) { zv.m_persistent = true; }
        // The same collider size and centre as the main composite wall, so all variants fill the
        // same cell.
        BoxCollider col = wallVar.AddComponent<BoxCollider>();
        col.size = new Vector3(6f, 4f, 0.5f);
        col.center = new Vector3(0f, 2f, 0f);
        // Only receives merged tiles when the raw Avalor_Wall clone exists; otherwise the dressing
        // below is the only visual.
        if (wallPrefab != null)
        {
            List<Matrix4x4> wallTransforms = new List<Matrix4x4>();
            for (float x = -2f; x <= 2f; x += 2f)
            {
                for (float y = 0f; y <= 3f; y += 1f)
                {
                    wallTransforms.Add(Matrix4x4.TRS(new Vector3(x, y, 0f), Quaternion.identity, Vector3.one));
                }
            }
            CombineTileMeshes(wallPrefab, wallVar, wallTransforms, false);
        }
        // When the bundle lacks this module, the variant keeps the merged vanilla tiles and looks
        // like the plain composite wall.
        DressCompositeWithAuthored(wallVar, moduleName, 'W');
        PrefabManager.Instance.AddPrefab(new CustomPrefab(wallVar, false));
    }

    /// <summary>
    /// Floor variant: the composite floor dressed with another authored floor module.
    /// </summary>
    private static void CreateFloorVariant(string prefabName, string moduleName, GameObject floorPrefab)
    {
        // Same build as the composite floor: a 6 × 0.5 × 6 m collider from y 0 to 0.5, a 3 × 3
        // merged tile grid, then the authored module under the 'F' placement.
        GameObject floorVar = PrefabManager.Instance.CreateEmptyPrefab(prefabName, true);
        if (floorVar == null)
        {
            Jotunn.Logger.LogError("[Avalor][FAIL] CreateFloorVariant: '" + prefabName + "' could not be created, so the maze falls back to the plain floor wherever this variant was picked.");
            return;
        }
        UnityEngine.Object.DestroyImmediate(floorVar.GetComponent<MeshRenderer>());
        UnityEngine.Object.DestroyImmediate(floorVar.GetComponent<MeshFilter>());
        floorVar.layer = 10;
        ZNetView zv = floorVar.GetComponent<ZNetView>();
        if (zv != null) { zv.m_persistent = true; }
        BoxCollider col = floorVar.AddComponent<BoxCollider>();
        col.size = new Vector3(6f, 0.5f, 6f);
        col.center = new Vector3(0f, 0.25f, 0f);
        if (floorPrefab != null)
        {
            List<Matrix4x4> floorTransforms = new List<Matrix4x4>();
            for (float x = -2f; x <= 2f; x += 2f)
            {
                for (float z = -2f; z <= 2f; z += 2f)
                {
                    floorTransforms.Add(Matrix4x4.TRS(new Vector3(x, 0f, z), Quaternion.identity, Vector3.one));
                }
            }
            CombineTileMeshes(floorPrefab, floorVar, floorTransforms, false);
        }
        DressCompositeWithAuthored(floorVar, moduleName, 'F');
        PrefabManager.Instance.AddPrefab(new CustomPrefab(floorVar, false));
    }

    /// <summary>
    /// Maps an axis index to its unit vector: 0 is X, 1 is Y, and any other value is Z.
    /// </summary>
    private static Vector3 Axis(int i)
    {
        switch (i)
        {
            case 0:
                return Vector3.right;
            case 1:
                return Vector3.up;
        }
        return Vector3.forward;
    }

    /// <summary>
    /// Returns the index of the smallest component. Ties go to X first, then Y, so a 1 × 1 × 2 mesh
    /// reports X as thin.
    /// </summary>
    private static int ThinAxis(Vector3 s)
    {
        if (s.x <= s.y && s.x <= s.z) return 0;
        return s.y <= s.z ? 1 : 2;
    }

    /// <summary>
    /// Returns the index of the largest component, with the same tie order as ThinAxis: X wins over
    /// Y, and Y over Z.
    /// </summary>
    private static int LongAxis(Vector3 s)
    {
        if (s.x >= s.y && s.x >= s.z) return 0;
        return s.y >= s.z ? 1 : 2;
    }

    /// <summary>The two axes other than <i>ni</i>, larger first.</summary>
    private static void OtherAxes(int ni, Vector3 s, out int ui, out int wi)
    {
        // The other two indices come in cyclic order after ni, then are swapped if needed so ui
        // holds the larger size. For ni = 1 and size (3, 5, 2), a = 2 and b = 0, and since 2 < 3,
        // ui = 0 and wi = 2. On a tie the cyclic order is kept.
        int a = (ni + 1) % 3;
        int b = (ni + 2) % 3;
        if (s[a] >= s[b])
        {
            ui = a;
            wi = b;
            return;
        }
        ui = b;
        wi = a;
    }

    /// <summary>+1 or -1: which side of <i>axis</i> carries more face area (the detail face). Cached per mesh and axis.</summary>
    private static int DetailSign(Mesh mesh, int axis)
    {
        // Different axes of one mesh get distinct keys, for example id × 4 + 0, 1 and 2.
        int key = mesh.GetInstanceID() * 4 + axis;
        if (_detailSign.TryGetValue(key, out int cached))
        {
            return cached;
        }
        int sign = 1;
        try
        {
            Vector3[] verts = mesh.vertices;
            int[] tris = mesh.triangles;
            Vector3 dir = Axis(axis);
            double plus = 0d;
            double minus = 0d;
            // Each triangle's area is half the length of its edge cross product. Only triangles
            // whose normal is within about 66° of the axis (dot above 0.4) or of its opposite (dot
            // below −0.4) count, so side faces are ignored.
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 cross = Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]);
                float area = cross.magnitude * 0.5f;
                if (area <= 0f) continue;
                // The normal follows the triangle's winding order, so a face counts on the side it
                // faces out of.
                float d = Vector3.Dot(cross.normalized, dir);
                if (d > 0.4f)
                {
                    plus += area;
                }
                else if (d < -0.4f)
                {
                    minus += area;
                }
            }
            // Ties, and meshes with no qualifying triangles, keep +1.
            if (minus > plus)
            {
                sign = -1;
            }
        }
        catch (Exception e)
        {
            Jotunn.Logger.LogWarning("[Avalor][FAIL] could not measure detail face of '" + mesh.name + "' - assuming +axis. " + e.Message);
        }
        // The result is cached even when measuring failed, so a mesh that threw is not measured
        // again and stays at +1.
        _detailSign[key] = sign;
        return sign;
    }

    /// <summary>
    /// Handler for the vanilla-locations event, run once. It attaches the portal spawner to
    /// StartTemple only if CreateOverworldPortal managed to register its prefab, because the
    /// spawner places that portal.
    /// </summary>
    private static void RegisterLocations()
    {
        if (PrefabManager.Instance.GetPrefab("Avalor_OverworldPortal") != null)
        {
            GameObject temple = PrefabManager.Instance.GetPrefab("StartTemple");
            if (temple != null)
            {
                temple.AddComponent<AvalorPortalSpawner>();
            }
            else
            {
                Jotunn.Logger.LogError("[Avalor][FAIL] StartTemple prefab not found - the portal spawner has nowhere to live, so no Avalor gate, clearing, graveyard or processional avenue will ever be built in this world.");
            }
        }
        else
        {
            Jotunn.Logger.LogError("[Avalor][FAIL] Avalor_OverworldPortal was never registered, so CreateOverworldPortal did not complete - the portal spawner is not attached to StartTemple and no Avalor gate will be built.");
        }
        // Detaches after one run so the spawner is not added to StartTemple a second time if the
        // event fires again.
        ZoneManager.OnVanillaLocationsAvailable -= RegisterLocations;
    }
}

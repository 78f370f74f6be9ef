// Stand-in for the game (Valheim's assembly): the vanilla content table, blank placeholder prefabs for every vanilla name the plug-in looks up
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public static class VanillaContent
{
    private static readonly string[] Materials =
    {
        "Amber", "AmberPearl", "Iron", "Silver", "Crystal", "LinenThread", "Ruby", "BlackMetal", "Eitr", "YggdrasilWood",
        "ScaleHide", "Carapace", "Mandible", "Wisp", "Softtissue", "BlackCore", "MoltenCore", "BlackMarble", "Bilebag",
        "GemstoneRed", "GemstoneBlue", "GemstoneGreen", "Flametal", "FlametalOre", "AskHide", "Grausten", "Sulfur",
        "ProustitePowder", "CelestialFeather", "BonemawSerpentScale", "Jade", "BoneFragments",
    };

    private static readonly string[] Shields = { "ShieldWood", "ShieldBronzeBuckler", "ShieldIronBuckler", "ShieldSerpentscale", "ShieldCarapace" };

    private static readonly string[] BossStones =
    {
        "BossStone_Eikthyr", "BossStone_TheElder", "BossStone_Bonemass", "BossStone_DragonQueen", "BossStone_GoblinKing", "BossStone_SeekerQueen",
    };

    private static readonly string[] Props =
    {
        "bone_stack", "stone_pile", "wood_stack", "Chain", "dvergrprops_crate", "dvergrprops_barrel", "dvergrprops_crate_long",
        "dvergrprops_banner", "dvergrprops_hooknchain", "MountainGraveStone01", "Bush01",
    };

    private static readonly string[] Pickables =
    {
        "Pickable_SunkenCryptRandom", "Pickable_ForestCryptRandom", "Pickable_ForestCryptRemains01", "Pickable_ForestCryptRemains02",
        "Pickable_ForestCryptRemains03", "Pickable_ForestCryptRemains04",
    };

    private static Material s_stone;

    public static void Build()
    {
        s_stone = new Material(Shader.Find("Standard")) { name = "stone" };
        BuildItems();
        BuildCharacters();
        BuildPieces();
        BuildWorldObjects();
        BuildStartTemple();
    }

    // ---- items ----

    private static void BuildItems()
    {
        Item("Coins", ItemDrop.ItemData.ItemType.Material, 999);
        foreach (string name in Materials) Item(name, ItemDrop.ItemData.ItemType.Material, 50);
        Item("SurtlingCore", ItemDrop.ItemData.ItemType.Material, 20);
        Item("VoltureEgg", ItemDrop.ItemData.ItemType.Material, 20);
        Item("MorgenHeart", ItemDrop.ItemData.ItemType.Material, 20);
        Item("CryptKey", ItemDrop.ItemData.ItemType.Misc, 1);
        foreach (string name in Shields) Item(name, ItemDrop.ItemData.ItemType.Shield, 1);
        Sword("THSwordSlayerNature", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 110f, 40f, 28f);
        Sword("SwordNiedhoggNature", ItemDrop.ItemData.ItemType.OneHandedWeapon, 90f, 30f, 16f);
    }

    private static ItemDrop Item(string name, ItemDrop.ItemData.ItemType type, int maxStack)
    {
        GameObject go = Prefab(name);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = Token("item_", name);
        shared.m_itemType = type;
        shared.m_maxStackSize = maxStack;
        drop.m_itemData.m_dropPrefab = go;
        Box(go, new Vector3(0.4f, 0.2f, 0.4f), new Vector3(0f, 0.1f, 0f));
        ObjectDB.instance.m_items.Add(go);
        return drop;
    }

    private static void Sword(string name, ItemDrop.ItemData.ItemType type, float slash, float poison, float stamina)
    {
        ItemDrop drop = Item(name, type, 1);
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_damages.m_slash = slash;
        shared.m_damages.m_poison = poison;
        shared.m_damagesPerLevel.m_slash = 6f;
        shared.m_attackForce = 50f;
        shared.m_maxDurability = 200f;
        shared.m_durabilityPerLevel = 50f;
        shared.m_maxQuality = 4;
        shared.m_backstabBonus = 3f;
        shared.m_attack.m_attackStamina = stamina;
        shared.m_secondaryAttack.m_attackStamina = stamina * 1.5f;
        GameObject go = drop.gameObject;
        Block(Child(go, "attach", Vector3.zero), new Vector3(0.1f, 0.1f, 1.4f), new Vector3(0f, 0f, 0.7f), false);
        GameObject glow = Child(go, "effects", new Vector3(0f, 0f, 0.7f));
        glow.AddComponent<Light>().color = new Color(0.4f, 0.9f, 0.3f);
        glow.AddComponent<LightFlicker>();
        glow.AddComponent<LightLod>();
        glow.AddComponent<ParticleSystem>();
    }

    // ---- players and creatures ----

    private static void BuildCharacters()
    {
        GameObject player = Prefab("Player", persistent: false);
        Player p = player.AddComponent<Player>();
        p.m_name = "Player";
        p.m_health = 25f;
        p.m_faction = Character.Faction.Players;
        p.m_eye = Child(player, "EyePos", new Vector3(0f, 1.6f, 0f)).transform;
        Rigidbody body = player.AddComponent<Rigidbody>();
        body.useGravity = false;
        Box(player, new Vector3(1f, 2f, 1f), new Vector3(0f, 1f, 0f));

        GameObject grave = Prefab("Player_tombstone");
        grave.AddComponent<TombStone>();
        Container container = grave.AddComponent<Container>();
        container.m_name = Token("piece_", "Tombstone");
        container.m_width = 8;
        container.m_height = 4;
        grave.AddComponent<Rigidbody>().useGravity = false;
        Box(grave, new Vector3(0.8f, 1.2f, 0.4f), new Vector3(0f, 0.6f, 0f));

        Creature("Draugr", 100f, 20f, Character.Faction.Undead, ("Coins", 5, 15, 0.5f), ("Amber", 1, 1, 0.1f));
        Creature("Draugr_Elite", 210f, 35f, Character.Faction.Undead, ("Coins", 10, 30, 0.7f));
        Creature("Draugr_Ranged", 100f, 18f, Character.Faction.Undead, ("Coins", 5, 15, 0.5f));
        Creature("Skeleton", 40f, 15f, Character.Faction.Undead, ("BoneFragments", 1, 2, 1f));
        Creature("Skeleton_Poison", 100f, 25f, Character.Faction.Undead, ("BoneFragments", 1, 3, 1f));
        Creature("Wraith", 100f, 30f, Character.Faction.Undead, ("Coins", 5, 20, 0.5f));
        Creature("Ghost", 60f, 15f, Character.Faction.Undead, ("BoneFragments", 1, 1, 0.5f));
        Creature("Charred_Melee", 400f, 45f, Character.Faction.Demon, ("Coins", 10, 40, 0.5f), ("FlametalOre", 1, 2, 0.2f));
        Creature("Charred_Archer", 200f, 35f, Character.Faction.Demon, ("Coins", 10, 30, 0.5f));
        Creature("Charred_Mage", 300f, 50f, Character.Faction.Demon, ("Coins", 10, 30, 0.5f));
        Creature("Charred_Twitcher", 100f, 25f, Character.Faction.Demon, ("BoneFragments", 1, 2, 0.5f));
        Creature("Skeleton_Hildir_nochest", 1000f, 60f, Character.Faction.Undead, ("Coins", 50, 100, 1f));
        Creature("Charred_Melee_Dyrnwyn", 1200f, 70f, Character.Faction.Demon, ("Coins", 50, 100, 1f));
    }

    private static void Creature(string name, float health, float damage, Character.Faction faction, params (string item, int min, int max, float chance)[] drops)
    {
        GameObject go = Prefab(name);
        Humanoid body = go.AddComponent<Humanoid>();
        body.m_name = Token("enemy_", name);
        body.m_health = health;
        body.m_faction = faction;
        body.m_eye = Child(go, "EyePos", new Vector3(0f, 1.6f, 0f)).transform;
        go.AddComponent<MonsterAI>().m_attackDamage = damage;
        CharacterDrop characterDrop = go.AddComponent<CharacterDrop>();
        foreach ((string item, int min, int max, float chance) in drops)
        {
            characterDrop.m_drops.Add(new CharacterDrop.Drop { m_prefab = ZNetScene.instance.GetPrefab(item), m_amountMin = min, m_amountMax = max, m_chance = chance });
        }
        Box(go, new Vector3(0.8f, 1.9f, 0.8f), new Vector3(0f, 0.95f, 0f));
    }

    // ---- build pieces ----

    private static void BuildPieces()
    {
        Block(Piece("stone_wall_2x1"), new Vector3(2f, 1f, 0.5f), new Vector3(0f, 0.5f, 0f), true);
        Block(Piece("stone_floor_2x2"), new Vector3(2f, 0.5f, 2f), new Vector3(0f, -0.25f, 0f), true);
        Block(Piece("wood_stair"), new Vector3(2f, 2f, 2f), new Vector3(0f, 1f, 0f), true);
        Block(Piece("blackmarble_2x2x1"), new Vector3(2f, 2f, 1f), new Vector3(0f, 1f, 0f), true);
        Block(Piece("piece_sharpstakes"), new Vector3(2f, 1.5f, 1f), new Vector3(0f, 0.75f, 0f), true);

        GameObject ruin = Piece("stone_wall_4x2");
        WearNTear states = ruin.GetComponent<WearNTear>();
        states.m_new = Block(Child(ruin, "new", Vector3.zero), new Vector3(4f, 2f, 0.5f), new Vector3(0f, 1f, 0f), false);
        states.m_worn = Block(Child(ruin, "worn", Vector3.zero), new Vector3(4f, 1.8f, 0.45f), new Vector3(0f, 0.9f, 0f), false);
        states.m_broken = Block(Child(ruin, "broken", Vector3.zero), new Vector3(4f, 1f, 0.4f), new Vector3(0f, 0.5f, 0f), false);
        states.m_worn.SetActive(false);
        states.m_broken.SetActive(false);
        Box(ruin, new Vector3(4f, 2f, 0.5f), new Vector3(0f, 1f, 0f));

        Block(Piece("iron_grate"), new Vector3(2f, 2f, 0.2f), new Vector3(0f, 1f, 0f), true).AddComponent<Door>();
        Chest("piece_chest_wood", 5, 2, new Vector3(1.5f, 0.8f, 0.8f));
        Chest("piece_chest_blackmetal", 6, 4, new Vector3(2f, 1f, 1f));
        Block(Piece("forge"), new Vector3(2f, 1.5f, 1.5f), new Vector3(0f, 0.75f, 0f), true).AddComponent<CraftingStation>().m_name = Token("piece_", "forge");
        Torch("piece_groundtorch_blue", new Color(0.3f, 0.5f, 1f));
        Torch("piece_walltorch", new Color(1f, 0.6f, 0.3f));
        for (int i = 1; i <= 5; i++) Block(Piece("piece_banner0" + i), new Vector3(1f, 2f, 0.1f), new Vector3(0f, 1f, 0f), true);
        Piece("paved_road").AddComponent<TerrainModifier>();

        GameObject portal = Piece("portal_stone");
        portal.AddComponent<TeleportWorld>();
        Box(portal, new Vector3(0.6f, 3f, 0.6f), new Vector3(-1.4f, 1.5f, 0f));
        Box(portal, new Vector3(0.6f, 3f, 0.6f), new Vector3(1.4f, 1.5f, 0f));
        GameObject trigger = Child(portal, "TeleportTrigger", Vector3.zero);
        trigger.AddComponent<TeleportWorldTrigger>();
        Box(trigger, new Vector3(2f, 2.5f, 1f), new Vector3(0f, 1.25f, 0f), true);
        GameObject found = Child(portal, "_target_found_red", new Vector3(0f, 1.5f, 0f));
        found.AddComponent<Light>().color = new Color(1f, 0.3f, 0.2f);
        found.SetActive(false);
    }

    private static GameObject Piece(string name)
    {
        GameObject go = Prefab(name);
        go.AddComponent<Piece>().m_name = Token("piece_", name.StartsWith("piece_") ? name.Substring(6) : name);
        go.AddComponent<WearNTear>();
        return go;
    }

    private static void Chest(string name, int width, int height, Vector3 size)
    {
        GameObject go = Block(Piece(name), size, new Vector3(0f, size.y / 2f, 0f), true);
        Container container = go.AddComponent<Container>();
        container.m_name = go.GetComponent<Piece>().m_name;
        container.m_width = width;
        container.m_height = height;
    }

    private static void Torch(string name, Color color)
    {
        GameObject go = Piece(name);
        go.AddComponent<Fireplace>();
        Box(go, new Vector3(0.3f, 1.5f, 0.3f), new Vector3(0f, 0.75f, 0f));
        GameObject fire = Child(go, "fire", new Vector3(0f, 1.5f, 0f));
        fire.AddComponent<Light>().color = color;
        fire.AddComponent<LightFlicker>();
        fire.AddComponent<LightLod>();
        fire.AddComponent<ParticleSystem>();
    }

    // ---- world objects ----

    private static void BuildWorldObjects()
    {
        foreach (string name in BossStones) Stone(Prefab(name));
        Block(Prefab("Rock_3"), new Vector3(3f, 3f, 3f), new Vector3(0f, 1.5f, 0f), true).AddComponent<Destructible>();
        Block(Prefab("rock4_coast"), new Vector3(4f, 2f, 4f), new Vector3(0f, 1f, 0f), true).AddComponent<Destructible>();
        Block(Prefab("StoneBlock_Fracture"), new Vector3(2f, 2f, 2f), new Vector3(0f, 1f, 0f), true).AddComponent<MineRock5>();
        foreach (string name in Props) Box(Prefab(name), new Vector3(1f, 1f, 1f), new Vector3(0f, 0.5f, 0f));
        foreach (string name in Pickables)
        {
            GameObject go = Prefab(name);
            go.AddComponent<Pickable>();
            Box(go, new Vector3(0.5f, 0.3f, 0.5f), new Vector3(0f, 0.15f, 0f));
        }
        Container skeletonChest = Prefab("crypt_skeleton_chest").AddComponent<Container>();
        skeletonChest.m_name = Token("piece_", "crypt_skeleton_chest");
        Box(skeletonChest.gameObject, new Vector3(1.2f, 0.6f, 0.6f), new Vector3(0f, 0.3f, 0f));
        Tree("SwampTree1", 8f);
        Tree("Beech1", 10f);
        foreach (string name in new[] { "Spawner_DraugrPile", "BonePileSpawner" })
        {
            GameObject go = Prefab(name);
            go.AddComponent<SpawnArea>();
            Box(go, new Vector3(2f, 1f, 2f), new Vector3(0f, 0.5f, 0f));
        }
        Prefab("vfx_swamp_mist").AddComponent<ParticleSystem>();
        Prefab("vfx_Blob_hit", netView: false).AddComponent<ParticleSystem>();
        GameObject tar = Prefab("TarLiquid");
        Box(tar, new Vector3(4f, 0.2f, 4f), new Vector3(0f, 0.1f, 0f));
        GameObject aoe = Child(tar, "aoe", Vector3.zero);
        aoe.AddComponent<Aoe>();
        Box(aoe, new Vector3(4f, 1f, 4f), new Vector3(0f, 0.5f, 0f), true);
    }

    private static void Stone(GameObject go)
    {
        Block(go, new Vector3(1.5f, 3f, 1.5f), new Vector3(0f, 1.5f, 0f), true);
    }

    private static void Tree(string name, float height)
    {
        GameObject go = Prefab(name);
        go.AddComponent<TreeBase>();
        Box(go, new Vector3(1f, height, 1f), new Vector3(0f, height / 2f, 0f));
    }

    // The Start Temple: its six boss stones in a ring facing the centre, two with a boulder behind them.
    private static void BuildStartTemple()
    {
        GameObject temple = Prefab("StartTemple", netView: false);
        for (int i = 0; i < BossStones.Length; i++)
        {
            float a = i * Mathf.PI * 2f / BossStones.Length;
            Vector3 outward = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            GameObject stone = Child(temple, BossStones[i], outward * 9f);
            stone.transform.localRotation = Quaternion.LookRotation(-outward);
            stone.AddComponent<ZNetView>().m_persistent = true;
            Stone(stone);
            if (i >= 2) continue;
            GameObject rock = Child(temple, "Rock_3", outward * 10.5f);
            rock.AddComponent<ZNetView>().m_persistent = true;
            Block(rock, new Vector3(3f, 3f, 3f), new Vector3(0f, 1.5f, 0f), true).AddComponent<Destructible>();
        }
    }

    // ---- helpers ----

    // A prefab asset registered with the scene under its name; networked objects get a persistent ZNetView first.
    private static GameObject Prefab(string name, bool netView = true, bool persistent = true)
    {
        GameObject go = new GameObject(name);
        go.IsPrefabAsset = true;
        if (netView) go.AddComponent<ZNetView>().m_persistent = persistent;
        (netView ? ZNetScene.instance.m_prefabs : ZNetScene.instance.m_nonNetViewPrefabs).Add(go);
        ZNetScene.instance.m_namedPrefabs[name.GetStableHashCode()] = go;
        return go;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 localPos)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPos;
        return go;
    }

    private static BoxCollider Box(GameObject go, Vector3 size, Vector3 center, bool trigger = false)
    {
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = center;
        box.isTrigger = trigger;
        return box;
    }

    // A stone box: mesh, renderer and (optionally) a collider of the same size.
    private static GameObject Block(GameObject go, Vector3 size, Vector3 center, bool collider)
    {
        Vector3 h = size * 0.5f;
        Vector3[] v = new Vector3[8];
        for (int i = 0; i < 8; i++)
        {
            v[i] = center + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
        }
        Mesh mesh = new Mesh { name = go.name };
        mesh.vertices = v;
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        mesh.RecalculateNormals();
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = s_stone;
        if (collider) Box(go, size, center);
        return go;
    }

    // "$item_surtlingcore" and its English word "Surtling Core".
    private static string Token(string prefix, string name)
    {
        string key = prefix + name.ToLowerInvariant();
        Localization.instance.AddWord(key, Regex.Replace(name.Replace('_', ' '), "(?<=[a-z])(?=[A-Z0-9])", " "));
        return "$" + key;
    }
}

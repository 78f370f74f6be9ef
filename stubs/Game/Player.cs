// Stand-in for the game (Valheim's assembly): Player (teleport, food, death and tombstone, biomes, building) and status effects
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    private class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_time;
    }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_respawnDelay = 1f;

    private SEMan m_seman;
    private readonly List<Food> m_foods = new List<Food>();
    private float m_maxStamina;
    private float m_stamina;

    private bool m_teleporting;
    private float m_teleportTimer;
    private float m_teleportCooldown;
    private int m_teleportFrames;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;

    private Heightmap.Biome m_currentBiome;
    private BiomeSector m_currentBiomeData;
    private float m_biomeTimer;
    private readonly HashSet<Heightmap.Biome> m_knownBiome = new HashSet<Heightmap.Biome>();

    // The local player's known biomes are kept in the profile, so a respawned player knows them too.
    private HashSet<Heightmap.Biome> KnownBiomes =>
        this == m_localPlayer && Game.instance != null ? Game.instance.GetPlayerProfile().m_knownBiomes : m_knownBiome;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_seman = new SEMan(this);
        UpdateFood(0f);
        m_stamina = m_maxStamina;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    public override bool IsPlayer() => true;

    /// <summary>
    /// This stub always returns false. In the game it is true while the player's opening arrival is
    /// still playing.
    /// </summary>
    public bool InIntro() => false;

    public long GetPlayerID()
    {
        // Any player but the local one gets 0 here, because the id comes only from the local
        // profile. The game reads each player's id from that player's ZDO, so remote players have
        // theirs too.
        PlayerProfile profile = this == m_localPlayer && Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        return profile != null ? profile.GetPlayerID() : 0L;
    }

    public string GetPlayerName()
    {
        // Likewise, a remote player's name is empty in this stub, whereas the game reads it from
        // the player's ZDO.
        PlayerProfile profile = this == m_localPlayer && Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        return profile != null ? profile.GetName() : "";
    }

    public SEMan GetSEMan() => m_seman;

    public float GetStamina() => m_stamina;

    public float GetMaxStamina() => m_maxStamina;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount);
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = Time.deltaTime;
        if (m_dead) return;
        UpdateTeleport(dt);
        UpdateFood(dt);
        m_seman.Update(dt);
        UpdateBiome(dt);
    }

    // ---- teleport ----

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting() || m_teleportCooldown < 2f) return false;
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportFrames = 0;
        m_teleportCooldown = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    public bool IsTeleporting() => m_teleporting;

    // The player is moved at once so the world around the target starts loading, and lands once that zone is loaded.
    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting)
        {
            m_teleportCooldown += dt;
            return;
        }
        m_teleportTimer += dt;
        m_teleportFrames++;
        if (m_teleportFrames == 1)
        {
            transform.position = m_teleportTargetPos;
            transform.rotation = m_teleportTargetRot;
        }
        if (m_teleportFrames < 3 || ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(m_teleportTargetPos)) return;
        Vector3 pos = m_teleportTargetPos;
        if (ZoneSystem.instance.GetGroundHeight(pos, out float ground) && pos.y < ground) pos.y = ground;
        transform.position = pos;
        m_teleporting = false;
        m_teleportCooldown = 0f;
        ResetCloth();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ResetCloth()
    {
        // The stand-in player has no cloth to settle.
    }

    // ---- food, health, status effects ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        foreach (Food food in m_foods)
        {
            hp += food.m_item.m_shared.m_food;
            stamina += food.m_item.m_shared.m_foodStamina;
        }
    }

    private void UpdateFood(float dt)
    {
        m_foods.RemoveAll(f => (f.m_time -= dt) <= 0f);
        GetTotalFoodValue(out float hp, out float stamina);
        if (!Mathf.Approximately(hp, GetMaxHealth())) SetMaxHealth(hp);
        m_maxStamina = stamina;
        m_stamina = Mathf.Min(m_maxStamina, m_stamina + 5f * dt);
    }

    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        if (shared.m_food > 0f || shared.m_foodStamina > 0f)
        {
            // This stub always refuses a food that is already being eaten. The game allows eating
            // it again once it has partly burned off.
            if (m_foods.Count >= 3 || m_foods.Exists(f => f.m_item.m_shared.m_name == shared.m_name))
            {
                Message(MessageHud.MessageType.Center, "You can't eat any more of that");
                return false;
            }
            m_foods.Add(new Food { m_item = item, m_time = shared.m_foodBurnTime });
        }
        if (shared.m_consumeStatusEffect != null) m_seman.AddStatusEffect(shared.m_consumeStatusEffect, true);
        inventory.RemoveOneItem(item);
        return true;
    }

    // ---- interaction and building ----

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || IsDead() || IsTeleporting()) return false;
        Interactable interactable = go.GetComponentInParent<Interactable>();
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        if (piece == null) return false;
        GameObject go = Instantiate(piece.gameObject, pos, rot);
        Piece placed = go.GetComponent<Piece>();
        if (placed != null) placed.SetCreator(GetPlayerID());
        return true;
    }

    // ---- biomes ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBiome(float dt)
    {
        if (InIntro()) return;
        m_biomeTimer += dt;
        if (m_biomeTimer <= 1f) return;
        m_biomeTimer = 0f;
        // Past the world's edge (the sky region) the game's biome lookup fails, once a refresh.
        if (transform.position.x > WorldGenerator.SkyRegionX) System.Console.WriteLine("GetBiome error");
        BiomeSector sector = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiomeSector(transform.position, false) : null;
        if (sector == null) return;
        m_currentBiomeData = sector;
        if (sector.Biome == m_currentBiome) return;
        m_currentBiome = sector.Biome;
        AddKnownBiome(sector.Biome);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownBiome(Heightmap.Biome biome)
    {
        if (KnownBiomes.Add(biome) && this == m_localPlayer && MessageHud.instance != null)
        {
            MessageHud.instance.ShowBiomeFoundMsg(biome.ToString());
        }
    }

    // ---- death ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        CreateTombStone();
        m_foods.Clear();
        m_seman.RemoveAllStatusEffects();
        Message(MessageHud.MessageType.Center, "You died");
        // The body is removed; the game brings the local player back as a new player object.
        if (this == m_localPlayer && Game.instance != null) Game.instance.RequestRespawn(m_respawnDelay);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
    }

    private void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0 || ZNetScene.instance == null) return;
        GameObject prefab = ZNetScene.instance.GetPrefab("Player_tombstone");
        if (prefab == null) return;
        UnequipAllItems();
        GameObject grave = Instantiate(prefab, transform.position + Vector3.up, transform.rotation);
        grave.GetComponent<Container>().GetInventory().MoveAll(m_inventory);
        TombStone tombStone = grave.GetComponent<TombStone>();
        if (tombStone != null) tombStone.Setup(GetPlayerName(), GetPlayerID());
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public float m_ttl;
    public Character m_character;
    protected float m_time;

    public virtual void Setup(Character character)
    {
        m_character = character;
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public float GetRemainingTime() => Mathf.Max(0f, m_ttl - m_time);

    public void ResetTime()
    {
        m_time = 0f;
    }

    public virtual void Stop()
    {
    }
}

// The status effects on one character: each runs until its time is up, then it is stopped and removed.
public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character)
    {
        m_character = character;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            if (se.m_name != statusEffect.m_name) continue;
            if (resetTime) se.ResetTime();
            return se;
        }
        StatusEffect clone = Object.Instantiate(statusEffect);
        clone.Setup(m_character);
        m_statusEffects.Add(clone);
        return clone;
    }

    public void Update(float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            StatusEffect se = m_statusEffects[i];
            se.UpdateStatusEffect(dt);
            if (!se.IsDone()) continue;
            m_statusEffects.RemoveAt(i);
            se.Stop();
        }
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    // Dropped with the body on death, without running their end.
    public void RemoveAllStatusEffects()
    {
        m_statusEffects.Clear();
    }
}

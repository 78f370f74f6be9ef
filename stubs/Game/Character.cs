// Stand-in for the game (Valheim's assembly): Character, Humanoid, HitData and CharacterDrop (health, damage, death, drops)
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak,
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public float GetTotalPhysicalDamage() => m_damage + m_blunt + m_slash + m_pierce;

        public float GetTotalDamage() => GetTotalPhysicalDamage() + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public void Add(DamageTypes other, float multiplier)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }

        // Armour soaks physical damage; each physical type keeps its share of what is left.
        public void ApplyArmor(float armor)
        {
            float physical = GetTotalPhysicalDamage();
            if (armor <= 0f || physical <= 0f) return;
            // Linear soak: armour 10 against 8 physical leaves 0, unlike the game, whose curve
            // leaves dmg²/(4·armour), here 1.6, once armour passes half the damage.
            float f = Mathf.Max(0f, physical - armor) / physical;
            m_damage *= f;
            m_blunt *= f;
            m_slash *= f;
            m_pierce *= f;
        }

        // Scales each type by its resistance; returns the modifier of the largest damage type.
        public DamageModifier ApplyResistance(DamageModifiers mods)
        {
            DamageModifier strongest = DamageModifier.Normal;
            float largest = 0f;
            Apply(ref m_blunt, mods.m_blunt);
            Apply(ref m_slash, mods.m_slash);
            Apply(ref m_pierce, mods.m_pierce);
            Apply(ref m_chop, mods.m_chop);
            Apply(ref m_pickaxe, mods.m_pickaxe);
            Apply(ref m_fire, mods.m_fire);
            Apply(ref m_frost, mods.m_frost);
            Apply(ref m_lightning, mods.m_lightning);
            Apply(ref m_poison, mods.m_poison);
            Apply(ref m_spirit, mods.m_spirit);
            return strongest;

            void Apply(ref float value, DamageModifier mod)
            {
                if (value > largest)
                {
                    largest = value;
                    strongest = mod;
                }
                value *= Factor(mod);
            }
        }

        private static float Factor(DamageModifier mod)
        {
            switch (mod)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.Immune:
                case DamageModifier.Ignore: return 0f;
                default: return 1f;
            }
        }
    }

    /// <summary>
    /// A hit carries only damage, point, direction and attacker here; the game's HitData also holds
    /// push force, tool tier, stagger and more.
    /// </summary>
    public DamageTypes m_damage;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public ZDOID m_attacker = ZDOID.None;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void ApplyModifier(float multiplier)
    {
        m_damage.Modify(multiplier);
    }

    public bool HaveAttacker() => !m_attacker.IsNone();

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    // A hit travels to the victim's owner as a package.
    public ZPackage Serialize()
    {
        ZPackage pkg = new ZPackage();
        DamageTypes d = m_damage;
        foreach (float f in new[] { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit })
        {
            pkg.Write(f);
        }
        pkg.Write(m_point);
        pkg.Write(m_dir);
        pkg.Write(m_attacker);
        return pkg;
    }

    public static HitData Deserialize(ZPackage pkg)
    {
        HitData hit = new HitData();
        ref DamageTypes d = ref hit.m_damage;
        d.m_damage = pkg.ReadSingle();
        d.m_blunt = pkg.ReadSingle();
        d.m_slash = pkg.ReadSingle();
        d.m_pierce = pkg.ReadSingle();
        d.m_chop = pkg.ReadSingle();
        d.m_pickaxe = pkg.ReadSingle();
        d.m_fire = pkg.ReadSingle();
        d.m_frost = pkg.ReadSingle();
        d.m_lightning = pkg.ReadSingle();
        d.m_poison = pkg.ReadSingle();
        d.m_spirit = pkg.ReadSingle();
        hit.m_point = pkg.ReadVector3();
        hit.m_dir = pkg.ReadVector3();
        hit.m_attacker = pkg.ReadZDOID();
        return hit;
    }
}

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss,
        MistlandsMonsters,
        Dverger,
        PlayerSpawned,
    }

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_health = 10f;
    public float m_staggerDamageFactor;
    public HitData.DamageModifiers m_damageModifiers;
    public Transform m_eye;

    protected ZNetView m_nview;
    protected bool m_dead;
    private HitData m_lastHit;
    private float m_localMaxHealth;
    private float m_localHealth;
    private int m_localLevel = 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_localMaxHealth = m_health;
        m_localHealth = m_health;
        if (m_eye == null)
        {
            foreach (Transform child in transform)
            {
                if (child.name == "EyePos") m_eye = child;
            }
        }
        RegisterDamageRPC();
    }

    private bool HaveZDO => m_nview != null && m_nview.IsValid() && m_nview.GetZDO() != null;

    public ZDOID GetZDOID() => HaveZDO ? m_nview.GetZDO().m_uid : ZDOID.None;

    public virtual bool IsPlayer() => false;

    public bool IsTamed() => HaveZDO && m_nview.GetZDO().GetBool("tamed");

    public bool IsDead() => m_dead;

    public string GetHoverName() => Localization.instance.Localize(m_name);

    public float GetMaxHealth() => HaveZDO ? m_nview.GetZDO().GetFloat("max_health", m_localMaxHealth) : m_localMaxHealth;

    public void SetMaxHealth(float health)
    {
        m_localMaxHealth = health;
        if (HaveZDO) m_nview.GetZDO().Set("max_health", health);
        if (GetHealth() > health) SetHealth(health);
    }

    public float GetHealth() => HaveZDO ? m_nview.GetZDO().GetFloat("health", GetMaxHealth()) : m_localHealth;

    public void SetHealth(float health)
    {
        health = Mathf.Clamp(health, 0f, GetMaxHealth());
        m_localHealth = health;
        if (HaveZDO) m_nview.GetZDO().Set("health", health);
    }

    public int GetLevel() => HaveZDO ? m_nview.GetZDO().GetInt("level", m_localLevel) : m_localLevel;

    public void SetLevel(int level)
    {
        m_localLevel = level;
        if (HaveZDO) m_nview.GetZDO().Set("level", level);
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0)
    {
    }

    // The hit goes to whoever owns this character's ZDO.
    public void Damage(HitData hit)
    {
        if (!HaveZDO) return;
        m_nview.InvokeRPC(m_nview.GetZDO().GetOwner(), "RPC_Damage", hit.Serialize());
    }

    private void RegisterDamageRPC()
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<ZPackage>("RPC_Damage", (sender, pkg) => RPC_Damage(sender, HitData.Deserialize(pkg)));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        // Only armour and resistances are applied here; the game's handler also checks blocking,
        // backstabs and stagger.
        if (!m_nview.IsOwner() || IsDead() || hit == null) return;
        hit.m_damage.ApplyArmor(GetBodyArmor());
        HitData.DamageModifier mod = hit.m_damage.ApplyResistance(m_damageModifiers);
        ApplyDamage(hit, true, true, mod);
    }

    protected virtual float GetBodyArmor() => 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod)
    {
        if (IsDead()) return;
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        m_lastHit = hit;
        SetHealth(GetHealth() - damage);
        if (showDamageText)
        {
            System.Console.WriteLine(string.Format("{0} takes {1:0.#} damage ({2:0.#}/{3:0.#}){4}", GetHoverName(), damage,
                GetHealth(), GetMaxHealth(), mod == HitData.DamageModifier.Normal ? "" : " " + mod));
        }
        if (GetHealth() <= 0f)
        {
            m_dead = true;
            OnDeath();
        }
    }

    // A creature's death: its drops are rolled and spawned, then the object is removed from the world.
    protected virtual void OnDeath()
    {
        // No death effects here; the game also spawns those before removing the object.
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
        m_nview.ClaimOwnership();
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", 8, 4);
    }

    public virtual Inventory GetInventory() => m_inventory;

    /// <summary>
    /// With nothing equipped this gives null, whereas the game falls back to the character's
    /// unarmed weapon.
    /// </summary>
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (item.m_equipped && item.IsWeapon()) return item;
        }
        return null;
    }

    // One item per slot: equipping replaces whatever sits in the same slot.
    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null || !item.IsEquipable() || !m_inventory.ContainsItem(item)) return false;
        foreach (ItemDrop.ItemData other in m_inventory.GetAllItems())
        {
            if (other != item && other.m_equipped && other.GetSlot() == item.GetSlot()) UnequipItem(other);
        }
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item != null) item.m_equipped = false;
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) item.m_equipped = false;
    }

    protected override float GetBodyArmor()
    {
        // Every equipped item adds its base m_armor here, weapons included; the game sums only
        // worn armour pieces, scaled by quality.
        float armor = 0f;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (item.m_equipped) armor += item.m_shared.m_armor;
        }
        return armor;
    }
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
        public bool m_dontScale;
    }

    public List<Drop> m_drops = new List<Drop>();

    public void OnDeath()
    {
        Character character = GetComponent<Character>();
        int level = character != null ? character.GetLevel() : 1;
        Vector3 center = transform.position + Vector3.up * 0.5f;
        foreach (Drop drop in m_drops)
        {
            if (drop == null || drop.m_prefab == null || UnityEngine.Random.value > drop.m_chance) continue;
            // Counts every Player object in this process; the game takes the number of connected
            // players from ZNet.
            int amount = drop.m_onePerPlayer ? Player.GetAllPlayers().Count
                : UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier) amount *= Mathf.Max(1, level);
            DropItems(drop.m_prefab, amount, center);
        }
    }

    // Spawns the amount as world items, one object per full stack.
    internal static void DropItems(GameObject prefab, int amount, Vector3 center)
    {
        ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
        int maxStack = itemDrop != null ? Mathf.Max(1, itemDrop.m_itemData.m_shared.m_maxStackSize) : 1;
        while (amount > 0)
        {
            int stack = Mathf.Min(amount, maxStack);
            amount -= stack;
            Vector2 offset = UnityEngine.Random.insideUnitCircle * 0.5f;
            GameObject go = Instantiate(prefab, center + new Vector3(offset.x, 0f, offset.y), Quaternion.identity);
            ItemDrop spawned = go.GetComponent<ItemDrop>();
            if (spawned != null) spawned.SetStack(stack);
        }
    }
}

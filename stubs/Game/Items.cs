// Stand-in for the game (Valheim's assembly): items, inventories, containers, tombstones, drop tables, ObjectDB and recipes
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

/// <summary>
/// Item, inventory and container classes for the game. Picking up an ItemDrop copies its data into
/// the user's Inventory and removes the drop from the scene. A Container fills itself from its
/// DropTable once, with a ZDO flag guarding against a second fill. It then writes its Inventory
/// into its ZDO as text on every change and rebuilds the Inventory from that text in Awake. A
/// TombStone moves its container's items into the user's inventory. ObjectDB indexes item prefabs
/// by name hash for these lookups.
/// </summary>
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

[Serializable]
public class Attack
{
    public float m_attackStamina = 20f;
}

public class ItemDrop : MonoBehaviour, Interactable
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None,
            Material,
            Consumable,
            OneHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest,
            Ammo,
            Customization,
            Legs,
            Hands,
            Trophy,
            TwoHandedWeapon,
            Torch,
            Misc,
            Shoulder,
            Utility,
            Tool,
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_armor;
            public float m_food;
            public float m_foodStamina;
            public float m_foodBurnTime;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce;
            public float m_backstabBonus = 1f;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public StatusEffect m_consumeStatusEffect;
        }

        public int m_stack = 1;
        public int m_quality = 1;
        public float m_durability = 100f;
        public bool m_equipped;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            return (ItemData)MemberwiseClone();
        }

        public bool IsWeapon()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.TwoHandedWeapon || t == ItemType.Bow || t == ItemType.Torch || t == ItemType.Tool;
        }

        public bool IsEquipable() => IsWeapon() || GetSlot() != ItemType.None;

        // Weapons share the hand slot; each armour kind and the shield has its own.
        internal ItemType GetSlot()
        {
            if (IsWeapon()) return ItemType.OneHandedWeapon;
            ItemType t = m_shared.m_itemType;
            return t == ItemType.Shield || t == ItemType.Helmet || t == ItemType.Chest || t == ItemType.Legs || t == ItemType.Shoulder || t == ItemType.Utility ? t : ItemType.None;
        }

        public HitData.DamageTypes GetDamage()
        {
            HitData.DamageTypes damage = m_shared.m_damages;
            damage.Add(m_shared.m_damagesPerLevel, m_quality - 1);
            return damage;
        }

        // The prefab's name: the key items are saved under.
        internal string GetPrefabName() => m_dropPrefab != null ? m_dropPrefab.name : m_shared.m_name;
    }

    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab != null) m_itemData.m_dropPrefab = prefab;
        if (m_nview == null || !m_nview.IsValid()) return;
        int stack = m_nview.GetZDO().GetInt("stack", 0);
        if (stack > 0) m_itemData.m_stack = stack;
        else m_nview.GetZDO().Set("stack", m_itemData.m_stack);
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = stack;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("stack", stack);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        Pickup(user);
        return true;
    }

    public bool UseItem(Humanoid user, ItemData item) => false;

    public void Pickup(Humanoid character)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (!character.GetInventory().AddItem(m_itemData.Clone()))
        {
            character.Message(MessageHud.MessageType.Center, "$inventory_full");
            return;
        }
        character.Message(MessageHud.MessageType.TopLeft, "$msg_added " + m_itemData.m_shared.m_name, m_itemData.m_stack);
        m_nview.ClaimOwnership();
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Inventory
{
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int NrOfItems() => m_inventory.Count;

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    // All or nothing: the stack tops up stacks of the same item, the rest goes into free slots. The given item is left untouched.
    public bool AddItem(ItemDrop.ItemData item)
    {
        int maxStack = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int room = (m_width * m_height - m_inventory.Count) * maxStack;
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (CanStack(other, item)) room += maxStack - other.m_stack;
        }
        if (item.m_stack > room) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (left <= 0 || !CanStack(other, item)) continue;
            int moved = Mathf.Min(left, maxStack - other.m_stack);
            other.m_stack += moved;
            left -= moved;
        }
        while (left > 0)
        {
            ItemDrop.ItemData slot = item.Clone();
            slot.m_stack = Mathf.Min(left, maxStack);
            slot.m_equipped = false;
            m_inventory.Add(slot);
            left -= slot.m_stack;
        }
        Changed();
        return true;
    }

    private static bool CanStack(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_stack < a.m_shared.m_maxStackSize;
    }

    // Adds amount of an item prefab, as its ItemDrop describes it.
    internal bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    /// <summary>
    /// worldLevelBased is ignored here, while the game's version also uses it to match items on
    /// their world level.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            ItemDrop.ItemData item = m_inventory[i];
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int taken = Mathf.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.RemoveAt(i);
        }
        Changed();
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (--item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    // Moves every item that fits; what does not fit stays behind.
    public void MoveAll(Inventory from)
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(from.m_inventory))
        {
            if (AddItem(item)) from.m_inventory.Remove(item);
        }
        from.Changed();
    }

    private void Changed()
    {
        m_onChanged?.Invoke();
    }
}

[Serializable]
public class DropTable
{
    [Serializable]
    public class DropData
    {
        public GameObject m_item;
        public int m_stackMin = 1;
        public int m_stackMax = 1;
        public float m_weight = 1f;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;

    // Rolls how many entries drop, then picks each by weight.
    public List<KeyValuePair<GameObject, int>> GetDropList()
    {
        List<KeyValuePair<GameObject, int>> result = new List<KeyValuePair<GameObject, int>>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return result;
        float total = 0f;
        foreach (DropData d in m_drops) total += d.m_weight;
        int count = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < count; i++)
        {
            float pick = UnityEngine.Random.Range(0f, total);
            foreach (DropData d in m_drops)
            {
                pick -= d.m_weight;
                if (pick > 0f) continue;
                result.Add(new KeyValuePair<GameObject, int>(d.m_item, UnityEngine.Random.Range(d.m_stackMin, d.m_stackMax + 1)));
                break;
            }
        }
        return result;
    }
}

public class Container : MonoBehaviour, Interactable
{
    public enum PrivacySetting
    {
        Private,
        Group,
        Public,
    }

    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Private;
    public bool m_checkGuardStone = true;
    public DropTable m_defaultItems = new DropTable();

    private Inventory m_inventory;
    private ZNetView m_nview;
    private bool m_loading;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_width, m_height);
        m_inventory.m_onChanged = Save;
        Load();
    }

    // The default items go in on the first frame, after whoever spawned the container had its say.
    private void Start()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_nview.GetZDO().GetBool("addedDefaultItems")) return;
        foreach (KeyValuePair<GameObject, int> drop in m_defaultItems.GetDropList())
        {
            m_inventory.AddItem(drop.Key, drop.Value);
        }
        m_nview.GetZDO().Set("addedDefaultItems", true);
    }

    public Inventory GetInventory() => m_inventory;

    // The items live in the ZDO as "prefab:stack:quality" entries.
    private void Save()
    {
        // Only prefab, stack and quality are written, so durability and the equipped flag come
        // back at their defaults after a reload. The game's inventory save keeps durability.
        if (m_loading || m_nview == null || !m_nview.IsValid()) return;
        StringBuilder sb = new StringBuilder();
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            sb.Append(item.GetPrefabName()).Append(':').Append(item.m_stack).Append(':').Append(item.m_quality).Append(';');
        }
        m_nview.GetZDO().Set("items", sb.ToString());
    }

    private void Load()
    {
        if (m_nview == null || !m_nview.IsValid() || ObjectDB.instance == null) return;
        m_loading = true;
        foreach (string entry in m_nview.GetZDO().GetString("items").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = entry.Split(':');
            GameObject prefab = ObjectDB.instance.GetItemPrefab(parts[0]);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = int.Parse(parts[1]);
            item.m_quality = int.Parse(parts[2]);
            m_inventory.AddItem(item);
        }
        m_loading = false;
    }

    /// <summary>
    /// Anyone can open the container here; the game's container also checks its privacy setting,
    /// guard-stone access and whether someone else already has it open.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || InventoryGui.instance == null) return false;
        InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class TombStone : MonoBehaviour, Interactable
{
    private Container m_container;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
    }

    public void Setup(string ownerName, long ownerUID)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("ownerName", ownerName);
        m_nview.GetZDO().Set("owner", ownerUID);
    }

    // Using a grave takes everything that fits; an emptied grave crumbles.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_container == null) return false;
        Inventory grave = m_container.GetInventory();
        user.GetInventory().MoveAll(grave);
        if (grave.NrOfItems() > 0)
        {
            user.Message(MessageHud.MessageType.Center, "$inventory_full");
            return true;
        }
        m_nview.ClaimOwnership();
        ZNetScene.instance.Destroy(gameObject);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<TerrainOp> m_terrainOps = new List<TerrainOp>();
    public Dictionary<int, TerrainOp> m_terrainOpsByHash = new Dictionary<int, TerrainOp>();

    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        m_terrainOps = new List<TerrainOp>(other.m_terrainOps);
        m_terrainOpsByHash = new Dictionary<int, TerrainOp>(other.m_terrainOpsByHash);
        UpdateRegisters();
    }

    // Items registered late (by mods) are picked up on the next frame.
    private void Update()
    {
        if (m_itemByHash.Count != m_items.Count) UpdateRegisters();
    }

    // Indexes the items by name hash; each item's data names its own prefab as the one it drops as.
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
        {
            if (item == null) continue;
            m_itemByHash[item.name.GetStableHashCode()] = item;
            ItemDrop drop = item.GetComponent<ItemDrop>();
            if (drop != null) drop.m_itemData.m_dropPrefab = item;
        }
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.Count != m_items.Count) UpdateRegisters();
        return m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
    }

    public int GetPrefabHash(GameObject prefab) => prefab.name.GetStableHashCode();

    public bool TryGetTerrainOp(string name, out TerrainOp op) => m_terrainOpsByHash.TryGetValue(name.GetStableHashCode(), out op);
}

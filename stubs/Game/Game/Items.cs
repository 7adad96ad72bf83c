// Stand-in for the game's items, inventories, recipes, effects, damage and build pieces: the
// data the plug-in reads and writes, with plain bodies.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    public List<StatusEffect> m_StatusEffects = new();
    private readonly Dictionary<int, GameObject> m_itemByHash = new();

    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s.name.GetStableHashCode() == nameHash);
    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public class ItemDrop : MonoBehaviour
{
    private static readonly List<ItemDrop> s_instances = new();
    public ItemData m_itemData = new();

    public void Awake()
    {
        s_instances.Add(this);
        m_itemData.m_dropPrefab = ObjectDB.instance?.GetItemPrefab(Utils.GetPrefabName(gameObject));
        // The game keeps one shared data per item: a dropped item shares its prefab's.
        if (m_itemData.m_dropPrefab != null) m_itemData.m_shared = m_itemData.m_dropPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
    }

    public void OnDestroy() => s_instances.Remove(this);

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket }

        public int m_stack = 1;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public SharedData m_shared = new();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            return copy;
        }

        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft or ItemType.Bow or ItemType.Torch;

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public int m_maxQuality = 1;
            public int m_value;
            public bool m_teleportable = true;
            public float m_maxDurability = 100f, m_durabilityPerLevel = 50f;
            public float m_movementModifier;
            public float m_blockPower, m_blockPowerPerLevel, m_deflectionForce, m_deflectionForcePerLevel, m_timedBlockBonus = 1.5f;
            public float m_armor, m_armorPerLevel;
            public List<HitData.DamageModPair> m_damageModifiers = new();
            public int m_toolTier;
            public float m_food, m_foodStamina, m_foodEitr, m_foodBurnTime, m_foodRegen;
            public float m_eitrRegenModifier, m_homeItemsStaminaModifier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f, m_backstabBonus = 4f;
            public StatusEffect m_attackStatusEffect;
            public float m_attackStatusEffectChance = 1f;
            public float m_aiAttackRange = 2f, m_aiAttackRangeMin, m_aiAttackInterval = 2f, m_aiAttackMaxAngle = 5f;
            public Attack m_attack = new();
            public Attack m_secondaryAttack = new();
        }
    }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

[Serializable]
public class Attack
{
    public float m_attackStamina = 20f, m_damageMultiplier = 1f, m_forceMultiplier = 1f, m_staggerMultiplier = 1f;
    public float m_attackRange = 1.5f, m_attackAngle = 90f, m_attackHeight = 0.6f, m_attackRayWidth;
    public float m_speedFactor = 0.2f, m_attackHealth, m_attackHealthPercentage, m_attackEitr;
    public string m_attackAnimation = "";
}

public class StatusEffect : ScriptableObject { }

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    [Flags]
    public enum DamageType { Damage = 1, Blunt = 2, Slash = 4, Pierce = 8, Chop = 16, Pickaxe = 32, Fire = 64, Frost = 128, Lightning = 256, Poison = 512, Spirit = 1024 }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public DamageTypes m_damage;
    public ZDOID m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public Character GetAttacker() => Character.GetAllCharacters().FirstOrDefault(c => !m_attacker.IsNone() && c.GetZDOID() == m_attacker);
    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
}

/// <summary>A grid of items.</summary>
public class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width, m_height;
    public List<ItemDrop.ItemData> m_inventory = new();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    /// <summary>
    /// The stub always places the whole item in the first free cell, scanning row by row from the
    /// top, and never adds it to an existing stack. The game first tops up stacks of the same
    /// stackable item before it uses an empty cell.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (AddItem(item, x, y)) return true;
        return false;
    }

    public bool AddItem(ItemDrop.ItemData item, int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height || GetItemAt(x, y) != null) return false;
        item.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(item);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (GetItemAt(x, y) != null || x >= m_width || y >= m_height) return false;
        ItemDrop.ItemData moved = item.Clone();
        moved.m_stack = amount;
        AddItem(moved, x, y);
        fromInventory.RemoveItem(item, amount);
        return true;
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3, m_height = 2;
    public ZNetView m_rootObjectOverride;
    public Inventory m_inventory;
    public ZNetView m_nview;
    public bool m_open;

    public void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        m_open = true;
        InventoryGui.instance?.Show(this);
        return true;
    }

    public void DropAllItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToList())
        {
            if (item.m_dropPrefab != null)
            {
                GameObject drop = Instantiate(item.m_dropPrefab, transform.position + Vector3.up, Quaternion.identity);
                drop.GetComponent<ItemDrop>().m_itemData.m_stack = item.m_stack;
            }
            m_inventory.RemoveItem(item);
        }
    }
}

/// <summary>Effects to spawn at a point: each prefab is instantiated.</summary>
[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = Array.Empty<EffectData>();

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) =>
        m_effectPrefabs.Where(e => e.m_enabled && e.m_prefab != null)
            .Select(e => Object.Instantiate(e.m_prefab, basePos, baseRot)).ToArray();
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public float m_qualityResultAmountMultiplier = 1f;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Max = 8, All = 100 }

    private static readonly List<Piece> s_allPieces = new();

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public int m_comfort;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = Array.Empty<Requirement>();

    public void Awake() => s_allPieces.Add(this);
    public void OnDestroy() => s_allPieces.Remove(this);

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces) =>
        pieces.AddRange(s_allPieces.Where(piece => piece != null && Vector3.Distance(piece.transform.position, p) < radius));
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }

    public float m_health = 100f;
    public MaterialType m_materialType;
    public bool m_noRoofWear, m_noSupportWear, m_ashDamageImmune, m_ashDamageResist, m_burnable = true, m_supports = true;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damages;
}

public class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
}

// Stand-in for Valheim's items, recipes and item database (assembly_valheim.dll, global namespace):
// plain data, and an inventory that holds items in a grid.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    /// <summary>A copied prefab gets item data of its own, so renaming a clone leaves its original alone.</summary>
    internal override void OnCopied()
    {
        m_itemData = m_itemData.Clone();
        m_itemData.m_shared = m_itemData.m_shared.Clone();
    }

    public class ItemData
    {
        public SharedData m_shared = new();
        public int m_stack = 1;
        public Vector2i m_gridPos;
        public bool m_equipped;
        public GameObject m_dropPrefab;

        /// <summary>A copy that shares the item's shared data, as each item in an inventory does.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public enum ItemType
        {
            Material = 1,
            Helmet = 6
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public float m_armor;
            public float m_armorPerLevel;
            public int m_maxQuality = 1;

            internal SharedData Clone() => (SharedData)MemberwiseClone();
        }
    }
}

public struct Vector2i
{
    public int x, y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

/// <summary>The game's items and recipes.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item.name == name);
}

/// <summary>Every prefab of the game, items and building pieces alike.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(prefab => prefab.name == name);
}

/// <summary>A grid of slots, one item each: an item goes into the first free slot, row by row.</summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    private readonly int m_width;
    private readonly int m_height;

    public Inventory(int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public bool CanAddItem(GameObject prefab, int stack = -1) => GetEmptySlots() > 0;

    /// <summary>A copy of the prefab's item data, as a stack of the amount in the first free slot.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        if (!CanAddItem(prefab, amount))
        {
            return false;
        }
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_gridPos = Enumerable.Range(0, m_width * m_height).Select(slot => new Vector2i(slot % m_width, slot / m_width))
            .First(slot => !m_inventory.Any(held => held.m_gridPos.x == slot.x && held.m_gridPos.y == slot.y));
        m_inventory.Add(item);
        return true;
    }

    public int CountItems(string name) => m_inventory.Where(item => item.m_shared.m_name == name).Sum(item => item.m_stack);

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.Where(item => item.m_equipped).ToList();
}

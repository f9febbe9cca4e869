// Stand-in for the game's items, inventory, recipes and build pieces, written for this project
// from what src/ and the Jotunn stand-in call.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class StatusEffect : Object { }

public class Attack
{
    public enum AttackType { Horizontal, None }
    public AttackType m_attackType;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, Torch, Misc, Tool }
        public enum AnimationState { Unarmed, Torch }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public AnimationState m_animationState;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public float m_food, m_foodStamina, m_foodEitr;
            public StatusEffect m_consumeStatusEffect;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public Sprite[] m_icons = new Sprite[0];

            internal SharedData Copy() => (SharedData)MemberwiseClone();
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        /// <summary>A copy with its own custom data; the shared data stays shared.</summary>
        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            return c;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool showDescription = true)
        {
            string t = showDescription ? item.m_shared.m_description : "";
            t += "\n\n$item_weight: " + item.m_shared.m_weight.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
            return t;
        }
    }

    /// <summary>Instantiate copies the item data, shared data included, as the engine copies serialized fields.</summary>
    protected internal override void AfterClone()
    {
        m_itemData = m_itemData.Clone();
        m_itemData.m_shared = m_itemData.m_shared.Copy();
    }

    /// <summary>Puts a copy of the item into the world.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        var drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }
}

/// <summary>A bag of 8x4 slots.</summary>
public class Inventory
{
    /// <summary>
    /// Fixed at eight by four here, where the game's Inventory takes its width and height when it
    /// is made.
    /// </summary>
    public const int Width = 8, Height = 4;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    private bool FreeSlot(out Vector2i slot)
    {
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
                if (GetItemAt(x, y) == null) { slot = new Vector2i(x, y); return true; }
        slot = default;
        return false;
    }

    /// <summary>Stacks onto items of the same name first, then fills free slots; false when it does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int free = 0;
        foreach (ItemDrop.ItemData i in m_inventory)
            if (i.m_shared.m_name == item.m_shared.m_name) free += i.m_shared.m_maxStackSize - i.m_stack;
        int slots = Width * Height - m_inventory.Count;
        if (free + slots * item.m_shared.m_maxStackSize < item.m_stack) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            if (left == 0 || i.m_shared.m_name != item.m_shared.m_name || item.m_shared.m_maxStackSize <= 1) continue;
            int n = Mathf.Min(left, i.m_shared.m_maxStackSize - i.m_stack);
            i.m_stack += n;
            left -= n;
        }
        while (left > 0 && FreeSlot(out Vector2i slot))
        {
            ItemDrop.ItemData c = item.Clone();
            c.m_stack = Mathf.Min(left, item.m_shared.m_maxStackSize);
            c.m_gridPos = slot;
            left -= c.m_stack;
            m_inventory.Add(c);
        }
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData i in m_inventory.ToArray())
        {
            if (amount <= 0) return;
            if (i.m_shared.m_name != name) continue;
            int n = Mathf.Min(amount, i.m_stack);
            i.m_stack -= n;
            amount -= n;
            if (i.m_stack <= 0) m_inventory.Remove(i);
        }
    }

    public int CountItems(string name)
    {
        int n = 0;
        foreach (ItemDrop.ItemData i in m_inventory) if (i.m_shared.m_name == name) n += i.m_stack;
        return n;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Recipe : Object
{
    public ItemDrop m_item;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() { instance = this; }

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i && i.name == name);
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel;
        public bool m_recover = true;
    }

    public enum PieceCategory { Misc, Crafting, Furniture }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_groundPiece;
    public bool m_notOnFloor;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    /// <summary>Drops the recoverable materials in front of the piece, as dismantling does.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources()
    {
        foreach (Requirement r in m_resources)
            if (r.m_recover && r.m_resItem) ItemDrop.DropItem(r.m_resItem.m_itemData, r.m_amount, transform.position + Vector3.up * 0.5f, Quaternion.identity);
    }
}

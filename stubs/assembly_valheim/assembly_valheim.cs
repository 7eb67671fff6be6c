// Stand-in for Valheim's assembly_valheim (the game): the item, inventory, crafting, chest and
// smelter methods that the two mods hook, each doing plain work on an item list.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ItemDrop
{
    public class ItemData
    {
        public string m_name;
        public int m_stack;
    }
}

public class Piece
{
    public class Requirement
    {
        public string m_name;
        public int m_amount;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    /// <summary>
    /// Matches on name alone in this stub, ignoring quality and world level, which Valheim's
    /// inventory also checks.
    /// </summary>
    public int CountItems(string name, int quality, bool matchWorldLevel)
    {
        return m_inventory.Where(item => item.m_name == name).Sum(item => item.m_stack);
    }

    public ItemDrop.ItemData GetItem(string name, int quality, bool isPrefabName)
    {
        return m_inventory.FirstOrDefault(item => item.m_name == name);
    }

    public bool HaveItem(string name, bool matchWorldLevel)
    {
        return m_inventory.Any(item => item.m_name == name);
    }

    public void RemoveItem(string name, int amount, int itemQuality, bool worldLevelBased)
    {
        RemoveItem(GetItem(name, itemQuality, false), amount);
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        return RemoveItem(item, 1);
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        return item.m_stack > 0 || m_inventory.Remove(item);
    }
}

public class Player
{
    private readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public bool HaveRequirements(Piece.Requirement[] resources, int qualityLevel)
    {
        return resources.All(resource => m_inventory.CountItems(resource.m_name, qualityLevel, true) >= resource.m_amount);
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel)
    {
        foreach (Piece.Requirement requirement in requirements)
            m_inventory.RemoveItem(requirement.m_name, requirement.m_amount, qualityLevel, true);
    }
}

public class Container
{
    private readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory()
    {
        return m_inventory;
    }
}

public class InventoryGui
{
    /// <summary>
    /// Only compares the count here; Valheim's version also fills the requirement's icon and texts
    /// under elementRoot.
    /// </summary>
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
    {
        return player.GetInventory().CountItems(req.m_name, quality, true) >= req.m_amount * craftMultiplier;
    }
}

public class Smelter : MonoBehaviour
{
    private readonly List<string> m_queue = new List<string>();

    public bool OnAddOre(Inventory source, ItemDrop.ItemData ore)
    {
        if (!source.RemoveOneItem(ore))
            return false;
        m_queue.Add(ore.m_name);
        return true;
    }

    public string GetHoverText()
    {
        return "Smelter (" + m_queue.Count + " queued)";
    }
}

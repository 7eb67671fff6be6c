// Stand-in for VikingCrafting 0.0.5 (crafting from nearby chests and quick deposit): one Harmony
// hook on a method that WorkshopWorker also hooks, the shared chest switch, the chest sorter and
// the chest buttons, which the mod fills when a chest opens.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace VikingCraftingQuickDeposit
{
    [BepInPlugin("RenraRel.VikingCraftingAndQuickDeposit", "VikingCrafting", "0.0.5")]
    public class Plugin : BaseUnityPlugin
    {
        public GameObject chestControls;
        public Component depositButton, craftButton, buildButton, sortButton, priorityDown, priorityUp, priorityLabel;

        bool SharedEnabled { get; set; } = true;

        void Awake()
        {
            new Harmony("RenraRel.VikingCraftingAndQuickDeposit").PatchAll(typeof(Plugin).Assembly);
        }

        bool SortChest(Container container)
        {
            List<ItemDrop.ItemData> items = container.GetInventory().GetAllItems();
            List<ItemDrop.ItemData> sorted = items.OrderBy(item => item.m_name, StringComparer.Ordinal).ToList();
            items.Clear();
            items.AddRange(sorted);
            return true;
        }
    }

    [HarmonyPatch(typeof(Inventory), "CountItems")]
    static class NearbyCounts
    {
        static void Postfix(ref int __result)
        {
        }
    }
}

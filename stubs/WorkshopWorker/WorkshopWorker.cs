// Stand-in for WorkshopWorker 1.0.5 (the mod that crafts from nearby chests): its Harmony hooks
// with the signatures that the compatibility plug-in checks, the crafting scope counters, the
// chest sorter and the chest toolbar. With no nearby chests here, the hooks leave results as they are.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WorkshopWorker
{
    [BepInPlugin("local.WorkshopWorker", "WorkshopWorker", "1.0.5")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake()
        {
            new Harmony("local.WorkshopWorker").PatchAll(typeof(Plugin).Assembly);
        }
    }

    public static class Crafting
    {
        public static int QueryDepth, SpendDepth;
    }

    public static class Storage
    {
        public static void Sort(Container container)
        {
            List<ItemDrop.ItemData> items = container.GetInventory().GetAllItems();
            List<ItemDrop.ItemData> merged = items.GroupBy(item => item.m_name).OrderBy(group => group.Key, StringComparer.Ordinal)
                .Select(group => new ItemDrop.ItemData { m_name = group.Key, m_stack = group.Sum(item => item.m_stack) }).ToList();
            items.Clear();
            items.AddRange(merged);
        }
    }

    public static class ChestUi
    {
        public static GameObject toolbar;
    }

    [HarmonyPatch(typeof(Player), "HaveRequirements")]
    static class RecipeQueries
    {
        static void Prefix(ref bool __state)
        {
            Crafting.QueryDepth++;
            __state = true;
        }

        static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state) Crafting.QueryDepth--;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), "ConsumeResources")]
    static class RecipeSpend
    {
        static void Prefix(ref bool __state)
        {
            Crafting.SpendDepth++;
            __state = true;
        }

        static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state) Crafting.SpendDepth--;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Smelter), "OnAddOre")]
    static class ManualMachineScope
    {
        static void Prefix(Component __instance, ref bool __state)
        {
            Crafting.SpendDepth++;
            __state = true;
        }

        static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state) Crafting.SpendDepth--;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Inventory), "CountItems")]
    static class NearbyCounts
    {
        static void Postfix(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
        {
        }
    }

    [HarmonyPatch(typeof(Inventory), "GetItem")]
    static class NearbyItem
    {
        static void Postfix(Inventory __instance, string name, int quality, bool isPrefabName, ref ItemDrop.ItemData __result)
        {
        }
    }

    [HarmonyPatch(typeof(Inventory), "HaveItem")]
    static class NearbyHaveItem
    {
        static void Postfix(Inventory __instance, string name, bool matchWorldLevel, ref bool __result)
        {
        }
    }

    [HarmonyPatch(typeof(Inventory), "RemoveItem", typeof(string), typeof(int), typeof(int), typeof(bool))]
    static class ConsumeNearbyByName
    {
        static bool Prefix(Inventory __instance, string name, int amount, int itemQuality, bool worldLevelBased)
        {
            return true;
        }
    }

    [HarmonyPatch(typeof(Inventory), "RemoveOneItem")]
    static class ConsumeNearbyOne
    {
        static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            return true;
        }
    }

    [HarmonyPatch(typeof(Inventory), "RemoveItem", typeof(ItemDrop.ItemData), typeof(int))]
    static class ConsumeNearbyStack
    {
        static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int amount, ref bool __result)
        {
            return true;
        }
    }

    [HarmonyPatch(typeof(Smelter), "GetHoverText")]
    static class MachineIngredientPreview
    {
        static void Postfix(Component __instance, MethodBase __originalMethod, ref string __result)
        {
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
    static class RequirementDisplay
    {
        static void Postfix(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier, bool __result)
        {
        }
    }

    [HarmonyPatch(typeof(Smelter), "GetHoverText")]
    static class StationStatus
    {
        static void Postfix(ref string __result)
        {
            __result += "\n[WorkshopWorker]";
        }
    }
}

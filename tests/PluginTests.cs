using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using ValheimCraftingCompatibility;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class PluginTests : IDisposable
{
    static readonly Assembly Worker = typeof(WorkshopWorker.Plugin).Assembly;
    readonly TextWriter console = Console.Out;
    readonly StringWriter log = new StringWriter();

    public PluginTests()
    {
        Chainloader.PluginInfos.Clear();
        new Harmony("tests").UnpatchAll();
        WorkshopWorker.Crafting.QueryDepth = 0;
        Console.SetOut(log);
    }

    public void Dispose()
    {
        Console.SetOut(console);
    }

    static Plugin Start()
    {
        return (Plugin)Host.Load(typeof(Plugin), typeof(WorkshopWorker.Plugin), typeof(VikingCraftingQuickDeposit.Plugin)).Last();
    }

    static void Call(object target, string method, params object[] arguments)
    {
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(target, BindingFlags.DoNotWrapExceptions, null, arguments, null);
    }

    static List<string> Hooks()
    {
        return Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
            .Select(patch => patch.owner + ":" + patch.PatchMethod.DeclaringType.Name + "." + patch.PatchMethod.Name)
            .OrderBy(hook => hook, StringComparer.Ordinal).ToList();
    }

    [Fact]
    public void StandsByWithoutBothMods()
    {
        Host.Load(typeof(Plugin), typeof(VikingCraftingQuickDeposit.Plugin));
        Assert.Contains("[Info   :VikingCrafting / WorkshopWorker Compatibility] COMPAT STANDBY: both mods are not present", log.ToString());
        Assert.Equal(new[] { Plugin.VikingId + ":NearbyCounts.Postfix" }, Hooks());
    }

    [Fact]
    public void GateRefusesUnverifiedOrUninitializedMods()
    {
        Host.Load(typeof(WorkshopWorker.Plugin), typeof(VikingCraftingQuickDeposit.Plugin));
        List<string> hooks = Hooks();
        Host.Load(typeof(Plugin));
        Assert.Contains("COMPAT NOT APPLIED: An author DLL is updated, patched, or unknown.", log.ToString());
        Assert.Equal(16, hooks.Count);
        Assert.Equal(hooks, Hooks());

        Chainloader.PluginInfos[Plugin.WorkerId].Instance = null;
        Host.Load(typeof(Plugin));
        Assert.Contains("COMPAT NOT APPLIED: A mod did not initialize.", log.ToString());
        Assert.Equal(hooks, Hooks());
    }

    [Fact]
    public void ApplyRemovesOnlyWorkshopWorkersOverlappingHooks()
    {
        Call(Start(), "Apply", Worker);
        Assert.Contains("COMPAT ACTIVE: removed 14 overlapping WorkshopWorker hook registrations. VikingCrafting handles recipes and manual storage inputs. " +
            "1 other WorkshopWorker hooks and 1 VikingCrafting hooks remain installed.", log.ToString());
        Assert.Equal(new[] { Plugin.VikingId + ":NearbyCounts.Postfix", Plugin.WorkerId + ":StationStatus.Postfix" }, Hooks());
    }

    [Fact]
    public void ApplyRefusesWithoutRemovingAnything()
    {
        Plugin plugin = Start();
        MethodInfo counts = AccessTools.Method(typeof(Inventory), "CountItems");
        List<string> hooks = Hooks();
        WorkshopWorker.Crafting.QueryDepth = 1;
        Assert.Equal("Crafting scope is unavailable or already active: QueryDepth",
            Assert.Throws<InvalidOperationException>(() => Call(plugin, "Apply", Worker)).Message);
        Assert.Equal(hooks, Hooks());

        WorkshopWorker.Crafting.QueryDepth = 0;
        new Harmony("tests").Unpatch(counts, HarmonyPatchType.All, Plugin.VikingId);
        hooks = Hooks();
        Assert.Equal("VikingCrafting's Harmony hooks are not installed.",
            Assert.Throws<InvalidOperationException>(() => Call(plugin, "Apply", Worker)).Message);
        Assert.Equal(hooks, Hooks());

        new Harmony("tests").Unpatch(counts, HarmonyPatchType.All, Plugin.WorkerId);
        hooks = Hooks();
        Assert.Equal("Expected WorkshopWorker hook is not installed: NearbyCounts.Postfix",
            Assert.Throws<InvalidOperationException>(() => Call(plugin, "Apply", Worker)).Message);
        Assert.Equal(hooks, Hooks());
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using ValheimCraftingCompatibility;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class PluginTests : IDisposable
{
    static readonly Assembly Worker = typeof(WorkshopWorker.Plugin).Assembly;
    readonly TextWriter console = Console.Out;
    readonly StringWriter log = new StringWriter();
    VikingCraftingQuickDeposit.Plugin viking;
    RectTransform toolbar, sort, deposit;

    public PluginTests()
    {
        Chainloader.PluginInfos.Clear();
        // UnpatchAll called without an id removes patches from every owner, not only "tests", so
        // each test starts with no hooks.
        new Harmony("tests").UnpatchAll();
        WorkshopWorker.Crafting.QueryDepth = 0;
        // ManualLogSource writes through Console, so log collects the plug-ins' messages until
        // Dispose restores the writer.
        Console.SetOut(log);
    }

    public void Dispose()
    {
        Console.SetOut(console);
    }

    /// <summary>
    /// Keeps the VikingCrafting instance for tests that fill its fields; Single throws if a type is
    /// not loaded exactly once.
    /// </summary>
    Plugin Start()
    {
        List<BepInEx.BaseUnityPlugin> plugins = Host.Load(typeof(Plugin), typeof(WorkshopWorker.Plugin), typeof(VikingCraftingQuickDeposit.Plugin));
        viking = plugins.OfType<VikingCraftingQuickDeposit.Plugin>().Single();
        return plugins.OfType<Plugin>().Single();
    }

    /// <summary>
    /// DoNotWrapExceptions lets Assert.Throws see the method's own InvalidOperationException
    /// instead of a TargetInvocationException.
    /// </summary>
    static object Call(object target, string method, params object[] arguments)
    {
        return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(target, BindingFlags.DoNotWrapExceptions, null, arguments, null);
    }

    /// <summary>
    /// Sorted ordinally, so two snapshots compare equal whatever order the patches were registered
    /// in.
    /// </summary>
    static List<string> Hooks()
    {
        return Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
            .Select(patch => patch.owner + ":" + patch.PatchMethod.DeclaringType.Name + "." + patch.PatchMethod.Name)
            .OrderBy(hook => hook, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// The rect starts at (0, 0), so its world corners are the sum of anchoredPositions up the
    /// parent chain plus width and height.
    /// </summary>
    static RectTransform Ui(Transform parent, float x, float y, float width, float height)
    {
        RectTransform rect = (RectTransform)new GameObject("ui", typeof(RectTransform)).transform;
        rect.parent = parent;
        rect.anchoredPosition = new Vector2(x, y);
        rect.rect = new UnityEngine.Rect(0, 0, width, height);
        return rect;
    }

    Plugin StartWithChestOpen()
    {
        Plugin plugin = Start();
        RectTransform panel = Ui(null, 0, 0, 400, 300);
        RectTransform controls = Ui(panel, 20, 200, 0, 0);
        // In world units the toolbar spans x 10–130, y 250–280; sort spans x 50–110, y 260–280 and
        // deposit x 300–340, y 255–275.
        toolbar = Ui(panel, 10, 250, 120, 30);
        sort = Ui(controls, 30, 60, 60, 20);
        deposit = Ui(controls, 280, 55, 40, 20);
        viking.chestControls = controls.gameObject;
        viking.sortButton = sort;
        viking.depositButton = deposit;
        WorkshopWorker.ChestUi.toolbar = toolbar.gameObject;
        // chestLayout is private, so it is set by reflection to a layout over the VikingCrafting
        // fields and ChestUi's toolbar.
        typeof(Plugin).GetField("chestLayout", BindingFlags.Instance | BindingFlags.NonPublic)
            .SetValue(plugin, new ChestButtonLayout(viking, typeof(WorkshopWorker.ChestUi)));
        return plugin;
    }

    (float, float) Tick(Plugin plugin, string message = "LateUpdate")
    {
        // The panel sits at the origin, so the toolbar's anchoredPosition is also its world
        // position.
        Host.Send(plugin, message);
        return (toolbar.anchoredPosition.x, toolbar.anchoredPosition.y);
    }

    string SortChest()
    {
        Container chest = new Container();
        foreach (var (name, stack) in new[] { ("Wood", 5), ("Stone", 2), ("Wood", 3) })
            chest.GetInventory().GetAllItems().Add(new ItemDrop.ItemData { m_name = name, m_stack = stack });
        return Call(viking, "SortChest", chest) + ": " + string.Join(", ", chest.GetInventory().GetAllItems().Select(item => item.m_name + " " + item.m_stack));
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
        // 16 is WorkshopWorker's 15 registrations (three prefix and finalizer pairs plus nine
        // single hooks) and VikingCrafting's one postfix.
        Assert.Equal(16, hooks.Count);
        Assert.Equal(hooks, Hooks());

        // Entries from the earlier Load calls persist; nulling WorkshopWorker's Instance leads the
        // gate to the next refusal.
        Chainloader.PluginInfos[Plugin.WorkerId].Instance = null;
        Host.Load(typeof(Plugin));
        Assert.Contains("COMPAT NOT APPLIED: A mod did not initialize.", log.ToString());
        Assert.Equal(hooks, Hooks());
    }

    [Fact]
    public void ApplyRemovesOnlyWorkshopWorkersOverlappingHooks()
    {
        // 14 is WorkshopWorker's 15 registrations minus StationStatus, which the expected list
        // keeps.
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
        // A nonzero QueryDepth is the first refusal; each refusal below must leave the hook list
        // as it was.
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

    [Fact]
    public void ChestTransfersFollowTheOption()
    {
        Plugin plugin = Start();
        object[] assemblies = { viking.GetType().Assembly, Worker };
        // The stub ConfigFile hands back the existing entry when a section and key are bound
        // again, so this changes the shared value before ApplyChestTransfers runs.
        plugin.Config.Bind("Chest transfers", "Use native chest transfers", true, "").Value = false;
        Call(plugin, "ApplyChestTransfers", assemblies);
        Assert.Equal(true, Call(viking, "get_SharedEnabled"));
        Assert.Equal("True: Stone 2, Wood 5, Wood 3", SortChest());

        plugin.Config.Bind("Chest transfers", "Use native chest transfers", true, "").Value = true;
        Call(plugin, "ApplyChestTransfers", assemblies);
        Assert.Contains("COMPAT CHEST TRANSFERS ACTIVE", log.ToString());
        Assert.Equal(false, Call(viking, "get_SharedEnabled"));
        Assert.Equal("True: Stone 2, Wood 8", SortChest());
    }

    [Fact]
    public void ToolbarMovesAsideWhileItOverlapsVisibleButtons()
    {
        Plugin plugin = StartWithChestOpen();
        // At y 217 the toolbar's top is 247, below the bottoms of deposit (255) and sort (260).
        Assert.Equal((10f, 217f), Tick(plugin));
        deposit.gameObject.SetActive(false);
        // With deposit hidden the toolbar moves right instead: x 272–392 clears sort's 50–110.
        Assert.Equal((272f, 250f), Tick(plugin));
        sort.anchoredPosition = new Vector2(30, -100);
        // Sort now sits at world y 100–120, clear of the toolbar, so the toolbar returns to (10,
        // 250).
        Assert.Equal((10f, 250f), Tick(plugin));
        sort.anchoredPosition = new Vector2(30, 60);
        Assert.Equal((272f, 250f), Tick(plugin));
        Assert.Equal((10f, 250f), Tick(plugin, "OnDestroy"));
    }

    [Fact]
    public void LayoutRefusesChangedFieldsAndStopsOnAFailedTick()
    {
        // A plain object has no chestControls field, so the constructor throws and names the type
        // it searched.
        Assert.Equal("Chest UI field changed: System.Object.chestControls",
            Assert.Throws<InvalidOperationException>(() => new ChestButtonLayout(new object(), typeof(WorkshopWorker.ChestUi))).Message);

        Plugin plugin = StartWithChestOpen();
        deposit.gameObject.SetActive(false);
        Assert.Equal((272f, 250f), Tick(plugin));
        // A GameObject made without RectTransform carries a plain Transform, which the next tick
        // rejects: the toolbar returns, the message is logged and chestLayout is cleared.
        viking.craftButton = new GameObject("craft").transform;
        Assert.Equal((10f, 250f), Tick(plugin));
        Assert.Contains("COMPAT GUI STOPPED: A chest control is no longer a RectTransform.", log.ToString());
        Assert.Null(typeof(Plugin).GetField("chestLayout", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(plugin));
    }
}

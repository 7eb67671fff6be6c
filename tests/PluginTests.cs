using System;
using System.IO;
using BepInEx.Bootstrap;
using HarmonyLib;
using ValheimCraftingCompatibility;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class PluginTests : IDisposable
{
    readonly TextWriter console = Console.Out;
    readonly StringWriter log = new StringWriter();

    public PluginTests()
    {
        Chainloader.PluginInfos.Clear();
        new Harmony("tests").UnpatchAll();
        Console.SetOut(log);
    }

    public void Dispose()
    {
        Console.SetOut(console);
    }

    [Fact]
    public void StandsByWithoutBothMods()
    {
        Host.Load(typeof(Plugin));
        Assert.Contains("[Info   :VikingCrafting / WorkshopWorker Compatibility] COMPAT STANDBY: both mods are not present", log.ToString());
        Assert.Empty(Harmony.GetAllPatchedMethods());
    }
}

// Does BepInEx's chainloader's part for the plug-ins it is given: fills Chainloader.PluginInfos,
// creates each plug-in in dependency order and sends it Unity's Awake, LateUpdate and OnDestroy.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;

public static class Host
{
    /// <summary>
    /// Each type is created after every plug-in it names in a BepInDependency that is still pending
    /// in this call, and dependencies that were not passed in are ignored. A dependency cycle
    /// leaves no candidate, and First then throws InvalidOperationException.
    /// </summary>
    public static List<BaseUnityPlugin> Load(params Type[] types)
    {
        List<Type> pending = types.ToList();
        List<BaseUnityPlugin> loaded = new List<BaseUnityPlugin>();
        while (pending.Count > 0)
        {
            // For (A, B) where A depends on B, A waits while B is pending, so B loads first.
            Type type = pending.First(t => t.GetCustomAttributes<BepInDependency>()
                .All(d => !pending.Any(p => p.GetCustomAttribute<BepInPlugin>().GUID == d.DependencyGUID)));
            pending.Remove(type);
            PluginInfo info = new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>(), Location = type.Assembly.Location };
            // Overwrites any entry with the same GUID; the entry is in place before construction
            // and Awake, while Instance stays null until the next line.
            Chainloader.PluginInfos[info.Metadata.GUID] = info;
            info.Instance = (BaseUnityPlugin)Activator.CreateInstance(type);
            Send(info.Instance, "Awake");
            loaded.Add(info.Instance);
        }
        return loaded;
    }

    public static void Send(object plugin, string message)
    {
        // Calls a parameterless instance method of that name, public or not, and skips the plug-in
        // when none exists.
        MethodInfo method = plugin.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (method != null) method.Invoke(plugin, null);
    }

    static void Main(string[] args)
    {
        Type[] installed = { typeof(ValheimCraftingCompatibility.Plugin), typeof(WorkshopWorker.Plugin), typeof(VikingCraftingQuickDeposit.Plugin) };
        List<BaseUnityPlugin> plugins = Load(installed.Where(t => !args.Contains(t.GetCustomAttribute<BepInPlugin>().Name)).ToArray());
        foreach (BaseUnityPlugin plugin in plugins) Send(plugin, "LateUpdate");
        foreach (BaseUnityPlugin plugin in plugins) Send(plugin, "OnDestroy");
    }
}

// Stand-in for BepInEx 5: the Chainloader, which finds the plugins of a folder and starts them on one manager object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

    public static GameObject ManagerObject { get; private set; }

    // Stand-in only: BepInEx does this once at game start for Paths.PluginPath.
    public static void LoadPlugins(string folder)
    {
        var found = new Dictionary<string, PluginInfo>();
        var types = new Dictionary<string, Type>();
        foreach (string file in Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            foreach (Type type in PluginTypes(file))
            {
                var metadata = type.GetCustomAttribute<BepInPlugin>();
                if (PluginInfos.ContainsKey(metadata.GUID) || found.ContainsKey(metadata.GUID))
                    continue;
                found[metadata.GUID] = new PluginInfo
                {
                    Metadata = metadata,
                };
                types[metadata.GUID] = type;
            }
        }

        var order = new List<PluginInfo>();
        foreach (string guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal))
            order.Add(found[guid]);

        Log.LogInfo($"{order.Count} plugin{(order.Count == 1 ? "" : "s")} to load");
        if (ManagerObject == null)
        {
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
        }
        foreach (PluginInfo info in order)
        {
            string guid = info.Metadata.GUID;
            Log.LogInfo($"Loading [{Describe(info)}]");
            // Added first so that the plugin finds its own info from its constructor and Awake.
            PluginInfos[guid] = info;
            try
            {
                info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(types[guid]);
            }
            catch (Exception e)
            {
                if (e is TargetInvocationException && e.InnerException != null)
                    e = e.InnerException;
                Log.LogError($"Error loading [{Describe(info)}] : {e.Message}");
                Log.LogDebug(e);
                // Unity keeps a component whose Awake threw; one that was never made is not loaded.
                info.Instance = ManagerObject.GetComponent(types[guid]) as BaseUnityPlugin;
                if (info.Instance == null)
                    PluginInfos.Remove(guid);
            }
        }
        Log.LogMessage("Chainloader startup complete");
    }

    // For tests: forgets every plugin and destroys their manager object at once.
    public static void Reset()
    {
        if (ManagerObject != null)
            UnityEngine.Object.DestroyImmediate(ManagerObject);
        ManagerObject = null;
        PluginInfos.Clear();
    }

    static string Describe(PluginInfo info) => $"{info.Metadata.Name} {info.Metadata.Version}";

    static IEnumerable<Type> PluginTypes(string file)
    {
        Assembly assembly;
        try
        {
            string name = AssemblyName.GetAssemblyName(file).Name;
            // An assembly already loaded (the loader, the engine, the game, the host's references) is used as it is.
            assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(file);
        }
        catch (Exception e)
        {
            // A native library is not a plugin; anything else that fails to load is said.
            if (!(e is BadImageFormatException))
                Log.LogWarning($"Could not load {file}: {e.Message}");
            return Type.EmptyTypes;
        }
        Type[] all;
        try
        {
            all = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            all = e.Types.Where(t => t != null).ToArray();
        }
        return all.Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
    }
}

// Stand-in for BepInEx 5: the plugin base class.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

public abstract class BaseUnityPlugin : MonoBehaviour
{
    // Like BepInEx, everything is made in the constructor so that it is ready when Awake runs.
    protected BaseUnityPlugin()
    {
        var metadata = GetType().GetCustomAttribute<BepInPlugin>();
        if (metadata == null)
            throw new InvalidOperationException($"Can't create an instance of {GetType().FullName} because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");
        // A plugin made outside the Chainloader gets its own info, as in BepInEx.
        Info = Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) ? info : new PluginInfo
        {
            Metadata = metadata,
            Instance = this,
        };
        Logger = new ManualLogSource(metadata.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
    }

    public PluginInfo Info { get; }

    protected ManualLogSource Logger { get; }

    public ConfigFile Config { get; }
}

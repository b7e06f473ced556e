// Stand-in for BepInEx 5: the loader's folders; settable so that the host and tests choose them.
using System.IO;

namespace BepInEx;

public static class Paths
{
    static string configPath;
    static string pluginPath;

    public static string ConfigPath
    {
        get => configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        set => configPath = value;
    }

    public static string PluginPath
    {
        get => pluginPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "plugins");
        set => pluginPath = value;
    }
}

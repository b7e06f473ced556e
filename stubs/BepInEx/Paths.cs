// Stand-in for BepInEx 5: the loader's config folder; settable so that the host and tests choose it.
using System.IO;

namespace BepInEx;

public static class Paths
{
    static string configPath;

    public static string ConfigPath
    {
        get => configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        set => configPath = value;
    }
}

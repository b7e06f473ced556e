// Stand-in for BepInEx 5: the attributes a plugin class carries.
using System;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        // BepInEx leaves the version null when it does not parse.
        this.Version = System.Version.TryParse(Version, out var parsed) ? parsed : null;
    }

    public string GUID { get; }

    public string Name { get; }

    public Version Version { get; }
}

// Stand-in for BepInEx 5: what the Chainloader knows of a loaded plugin.
namespace BepInEx;

public class PluginInfo
{
    public BepInPlugin Metadata { get; internal set; }

    public BaseUnityPlugin Instance { get; internal set; }
}

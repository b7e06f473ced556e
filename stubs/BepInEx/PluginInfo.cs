// Stand-in for BepInEx 5: what the Chainloader knows of a loaded plugin.
using System.Collections.Generic;

namespace BepInEx;

public class PluginInfo
{
    public BepInPlugin Metadata { get; internal set; }

    public IEnumerable<BepInDependency> Dependencies { get; internal set; }

    public string Location { get; internal set; }

    public BaseUnityPlugin Instance { get; internal set; }
}

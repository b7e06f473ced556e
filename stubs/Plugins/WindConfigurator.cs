// Stand-in for the wind configurator plugin (com.jdoe.sailwind.windconfigurator): holds the
// open-ocean wind settings, among them the storm + ocean bonus cap other mods read.
using BepInEx;
using BepInEx.Configuration;

namespace WindConfigurator
{
    [BepInPlugin("com.jdoe.sailwind.windconfigurator", "Wind Configurator", "1.0.0")]
    public class WindConfiguratorPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            Config.Bind("Open Ocean Wind", "Storm + Ocean Bonus Cap", 40f,
                new ConfigDescription("Largest wind a storm may add to the open-ocean wind.", new AcceptableValueRange<float>(10f, 80f)));
        }
    }
}

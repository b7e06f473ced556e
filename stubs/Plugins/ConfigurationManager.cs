// Stand-in for the BepInEx Configuration Manager plugin (com.bepis.bepinex.configurationmanager):
// draws the settings of every loaded plugin that brings its own drawer.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace ConfigurationManager
{
    [BepInPlugin("com.bepis.bepinex.configurationmanager", "Configuration Manager", "18.0")]
    public class ConfigurationManager : BaseUnityPlugin
    {
        // Returns the entries drawn, in the order drawn.
        public List<ConfigEntryBase> DrawCustomDrawers()
        {
            List<ConfigEntryBase> drawn = new List<ConfigEntryBase>();
            // This stub draws only entries whose tag supplies a CustomDrawer, each under a plain
            // GUILayout label, and opens no window of its own, unlike the real Configuration
            // Manager, which also shows every other setting with its own default editors.
            foreach (PluginInfo info in new List<PluginInfo>(Chainloader.PluginInfos.Values))
            {
                if (info == null || info.Instance == null)
                    continue;
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in new List<KeyValuePair<ConfigDefinition, ConfigEntryBase>>(info.Instance.Config))
                {
                    object[] tags = pair.Value.Description != null ? pair.Value.Description.Tags : null;
                    if (tags == null)
                        continue;
                    foreach (object tag in tags)
                    {
                        // Plugins ship their own copy of the attribute class, so it is read by member name, whatever its type.
                        Action<ConfigEntryBase> drawer = Member(tag, "CustomDrawer") as Action<ConfigEntryBase>;
                        if (drawer == null || Member(tag, "Browsable") is false)
                            continue;
                        if (!(Member(tag, "HideSettingName") is true))
                            GUILayout.Label(info.Metadata.Name + ": " + (Member(tag, "DispName") as string ?? pair.Key.Key));
                        drawer(pair.Value);
                        drawn.Add(pair.Value);
                        break;
                    }
                }
            }

            return drawn;
        }

        static object Member(object tag, string name)
        {
            if (tag == null)
                return null;
            Type type = tag.GetType();
            FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.Instance);
            if (field != null)
                return field.GetValue(tag);
            PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            return property != null && property.CanRead ? property.GetValue(tag, null) : null;
        }
    }
}

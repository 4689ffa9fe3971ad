// Stand-in for BepInEx's BaseUnityPlugin (mod loader): gives a plug-in its Info, Logger and Config before its Awake runs.
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("Plug-in " + GetType().FullName + " has no [BepInPlugin] attribute.");
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(null, false);
            Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
            Chainloader.PluginInfos[meta.GUID] = Info;
        }
    }
}

// Stand-in for BepInEx's [BepInPlugin] attribute (mod loader): the plug-in's GUID, name and version.
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var parsed) ? parsed : new Version(0, 0);
        }
    }
}

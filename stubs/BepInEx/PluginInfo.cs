// Stand-in for BepInEx's PluginInfo (mod loader): what the loader knows about a loaded plug-in.
namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        public override string ToString() => Metadata == null ? "" : Metadata.Name + " " + Metadata.Version;
    }
}

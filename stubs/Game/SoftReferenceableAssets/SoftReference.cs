// Stand-in for the game's SoftReferenceableAssets.SoftReference<T> struct (host): a handle that loads an asset by id from AssetID.Registry.
namespace SoftReferenceableAssets
{
    public struct SoftReference<T> where T : UnityEngine.Object
    {
        public AssetID m_assetID;
        public T Asset { get; private set; }
        public bool IsValid => m_assetID.IsValid;

        public SoftReference(AssetID assetID) { m_assetID = assetID; Asset = null; }

        public void Load() => Asset = AssetID.Registry.TryGetValue(m_assetID, out var asset) ? asset as T : null;
        public void Release() => Asset = null;
    }
}

// Stand-in for UnityEngine.LOD and LODGroup (engine): stored detail levels, handed out and taken in as copies.
namespace UnityEngine
{
    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
            fadeTransitionWidth = 0f;
        }
    }

    public class LODGroup : Component
    {
        LOD[] m_LODs = new LOD[0];

        public bool enabled { get; set; } = true;
        public float size { get; set; } = 1f;
        public int lodCount => m_LODs.Length;

        static LOD[] Copy(LOD[] lods)
        {
            LOD[] copy = (LOD[])(lods ?? new LOD[0]).Clone();
            for (int i = 0; i < copy.Length; i++) copy[i].renderers = (Renderer[])(copy[i].renderers ?? new Renderer[0]).Clone();
            return copy;
        }
        public LOD[] GetLODs() => Copy(m_LODs);
        public void SetLODs(LOD[] lods) => m_LODs = Copy(lods);
    }
}

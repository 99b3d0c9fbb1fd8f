// Stand-ins for Unity's LODGroup and LOD: a group has no levels; its size and reference point are kept as set.
namespace UnityEngine
{
    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        private LOD[] lods = new LOD[0];

        public bool enabled { get; set; } = true;
        public float size { get; set; } = 1f;
        public Vector3 localReferencePoint { get; set; }
        public int lodCount => lods.Length;

        public LOD[] GetLODs() => (LOD[])lods.Clone();
    }
}

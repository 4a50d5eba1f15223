// Stand-in for Unity (UnityEngine): Mesh, MeshFilter and CombineInstance; meshes hold no geometry, combining keeps the parts.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Mesh : Object
    {
        readonly List<CombineInstance> _parts = new List<CombineInstance>();

        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            _parts.Clear();
            if (combine != null) _parts.AddRange(combine);
        }

        public void Optimize() { }
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh mesh { get; set; }
    }
}

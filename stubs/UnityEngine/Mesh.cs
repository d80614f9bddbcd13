// Stand-in for Unity's meshes: plain vertex, uv and triangle arrays with their bounds; nothing is drawn.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        [SerializeField] Vector3[] vertexArray = new Vector3[0];
        [SerializeField] Vector3[] normalArray = new Vector3[0];
        [SerializeField] Vector2[] uvArray = new Vector2[0];
        [SerializeField] int[][] subMeshes = { new int[0] };
        [SerializeField] Bounds meshBounds;

        [field: SerializeField] public Rendering.IndexFormat indexFormat { get; set; }
        public Bounds bounds { get => meshBounds; set => meshBounds = value; }
        public Vector3[] vertices { get => (Vector3[])vertexArray.Clone(); set { vertexArray = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector2[] uv { get => (Vector2[])uvArray.Clone(); set => uvArray = (Vector2[])value.Clone(); }
        public int[] triangles { get => subMeshes.SelectMany(t => t).ToArray(); set { subMeshes = new[] { (int[])value.Clone() }; RecalculateBounds(); } }
        public int subMeshCount
        {
            get => subMeshes.Length;
            set { var resized = new int[value][]; for (int i = 0; i < value; i++) resized[i] = i < subMeshes.Length ? subMeshes[i] : new int[0]; subMeshes = resized; }
        }
        public void SetVertices(List<Vector3> list) { vertexArray = list.ToArray(); RecalculateBounds(); }
        public void SetNormals(List<Vector3> list) => normalArray = list.ToArray();
        /// <summary>
        /// Only channel 0 is stored, and other channels are dropped without error. Unity keeps
        /// several uv channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> list) { if (channel == 0) uvArray = list.ToArray(); }
        /// <summary>
        /// Bounds are not recalculated and indices are not checked against the vertex count.
        /// Unity's SetTriangles recalculates bounds by default and rejects out-of-range indices.
        /// </summary>
        public void SetTriangles(int[] list, int submesh) => subMeshes[submesh] = (int[])list.Clone();
        public int[] GetTriangles(int submesh) => (int[])subMeshes[submesh].Clone();
        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0) { meshBounds = default; return; }
            var b = new Bounds(vertexArray[0], Vector3.zero);
            foreach (Vector3 v in vertexArray) b.Encapsulate(v);
            meshBounds = b;
        }
        /// <summary>
        /// Empty body: no tangents are computed, unlike Unity.
        /// </summary>
        public void RecalculateTangents() { }

        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var verts = new List<Vector3>(); var normals = new List<Vector3>(); var uvs = new List<Vector2>();
            var parts = new List<int[]>();
            foreach (CombineInstance c in combine)
            {
                if (c.mesh == null) continue;
                int offset = verts.Count;
                Mesh m = c.mesh;
                verts.AddRange(useMatrices ? m.vertexArray.Select(c.transform.MultiplyPoint3x4) : m.vertexArray);
                normals.AddRange(useMatrices ? m.normalArray.Select(n => c.transform.MultiplyVector(n).normalized) : m.normalArray);
                uvs.AddRange(m.uvArray.Length == m.vertexArray.Length ? m.uvArray : new Vector2[m.vertexArray.Length]);
                IEnumerable<int[]> source = mergeSubMeshes ? m.subMeshes : new[] { m.subMeshes[Mathf.Clamp(c.subMeshIndex, 0, m.subMeshes.Length - 1)] };
                parts.AddRange(source.Select(t => t.Select(i => i + offset).ToArray()));
            }
            vertexArray = verts.ToArray();
            normalArray = normals.Count == verts.Count ? normals.ToArray() : new Vector3[0];
            uvArray = uvs.ToArray();
            subMeshes = mergeSubMeshes ? new[] { parts.SelectMany(t => t).ToArray() } : parts.DefaultIfEmpty(new int[0]).ToArray();
            RecalculateBounds();
        }

        /// <summary>A box-shaped placeholder spanning <paramref name="size"/> around the origin, for primitives.</summary>
        internal static Mesh Box(string name, Vector3 size)
        {
            // The box has eight shared corners and no normals. Unity's primitive cube has 24
            // vertices, so each face gets its own normals and uvs.
            var mesh = new Mesh { name = name };
            Vector3 h = size * 0.5f;
            var verts = new Vector3[8];
            var uvs = new Vector2[8];
            for (int i = 0; i < 8; i++)
            {
                verts[i] = new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
                uvs[i] = new Vector2(i & 1, (i >> 1) & 1);
            }
            mesh.vertexArray = verts;
            mesh.uvArray = uvs;
            mesh.subMeshes = new[] { new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 } };
            mesh.RecalculateBounds();
            return mesh;
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    public class MeshFilter : Component
    {
        [field: SerializeField] public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

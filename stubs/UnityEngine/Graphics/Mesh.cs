// Stand-in for Unity's Mesh: vertices, UVs, triangles and bounds kept as plain CPU data.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] positions = new Vector3[0];
        Vector2[] uv0 = new Vector2[0];
        Vector4[] uvs0 = new Vector4[0];
        int[] indices = new int[0];

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }

        public Vector3[] vertices { get => (Vector3[])positions.Clone(); set => positions = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector2[] uv { get => (Vector2[])uv0.Clone(); set => uv0 = (Vector2[])(value ?? new Vector2[0]).Clone(); }

        // Setting triangles recalculates the bounds, as Unity does.
        public int[] triangles { get => (int[])indices.Clone(); set { SetTriangles(value, 0); } }

        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;

        public void SetUVs(int channel, Vector4[] uvs)
        {
            // Only channel 0 is kept here, in an array separate from uv; Unity accepts channels 0
            // to 7, and its channel 0 is the same data as uv.
            if (channel != 0) throw new ArgumentOutOfRangeException(nameof(channel));
            uvs0 = (Vector4[])uvs.Clone();
        }

        public void SetTriangles(int[] triangles, int submesh)
        {
            foreach (var i in triangles)
                if (i < 0 || i >= positions.Length) throw new ArgumentException("Mesh.triangles refers to a vertex out of range.");
            if (indexFormat == IndexFormat.UInt16 && positions.Length > 65535) throw new ArgumentException("16-bit indices reach vertex 65535 only.");
            indices = (int[])triangles.Clone();
            RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (positions.Length == 0) { bounds = default; return; }
            var b = new Bounds(positions[0], Vector3.zero);
            foreach (var p in positions) b.Encapsulate(p);
            bounds = b;
        }
    }
}

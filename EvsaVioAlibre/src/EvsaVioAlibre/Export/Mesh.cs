/*
 * Holds an indexed triangle mesh as two flat arrays and checks only that both lengths divide by
 * three. It offers centimetre-to-millimetre scaling, a Y-up to Z-up rotation, bounds, and
 * per-triangle normals. FromIndexed and ToZUpFromYUp return new Mesh instances rather than
 * changing this one.
 */
using System;

namespace EvsaVioAlibre.Export
{
    /// <summary>
    /// An indexed triangle mesh: packed X/Y/Z vertex coordinates and three
    /// vertex indices per triangle.
    /// </summary>
    public sealed class Mesh
    {
        public readonly float[] Vertices;
        public readonly int[] Indices;

        public Mesh(float[] vertices, int[] indices)
        {
            Vertices = vertices ?? throw new ArgumentNullException(nameof(vertices));
            Indices = indices ?? throw new ArgumentNullException(nameof(indices));
            // Index values are not range-checked here; callers must supply indices below
            // VertexCount for TriangleNormal and V to read valid data.
            if (Vertices.Length % 3 != 0)
                throw new ArgumentException("Vertices length must be a multiple of 3.");
            if (Indices.Length % 3 != 0)
                throw new ArgumentException("Indices length must be a multiple of 3.");
        }

        public int VertexCount => Vertices.Length / 3;
        public int TriangleCount => Indices.Length / 3;

        /// <summary>
        /// Builds a mesh from packed vertex coordinates in centimetres,
        /// scaled to millimetres and by an optional extra factor.
        /// </summary>
        public static Mesh FromIndexed(double[] verticesCm, int[] indices, double extraScale = 1.0)
        {
            if (verticesCm == null) throw new ArgumentNullException(nameof(verticesCm));
            if (indices == null) throw new ArgumentNullException(nameof(indices));

            // With extraScale 1, a coordinate of 2.5 cm becomes 25 mm; with extraScale 2 it
            // becomes 50.
            double k = 10.0 * extraScale; // cm -> mm, plus optional model scale
            var v = new float[verticesCm.Length];
            for (int i = 0; i < verticesCm.Length; i++)
            {
                v[i] = (float)(verticesCm[i] * k);
            }
            var idx = new int[indices.Length];
            // The indices are copied, so later changes to the caller's array do not reach the
            // mesh.
            Array.Copy(indices, idx, indices.Length);
            return new Mesh(v, idx);
        }

        public bool TryGetBounds(out float[] min, out float[] max)
        {
            min = new float[3];
            max = new float[3];
            // An empty mesh returns false, with both output arrays left at zero.
            if (Vertices.Length == 0) return false;
            min[0] = min[1] = min[2] = float.MaxValue;
            max[0] = max[1] = max[2] = float.MinValue;
            for (int i = 0; i < Vertices.Length; i += 3)
            {
                for (int k = 0; k < 3; k++)
                {
                    float v = Vertices[i + k];
                    if (v < min[k]) min[k] = v;
                    if (v > max[k]) max[k] = v;
                }
            }
            return true;
        }

        /// <summary>
        /// Y-up -> Z-up: x' = x, y' = -z, z' = y.
        /// Winding is preserved, so normals stay correct.
        /// </summary>
        public Mesh ToZUpFromYUp()
        {
            var v = new float[Vertices.Length];
            for (int i = 0; i < Vertices.Length; i += 3)
            {
                float x = Vertices[i];
                float y = Vertices[i + 1];
                float z = Vertices[i + 2];
                v[i] = x;
                // For example, (1, 2, 3) maps to (1, -3, 2). The mapping is a rotation with
                // determinant +1, which is why winding and normals survive it.
                v[i + 1] = -z;
                v[i + 2] = y;
            }
            // The new mesh shares this mesh's Indices array.
            return new Mesh(v, Indices);
        }

        /// <summary>Right-handed unit normal of triangle <paramref name="tri"/> from its winding.</summary>
        public void TriangleNormal(int tri, out float nx, out float ny, out float nz)
        {
            int a = Indices[tri * 3] * 3, b = Indices[tri * 3 + 1] * 3, c = Indices[tri * 3 + 2] * 3;
            double ux = Vertices[b] - Vertices[a], uy = Vertices[b + 1] - Vertices[a + 1], uz = Vertices[b + 2] - Vertices[a + 2];
            double vx = Vertices[c] - Vertices[a], vy = Vertices[c + 1] - Vertices[a + 1], vz = Vertices[c + 2] - Vertices[a + 2];
            // The normal is the cross product (b−a)×(c−a). For example, the triangle (0,0,0),
            // (1,0,0), (0,1,0) gives (0,0,1).
            double x = uy * vz - uz * vy, y = uz * vx - ux * vz, z = ux * vy - uy * vx;
            double len = Math.Sqrt(x * x + y * y + z * z);
            // Triangles with near-zero area get a zero normal instead of a division by zero.
            if (len < 1e-12) { nx = ny = nz = 0; return; }
            nx = (float)(x / len); ny = (float)(y / len); nz = (float)(z / len);
        }

        public float V(int vertex, int component) => Vertices[vertex * 3 + component];
    }
}

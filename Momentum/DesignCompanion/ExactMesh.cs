/*
 * Builds an indexed triangle mesh whose vertices are shared by ExactPoint equality, then reports
 * the edges worth drawing as lines. AddVertex supplies the indices that AddTriangle checks, and
 * FeatureEdges scans the finished triangle list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Momentum.DesignCompanion
{
    internal sealed class ExactMesh
    {
        readonly Dictionary<ExactPoint, int> _indices = new Dictionary<ExactPoint, int>();
        /// <summary>
        /// Vertices holds x, y, z per vertex, so vertex i starts at Vertices[3 * i].
        /// </summary>
        internal readonly List<double> Vertices = new List<double>();
        internal readonly List<int> Triangles = new List<int>();
        internal int VertexCount { get { return Vertices.Count / 3; } }

        internal int AddVertex(double x, double y, double z)
        {
            var point = new ExactPoint(x, y, z);
            int index;
            if (_indices.TryGetValue(point, out index)) return index;
            index = VertexCount;
            _indices.Add(point, index);
            Vertices.Add(point.X); Vertices.Add(point.Y); Vertices.Add(point.Z);
            return index;
        }

        /// <summary>
        /// mirror swaps the last two corners, reversing the winding and so the face normal: a, b, c
        /// becomes a, c, b.
        /// </summary>
        internal void AddTriangle(int a, int b, int c, bool mirror)
        {
            if (a < 0 || b < 0 || c < 0 || a >= VertexCount || b >= VertexCount || c >= VertexCount)
                throw new ArgumentOutOfRangeException("triangle", "A triangle refers to a missing vertex.");
            Triangles.Add(a);
            Triangles.Add(mirror ? c : b);
            Triangles.Add(mirror ? b : c);
        }

        struct Feature
        {
            internal int Count;
            internal double X, Y, Z;
            internal bool Crease;
        }

        internal int[] FeatureEdges()
        {
            var features = new Dictionary<long, Feature>();
            // cos 30° is about 0.866. A neighbouring face whose unit normal has a smaller dot
            // product with the first face's normal turns more than 30 degrees away and marks the
            // edge a crease.
            double threshold = Math.Cos(30.0 * Math.PI / 180.0);
            for (int offset = 0; offset < Triangles.Count; offset += 3)
            {
                int i = Triangles[offset], j = Triangles[offset + 1], k = Triangles[offset + 2];
                int a = i * 3, b = j * 3, c = k * 3;
                double ex = Vertices[b] - Vertices[a], ey = Vertices[b + 1] - Vertices[a + 1], ez = Vertices[b + 2] - Vertices[a + 2];
                double fx = Vertices[c] - Vertices[a], fy = Vertices[c + 1] - Vertices[a + 1], fz = Vertices[c + 2] - Vertices[a + 2];
                double nx = ey * fz - ez * fy, ny = ez * fx - ex * fz, nz = ex * fy - ey * fx;
                double length = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                if (length > 0.0) { nx /= length; ny /= length; nz /= length; }
                int[] triangle = { i, j, k };
                for (int edge = 0; edge < 3; edge++)
                {
                    int x = Math.Min(triangle[edge], triangle[(edge + 1) % 3]);
                    int y = Math.Max(triangle[edge], triangle[(edge + 1) % 3]);
                    if (x == y) continue;
                    // The smaller index goes in the high 32 bits and the larger in the low 32, so
                    // both faces sharing an edge hit one key, and key order sorts by lower index,
                    // then higher.
                    long key = ((long)x << 32) | (uint)y;
                    Feature found;
                    if (features.TryGetValue(key, out found))
                    {
                        found.Count++;
                        // Each later face is compared only with the first face's normal. A
                        // zero-area face, or a neighbour wound the opposite way (dot near -1),
                        // also marks a crease.
                        found.Crease |= length == 0.0 || found.X * nx + found.Y * ny + found.Z * nz < threshold;
                        features[key] = found;
                    }
                    else features.Add(key, new Feature { Count = 1, X = nx, Y = ny, Z = nz, Crease = length == 0.0 });
                }
            }
            var lines = new List<int>();
            foreach (var item in features.OrderBy(p => p.Key))
                if (item.Value.Count != 2 || item.Value.Crease) { lines.Add((int)(item.Key >> 32)); lines.Add((int)(item.Key & 0xffffffffL)); }
            return lines.ToArray();
        }
    }
}

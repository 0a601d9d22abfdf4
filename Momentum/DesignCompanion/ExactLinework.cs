/*
 * Collects 3D line segments as undirected edges between deduplicated points and repacks them into
 * polylines. Add splits each input polyline into edges, drops zero-length and repeated edges, and
 * reports a growing lower bound on the number of output points. Build pairs the odd-degree
 * vertices of each connected component with virtual edges, walks an Eulerian circuit per component
 * and cuts it at every virtual edge. Each real edge therefore lands in exactly one polyline: one
 * closed loop for a component with no odd vertices, otherwise one polyline per pair of odd
 * vertices.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Momentum.DesignCompanion
{
    /// <summary>
    /// Points holds each vertex as ExactPoint.Array returns it; when Closed is true, the last point
    /// joins the first without repeating it.
    /// </summary>
    internal sealed class PackedPolyline
    {
        internal List<double[]> Points;
        internal bool Closed;
    }

    internal sealed class ExactLinework
    {
        readonly List<ExactPoint> _points = new List<ExactPoint>();
        readonly Dictionary<ExactPoint, int> _ids = new Dictionary<ExactPoint, int>();
        internal int UniquePointCount { get { return _points.Count; } }

        /// <summary>
        /// Undirected edge normalized so that A &lt;= B: new Edge(5, 2) and new Edge(2, 5) both
        /// hold A = 2, B = 5, so the HashSet keeps a segment once whichever way it was drawn.
        /// </summary>
        struct Edge : IEquatable<Edge>
        {
            internal readonly int A, B;
            internal Edge(int a, int b) { A = Math.Min(a, b); B = Math.Max(a, b); }
            public bool Equals(Edge e) { return A == e.A && B == e.B; }
            public override bool Equals(object value) { return value is Edge && Equals((Edge)value); }
            public override int GetHashCode() { return unchecked(A * 397 ^ B); }
            internal int Other(int id) { return A == id ? B : A; }
        }
        /// <summary>
        /// Virtual marks a pairing edge that the walk uses but that is never emitted as a line.
        /// </summary>
        struct TrailEdge { internal int A, B; internal bool Virtual; internal int Other(int id) { return id == A ? B : A; } }
        readonly HashSet<Edge> _edges = new HashSet<Edge>();
        internal int EdgeCount { get { return _edges.Count; } }
        /// <summary>
        /// Each unique point appears in some output polyline, and covering n edges takes at least n
        /// points (n when closed, n + 1 when open), so the output needs at least this many points.
        /// </summary>
        internal int PackingPointLowerBound { get { return Math.Max(UniquePointCount, EdgeCount); } }

        int Point(ExactPoint p)
        {
            int a;
            if (_ids.TryGetValue(p, out a)) return a;
            a = _points.Count; _points.Add(p); _ids.Add(p, a); return a;
        }

        /// <summary>
        /// Each point array needs at least three entries. Closed adds the wrap segment, so four
        /// points closed give segments 0-1, 1-2, 2-3 and 3-0. changed receives the bound only when
        /// the edge was new.
        /// </summary>
        internal void Add(IList<double[]> points, bool closed, Action<int> changed = null)
        {
            if (points.Count < 2) return;
            int segments = points.Count - 1 + (closed ? 1 : 0);
            for (int i = 0; i < segments; i++)
            {
                var a = points[i]; var b = points[(i + 1) % points.Count];
                var exactA = new ExactPoint(a[0], a[1], a[2]); var exactB = new ExactPoint(b[0], b[1], b[2]);
                if (exactA.Equals(exactB)) continue;
                if (_edges.Add(new Edge(Point(exactA), Point(exactB))) && changed != null)
                    changed(PackingPointLowerBound);
            }
        }

        // Every odd connected vertex receives a traversal-only pairing (Hierholzer
        // with virtual edges).  The remaining real edge components then form an
        // exact Eulerian cover; mechanical pairing never creates a real line.
        internal List<PackedPolyline> Build()
        {
            // Ordering ids, edges and adjacency by point makes the components, pairings and walks
            // follow point order rather than the order in which Add assigned ids.
            var vertices = Enumerable.Range(0, _points.Count).OrderBy(id => _points[id]).ToArray();
            var packed = _edges.ToList();
            packed.Sort((a, b) =>
            {
                int ea = _points[a.A].CompareTo(_points[a.B]) <= 0 ? a.A : a.B, oa = a.Other(ea);
                int eb = _points[b.A].CompareTo(_points[b.B]) <= 0 ? b.A : b.B, ob = b.Other(eb);
                int c = _points[ea].CompareTo(_points[eb]); return c != 0 ? c : _points[oa].CompareTo(_points[ob]);
            });
            var edges = packed.Select(e => new TrailEdge { A = e.A, B = e.B }).ToList();
            var adjacent = new List<int>[_points.Count];
            for (int i = 0; i < adjacent.Length; i++) adjacent[i] = new List<int>();
            for (int i = 0; i < edges.Count; i++) { adjacent[edges[i].A].Add(i); adjacent[edges[i].B].Add(i); }
            var seen = new bool[_points.Count];
            var components = new List<int>();
            foreach (int start in vertices)
            {
                if (seen[start] || adjacent[start].Count == 0) continue;
                components.Add(start);
                var members = new List<int>(); var stack = new Stack<int>(); stack.Push(start); seen[start] = true;
                while (stack.Count > 0)
                {
                    int id = stack.Pop(); members.Add(id);
                    foreach (int index in adjacent[id])
                    {
                        var e = edges[index]; int other = e.Other(id);
                        if (seen[other]) continue; seen[other] = true; stack.Push(other);
                    }
                }
                // Every component has an even number of odd-degree vertices, so pairing neighbours
                // in point order never leaves one unmatched.
                var odd = members.Where(id => adjacent[id].Count % 2 != 0).OrderBy(id => _points[id]).ToArray();
                for (int i = 0; i < odd.Length; i += 2)
                {
                    int index = edges.Count;
                    edges.Add(new TrailEdge { A = odd[i], B = odd[i + 1], Virtual = true });
                    adjacent[odd[i]].Add(index); adjacent[odd[i + 1]].Add(index);
                }
            }
            for (int vertex = 0; vertex < adjacent.Length; vertex++)
            {
                int captured = vertex;
                // Neighbours lower in point order are tried first, and a real edge is tried before
                // a virtual one to the same neighbour.
                adjacent[vertex].Sort((a, b) =>
                {
                    int c = _points[edges[a].Other(captured)].CompareTo(_points[edges[b].Other(captured)]);
                    return c != 0 ? c : edges[a].Virtual.CompareTo(edges[b].Virtual);
                });
            }
            var used = new bool[edges.Count];
            var next = new int[_points.Count];
            var result = new List<PackedPolyline>();
            // A list that ends on its first id becomes a closed loop without the repeated id;
            // lists of fewer than two ids are dropped.
            Action<List<int>> keep = ids =>
            {
                bool closed = ids.Count > 2 && ids[ids.Count - 1] == ids[0];
                if (closed) ids.RemoveAt(ids.Count - 1);
                if (ids.Count >= 2) result.Add(new PackedPolyline { Points = ids.Select(id => _points[id].Array()).ToList(), Closed = closed });
            };
            foreach (int start in components)
            {
                // Hierholzer preserves repeated crossings and the real edges' order.
                var stack = new Stack<int>(); var incoming = new Stack<int>(); var circuit = new List<int>(); var circuitEdges = new List<int>();
                stack.Push(start); incoming.Push(-1);
                while (stack.Count > 0)
                {
                    int id = stack.Peek();
                    while (next[id] < adjacent[id].Count && used[adjacent[id][next[id]]]) next[id]++;
                    if (next[id] == adjacent[id].Count) { circuit.Add(stack.Pop()); circuitEdges.Add(incoming.Pop()); continue; }
                    int index = adjacent[id][next[id]++];
                    used[index] = true; stack.Push(edges[index].Other(id)); incoming.Push(index);
                }
                // circuit now runs from start back to start and has one more entry than
                // circuitEdges; removing the leading -1 makes circuitEdges[i] join circuit[i] to
                // circuit[i + 1].
                circuit.Reverse(); circuitEdges.Reverse(); circuitEdges.RemoveAt(0);
                int first = circuitEdges.FindIndex(index => edges[index].Virtual);
                if (first < 0) { keep(circuit); continue; }
                int m = circuitEdges.Count;
                // The walk restarts just after the first virtual edge, goes once round the
                // circuit, and ends a polyline at each virtual edge. With m = 7 and virtual edges
                // at 2 and 5, the lists cover edges 3-4 and then 6, 0, 1.
                var current = new List<int> { circuit[(first + 1) % m] };
                for (int k = 1; k <= m; k++)
                {
                    int i = (first + k) % m; int to = circuit[(i + 1) % m];
                    if (edges[circuitEdges[i]].Virtual) { keep(current); current = new List<int> { to }; }
                    else current.Add(to);
                }
            }
            return result;
        }
    }
}

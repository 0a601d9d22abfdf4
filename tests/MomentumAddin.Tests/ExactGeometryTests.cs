using System.Collections.Generic;
using System.Linq;
using Momentum.DesignCompanion;
using Xunit;

namespace MomentumAddin.Tests
{
    public class ExactGeometryTests
    {
        [Fact]
        public void MeshSharesExactVerticesFlipsMirroredTrianglesAndKeepsBoundariesAndCreases()
        {
            var mesh = new ExactMesh();
            int a = mesh.AddVertex(0, 0, 0), b = mesh.AddVertex(1, 0, 0), c = mesh.AddVertex(1, 1, 0), d = mesh.AddVertex(0, 1, 0);
            Assert.Equal(a, mesh.AddVertex(-0.0, 0, 0));
            Assert.NotEqual(b, mesh.AddVertex(1 + 1e-15, 0, 0));              // exact: no tolerance
            mesh.AddTriangle(a, b, c, false);
            mesh.AddTriangle(a, c, d, false);
            Assert.Equal(new[] { 0, 1, 2, 0, 2, 3 }, mesh.Triangles);
            // A flat square: its four sides are edges, the shared diagonal is not.
            Assert.Equal(new[] { 0, 1, 0, 3, 1, 2, 2, 3 }, mesh.FeatureEdges());

            int up = mesh.AddVertex(0, 0, 1);
            mesh.AddTriangle(a, up, d, true);                                 // mirrored: stored the other way round
            Assert.Equal(new[] { 0, 3, 5 }, mesh.Triangles.Skip(6));
            // Folded 90° along a–d: that side becomes a crease; the fold's own sides are boundaries.
            Assert.Equal(new[] { 0, 1, 0, 3, 0, 5, 1, 2, 2, 3, 3, 5 }, mesh.FeatureEdges());
        }

        [Fact]
        public void LineworkPacksALoopClosedAndATeeIntoTwoTrailsWithEachSegmentOnce()
        {
            var lines = new ExactLinework();
            var square = new List<double[]> { new double[] { 0, 0, 0 }, new double[] { 2, 0, 0 }, new double[] { 2, 2, 0 }, new double[] { 0, 2, 0 } };
            lines.Add(square, true);
            lines.Add(square.Take(2).Reverse().ToList(), false);                 // the same segment again, reversed
            var loop = lines.Build();
            Assert.Equal(4, lines.EdgeCount);
            Assert.True(loop.Single().Closed);
            Assert.Equal(4, loop.Single().Points.Count);

            var tee = new ExactLinework();
            tee.Add(new List<double[]> { new double[] { 0, 0, 0 }, new double[] { 1, 0, 0 }, new double[] { 2, 0, 0 } }, false);
            tee.Add(new List<double[]> { new double[] { 1, 0, 0 }, new double[] { 1, 1, 0 } }, false);
            var trails = tee.Build();
            Assert.Equal(2, trails.Count);
            Assert.All(trails, t => Assert.False(t.Closed));
            Assert.Equal(3, trails.Sum(t => t.Points.Count - 1));              // three real segments, no invented one
        }
    }
}

/*
 * xUnit tests for CurveUtility's three steps: breaking curves at corners, dividing curves into
 * evenly spaced point rows, and rebuilding curves from point rows. Each test builds small Rhino
 * geometry and checks the counts, positions and closure of the results.
 */
using Rhino.Geometry;
using ShapeMap;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ShapeMap.Tests
{
    public class CurveUtilityTests
    {
        [Fact]
        public void BreakCurve_SplitsAtCornersOnly()
        {
            var polyline = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 10, 0), new Point3d(20, 10, 0) });
            var pieces = CurveUtility.BreakCurve(polyline);
            Assert.Equal(3, pieces.Count);
            // The middle piece runs from (10,0) to (10,10), so its chord length is 10, checked to
            // 6 decimals.
            Assert.Equal(10, pieces[1].PointAtStart.DistanceTo(pieces[1].PointAtEnd), 6);

            var circle = CurveUtility.BreakCurve(new ArcCurve(new Circle(5)));
            // A circle has no corners, so it comes back as one piece that stays closed.
            Assert.Single(circle);
            Assert.True(circle[0].IsClosed);
        }

        [Fact]
        public void DivideCurveToPoints_KeepsThreeSegmentsAndClosesClosedRows()
        {
            var line = new LineCurve(new Point3d(0, 0, 0), new Point3d(10, 0, 0));
            var points = CurveUtility.DivideCurveToPointsByLength(line, 4);
            Assert.Equal(4, points.Count);
            // Four points on the 10-long line mean three equal segments, so the second point sits
            // at x = 10/3.
            Assert.Equal(10.0 / 3, points[1].X, 3);

            var circle = new ArcCurve(new Circle(5));
            var rows = CurveUtility.DivideCurveToPoints(new List<Curve> { line, circle }, new List<bool> { false, true }, 4);
            Assert.Equal(4, rows[0].Count);
            // The circle, flagged closed, gives 9 points here, with the last repeating the first
            // and every point on radius 5.
            Assert.Equal(9, rows[1].Count);
            Assert.Equal(rows[1][0], rows[1].Last());
            Assert.All(rows[1], p => Assert.Equal(5, p.DistanceTo(Point3d.Origin), 6));
        }

        [Fact]
        public void CreateCurveFromPoints_JoinsRowsIntoOneCurveThroughThePoints()
        {
            var first = new List<Point3d> { new Point3d(0, 0, 0), new Point3d(1, 1, 0), new Point3d(2, 0, 0) };
            var second = new List<Point3d> { new Point3d(2, 0, 0), new Point3d(3, -1, 0), new Point3d(4, 0, 0) };
            var curves = CurveUtility.CreateCurveFromPoints(new List<List<Point3d>> { first, second }, new List<bool> { false, false });

            // The two rows share the end point (2,0,0), so they join into a single curve.
            var curve = Assert.Single(curves);
            Assert.Equal(new Point3d(0, 0, 0), curve.PointAtStart);
            Assert.Equal(new Point3d(4, 0, 0), curve.PointAtEnd);
            foreach (var point in first.Concat(second))
            {
                var nurbs = curve.ToNurbsCurve();
                // Each input point must match some NURBS control point within 1e-9.
                Assert.Contains(Enumerable.Range(0, nurbs.Points.Count), i => nurbs.Points[i].Location.DistanceTo(point) < 1e-9);
            }
        }
    }
}

// Stand-in for three RhinoCommon Curve members that Rhino3dm lacks: GetLength, DivideByCount and
// CreateInterpolatedCurve, written as C# 14 extension members of Rhino3dm's Curve.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public static class CurveExtensions
    {
        private const int SamplesPerSpan = 64;

        /// <summary>
        /// Curve parameters with the arc length from the start up to each, sampled along every span.
        /// </summary>
        private static List<(double t, double s)> LengthTable(Curve curve)
        {
            var table = new List<(double t, double s)> { (curve.Domain.Min, 0.0) };
            var previous = curve.PointAt(curve.Domain.Min);
            double s = 0.0;
            for (int span = 0; span < curve.SpanCount; span++)
            {
                var domain = curve.SpanDomain(span);
                for (int i = 1; i <= SamplesPerSpan; i++)
                {
                    double t = domain.ParameterAt((double)i / SamplesPerSpan);
                    var point = curve.PointAt(t);
                    s += point.DistanceTo(previous);
                    previous = point;
                    table.Add((t, s));
                }
            }
            return table;
        }

        extension(Curve curve)
        {
            public double GetLength()
            {
                return LengthTable(curve).Last().s;
            }

            /// <summary>
            /// Parameters at equal arc length: count + 1 with both ends on an open curve, count on a
            /// closed one, whose end is its start; null when the curve can't be divided.
            /// </summary>
            public double[] DivideByCount(int count, bool includeEnds)
            {
                var table = LengthTable(curve);
                double length = table.Last().s;
                if (count < 1 || !(length > 0.0))
                {
                    return null;
                }

                int last = curve.IsClosed ? count - 1 : count;
                var ts = new List<double>();
                int j = 1;
                for (int k = 0; k <= last; k++)
                {
                    if (!includeEnds && (k == 0 || k == count))
                    {
                        continue;
                    }
                    double target = length * k / count;
                    while (j < table.Count - 1 && table[j].s < target)
                    {
                        j++;
                    }
                    var (t0, s0) = table[j - 1];
                    var (t1, s1) = table[j];
                    ts.Add(k == 0 ? t0 : k == count ? curve.Domain.Max : t0 + (t1 - t0) * (target - s0) / (s1 - s0));
                }
                return ts.ToArray();
            }

            /// <summary>
            /// A curve through every point, made of cubic spans (the degree that the plug-in asks for)
            /// with chord-length tangents. With a periodic knot style and the first point repeated at
            /// the end, it is closed and its tangent runs on smoothly across the seam.
            /// </summary>
            public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree, CurveKnotStyle knots)
            {
                var pts = new List<Point3d>();
                foreach (var point in points)
                {
                    if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(point) > 0.0)
                    {
                        pts.Add(point);
                    }
                }
                bool periodic = knots == CurveKnotStyle.UniformPeriodic || knots == CurveKnotStyle.ChordPeriodic || knots == CurveKnotStyle.ChordSquareRootPeriodic;
                if (periodic && pts.Count > 2 && pts[0].DistanceTo(pts[pts.Count - 1]) == 0.0)
                {
                    pts.RemoveAt(pts.Count - 1);
                }
                else
                {
                    periodic = false;
                }
                if (pts.Count < 2)
                {
                    return null;
                }

                int n = pts.Count;
                int spans = periodic ? n : n - 1;
                Point3d P(int i) => pts[(i + n) % n];
                double H(int i) => P(i).DistanceTo(P(i + 1));

                // Tangent per unit of chord length at each point, from its two neighbours.
                var tangents = new Vector3d[n];
                for (int i = 0; i < n; i++)
                {
                    if (!periodic && i == 0)
                        tangents[i] = (P(1) - P(0)) / H(0);
                    else if (!periodic && i == n - 1)
                        tangents[i] = (P(n - 1) - P(n - 2)) / H(n - 2);
                    else
                        tangents[i] = (P(i + 1) - P(i - 1)) / (H(i - 1) + H(i));
                }

                var nurbs = new NurbsCurve(3, false, 4, 3 * spans + 1);
                double t = 0.0;
                for (int i = 0; i < spans; i++)
                {
                    double h = H(i);
                    nurbs.Points.SetPoint(3 * i, P(i));
                    nurbs.Points.SetPoint(3 * i + 1, P(i) + tangents[i] * (h / 3.0));
                    nurbs.Points.SetPoint(3 * i + 2, P(i + 1) - tangents[(i + 1) % n] * (h / 3.0));
                    for (int k = 0; k < 3; k++)
                    {
                        nurbs.Knots[3 * i + k] = t;
                    }
                    t += h;
                }
                nurbs.Points.SetPoint(3 * spans, P(spans));
                for (int k = 0; k < 3; k++)
                {
                    nurbs.Knots[3 * spans + k] = t;
                }
                return nurbs;
            }
        }
    }
}

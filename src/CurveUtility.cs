/*
 * Turns curves into point sequences and back so they can be mapped through a native target. A
 * curve is split at its corners, which are tangent breaks beyond the document angle tolerance.
 * Each piece is sampled at roughly a given spacing, and closed pieces get their first point
 * repeated at the end. The points are sent through Utility.GetMappedPointsOnTarget, then degree-3
 * interpolated curves are rebuilt and joined per original curve. Periodic and closed flags are
 * recorded per piece and must stay index-aligned with the piece and point lists through every
 * stage; outer loops use Parallel.For over pre-sized lists, so output order follows input order.
 */
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ShapeMap
{
    /// <summary>
    /// Static helpers only; every method that reads a tolerance takes it from RhinoDoc.ActiveDoc,
    /// which must be open.
    /// </summary>
    public class CurveUtility
    {
        /// <summary>
        /// 按长度分割曲线
        /// </summary>
        /// <param name="curves">曲线列表</param>
        /// <param name="length">要分割的长度</param>
        /// <returns>点线列表</returns>
        internal static List<List<Point3d>> DivideCurves(List<Curve> curves, double length)
        {
            //构造
            var list = new List<List<Point3d>>(curves.Count);
            // Placeholders make every index exist so the parallel body can assign list[i]; the
            // List<T> indexer setter rejects an index at or past Count.
            for (int j = 0; j < curves.Count; j++)
            {
                list.Add(new List<Point3d>());
            }
            // Each iteration writes only its own slot i, which keeps the point lists in the same
            // order as the input curves.
            Parallel.For(0, curves.Count, i =>
            {
                var curve = curves[i];
                var pts = DivideCurveToPointsByLength(curve, length);
                list[i] = pts;
            });

            return list;
        }
        /// <summary>
        /// 按长度分割曲线
        /// </summary>
        /// <param name="curve">曲线</param>
        /// <param name="length">要分割的长度</param>
        /// <returns>点线列表</returns>
        internal static List<Point3d> DivideCurveToPointsByLength(Curve curve, double length)
        {
            //根据长度计算数量
            var count = Convert.ToInt32(curve.GetLength() / length);
            // Count is the total length divided by the spacing, rounded by Convert.ToInt32 (ties
            // go to the even number), then raised to at least 3. For example, length 25 with
            // spacing 10 gives 2.5, which rounds to 2 and is raised to 3, while length 100 gives
            // 10. A spacing of zero gives infinity, which Convert.ToInt32 rejects with
            // OverflowException.
            if (count < 3)
            {
                count = 3;
            }

            // With includeEnds true, an open curve yields count+1 parameters including both ends,
            // so 3 segments give 4 points. A closed curve yields count parameters without
            // repeating the seam, which is why closed pieces have their first point appended
            // later.
            var ts = curve.DivideByCount(count, true);
            // A null from DivideByCount becomes an empty point list, and CreateCurvesFromPoints
            // skips empty lists when rebuilding.
            if(ts == null) { return new List<Point3d>(); }

            var pts = new List<Point3d>();
            foreach (var t in ts)
            {
                pts.Add(curve.PointAt(t));
            }
            return pts;
        }

        /// <summary>
        /// Splits at the parameters from CurveDiscontinuityParas by trimming between each
        /// neighbouring pair; with a single parameter the curve itself is returned, not a copy.
        /// </summary>
        internal static List<Curve> BreakCurve2(Curve curve)
        {
            var ts = CurveDiscontinuityParas(curve);
            var list = new List<Curve>();

            // A single parameter means the curve has no corners: an open curve lists only its
            // start, and a smooth closed curve lists only its end. The curve is then one piece.
            if(ts.Count == 1)
            {
                list.Add(curve); return list;
            }

            for (int i = 0; i < ts.Count - 1; i++)
            {
                // Neighbouring parameters bound each piece, so n parameters give n-1 pieces. For a
                // closed curve whose seam is a corner, the list runs from start to end and the
                // pieces cover the whole loop.
                list.Add(curve.Trim(ts[i], ts[i + 1]));
            }
            return list;
        }

        /// <summary>
        /// 将曲线在顶点处打断，返回新的曲线；如果没有顶点，返回null
        /// </summary>
        /// <param name="curve"></param>
        /// <returns></returns>
        internal static List<Curve> BreakCurve(Curve curve)
        {
            var ts = CurveDiscontinuityParas(curve);
            if(ts.Count == 0) { return null; }

            var t0 = curve.Domain.Min;
            var t1 = curve.Domain.Max;
            // Only parameters inside the curve domain are passed to the split.
            ts.RemoveAll(d => d < t0 || d > t1);
            var segCrvs = ShatterCurve(curve, ts);

            // The split array is copied into a new list for callers that expect List<Curve>.
            return new List<Curve>(segCrvs);
        }

        public static Curve[] ShatterCurve(Curve crv, IEnumerable<double> ts)
        {
            // A null curve gives an empty array, and null parameters give a single duplicate of
            // the whole curve; in both cases no split is attempted.
            if (crv is null) return new Curve[0];
            else if (ts is null) return new Curve[] { crv.DuplicateCurve() };

            return crv.Split(ts);
        }


        /// <summary>
        /// 将多条曲线在顶点处打断，返回新的曲线
        /// </summary>
        /// <param name="curves"></param>
        /// <returns></returns>
        internal static List<List<Curve>> BreakCurves(List<Curve> curves)
        {
            // There is one entry per input curve, in input order, each holding exactly what
            // BreakCurve returned for that curve.
            var list = new List<List<Curve>>();
            foreach (var curve in curves)
            {
                var subCrvs = BreakCurve(curve);
                list.Add(subCrvs);
            }
            return list;
        }

        /// <summary>
        /// 计算曲线的顶点参数：开放曲线的起点、首尾切线不连续的闭合曲线的起点、切线方向突变的内部点，闭合曲线另加终点
        /// </summary>
        /// <param name="curve"></param>
        /// <returns></returns>
        internal static List<double> CurveDiscontinuityParas(Curve curve)
        {
            // Corner parameters in increasing order; an open curve always starts with its start
            // parameter, and a closed curve always ends with its end parameter.
            //角度容差
            var angleTolerance = RhinoDoc.ActiveDoc.ModelAngleToleranceRadians;
            //曲线定义域
            var start = curve.Domain.Min;
            var end = curve.Domain.Max;
            double ct = start;
            // Corners are collected in increasing parameter order because the search below only
            // moves forward from start.
            var cornerParas = new List<double>();
            //首位顶点处理方式不同
            if (curve.IsClosed)
            {
                Vector3d startV = curve.TangentAt(start);
                Vector3d endV = curve.TangentAt(end);
                // IsParallelTo returns 1 only for vectors pointing the same way within tolerance.
                // Both a real angle and a reversed tangent (-1) therefore mark the seam as a
                // corner.
                if (startV.IsParallelTo(endV, angleTolerance) != 1)
                {
                    cornerParas.Add(start);
                }
            }
            else
            {
                // An open curve always lists its start first, so trimming between neighbouring
                // parameters begins at the curve start.
                cornerParas.Add(start);
            }
            //寻找内部顶点
            while (curve.GetNextDiscontinuity(Continuity.C1_continuous, start, end, out ct) && Math.Abs(end - ct) >= 4.9407e-320)
            {
                // Moving start to ct makes the next GetNextDiscontinuity call search beyond this
                // break. The loop ends when no C1 break remains or the break found lies at end, so
                // end is added only by the closed-curve step below.
                start = ct;
                // Index 1 of DerivativeAt is the first derivative, evaluated from just below ct
                // and, on the next line, from just above.
                Vector3d tan1 = curve.DerivativeAt(ct, 1, CurveEvaluationSide.Below)[1];
                Vector3d tan2 = curve.DerivativeAt(ct, 1, CurveEvaluationSide.Above)[1];
                // C1 breaks whose one-sided tangents still point the same way within tolerance are
                // not kept as corners.
                if (tan1.IsParallelTo(tan2, angleTolerance) != 1)
                {
                    //不连续但不存在角度变化的点不添加
                    cornerParas.Add(ct);
                }
            }
            //添加闭合曲线终点
            if (curve.IsClosed)
            {
                // Adding end lets the last piece of a closed curve run from its final corner back
                // to the seam.
                cornerParas.Add(end);
            }

            return cornerParas;
        }

        /// <summary>
        /// 获取图形的周期性状态和闭合状态
        /// </summary>
        /// <param name="curveSubCurves"></param>
        /// <param name="periodicStatus"></param>
        /// <param name="closedStatus"></param>
        internal static void CurvePeriodicity(List<Curve> curveSubCurves, out List<bool> periodicStatus, out List<bool> closedStatus)
        {
            // Both output lists run parallel to the input: entry k holds IsPeriodic and IsClosed
            // of piece k.
            periodicStatus = new List<bool>();
            closedStatus = new List<bool>();
            foreach (var subCurve in curveSubCurves)
            {
                periodicStatus.Add(subCurve.IsPeriodic);
                closedStatus.Add(subCurve.IsClosed);
            }
        }

        /// <summary>
        /// 获取图形的周期性状态和闭合状态
        /// </summary>
        /// <param name="curvesSubCurves"></param>
        /// <param name="periodicStatus"></param>
        /// <param name="closedStatus"></param>
        internal static void CurvesSubCurvesPeriodicity(List<List<Curve>> curvesSubCurves, out List<List<bool>> periodicStatus, out List<List<bool>> closedStatus)
        {
            periodicStatus = new List<List<bool>>();
            closedStatus = new List<List<bool>>();
            // The nested lists mirror the curve-then-piece shape of the input, so flags can be
            // looked up by the same [i][j] indices as the point lists.
            foreach (var curve in curvesSubCurves)
            {
                CurvePeriodicity(curve, out var subPeriodicStatus, out var subClosedStatus);
                periodicStatus.Add(subPeriodicStatus);
                closedStatus.Add(subClosedStatus);
            }
        }

        /// <summary>
        /// 分割曲线成点
        /// </summary>
        /// <param name="curvesSubCurvesList"></param>
        /// <param name="curvesSubCurvesClosedStatus"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        internal static List<List<List<Point3d>>> DivideCurvesToPoints(List<List<Curve>> curvesSubCurvesList, List<List<bool>> curvesSubCurvesClosedStatus, double length)
        {
            //构造
            var curvesSubCurvesPoints = new List<List<List<Point3d>>>(curvesSubCurvesList.Count);
            // Pre-filled slots let each parallel iteration assign curvesSubCurvesPoints[i] for its
            // own curve.
            for (int j = 0; j < curvesSubCurvesList.Count; j++)
            {
                curvesSubCurvesPoints.Add(new List<List<Point3d>>());
            }
            Parallel.For(0, curvesSubCurvesList.Count, i =>
            {
                var subCurves = curvesSubCurvesList[i];
                // Each curve's pieces are divided by DivideCurves, which runs its own Parallel.For
                // over those pieces.
                var pts = DivideCurves(subCurves, length);
                curvesSubCurvesPoints[i] = pts;
                for (int j = 0; j < subCurves.Count; j++)
                {
                    //曲线如果闭合，点序列首尾相连
                    if (curvesSubCurvesClosedStatus[i][j])
                    {
                        // Appending the first point closes the sequence, so a closed piece divided
                        // into 3 segments ends with 4 points. The closed flags must be aligned
                        // with subCurves by index, and the point list must not be empty.
                        pts[j].Add(pts[j][0]);
                    }
                }
            });

            return curvesSubCurvesPoints;
        }


        /// <summary>
        /// 分割曲线成点
        /// </summary>
        /// <param name="subCurvesList"></param>
        /// <param name="subCurvesClosedStatus"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        internal static List<List<Point3d>> DivideCurveToPoints(List<Curve> subCurvesList, List<bool> subCurvesClosedStatus, double length)
        {

            // This is the single-curve form of DivideCurvesToPoints, with the same closing step
            // applied to each piece.
            var curvesSubCurvesPoints = DivideCurves(subCurvesList, length);

            for (int j = 0; j < subCurvesList.Count; j++)
            {
                //曲线如果闭合，点序列首尾相连
                if (subCurvesClosedStatus[j])
                {
                    // The first point is repeated so the interpolated curve returns to its start.
                    curvesSubCurvesPoints[j].Add(curvesSubCurvesPoints[j][0]);
                }
            }


            return curvesSubCurvesPoints;
        }


        /// <summary>
        /// 将点线投射到曲面生成映射点线
        /// </summary>
        /// <param name="curvesSubCurvesPoints"></param>
        /// <param name="guid"></param>
        /// <param name="pull"></param>
        /// <param name="from3dTo2d"></param>
        /// <returns></returns>
        internal static List<List<List<Point3d>>> MapPointsOnCurvesToTarget(List<List<List<Point3d>>> curvesSubCurvesPoints, string guid, bool pull, bool from3dTo2d)
        {
            // The list is pre-sized and filled with empty entries so the parallel body below can
            // assign by index.
            var curvesSubCurvesPointsOn3d = new List<List<List<Point3d>>>(curvesSubCurvesPoints.Count);

            for (int j = 0; j < curvesSubCurvesPoints.Count; j++)
            {
                curvesSubCurvesPointsOn3d.Add(new List<List<Point3d>>());
            }
            Parallel.For(0, curvesSubCurvesPoints.Count, i =>
            {
                var curvePoints = curvesSubCurvesPoints[i];
                var subCrvPointsOn3d = new List<List<Point3d>>();
                foreach (var subCrvPoints in curvePoints)
                {
                    //获取新的点阵列，并检查每条曲线是否有效
                    Utility.GetMappedPointsOnTarget(guid, subCrvPoints.ToArray(), out var pts, out _, pull, from3dTo2d);
                    //添加曲线转换后的点序列
                    subCrvPointsOn3d.Add(new List<Point3d>(pts));
                }
                // The success code from GetMappedPointsOnTarget is not read here; the mapped
                // points are stored as returned, one list per piece in piece order.
                curvesSubCurvesPointsOn3d[i] = subCrvPointsOn3d;
            });

            return curvesSubCurvesPointsOn3d;
        }

        /// <summary>
        /// 将点阵投射到曲面生成映射点线
        /// </summary>
        /// <param name="subCurvesPoints"></param>
        /// <param name="guid"></param>
        /// <param name="pull"></param>
        /// <param name="from3dTo2d"></param>
        /// <returns></returns>
        internal static List<List<Point3d>> MapPointsOnCurveToTarget(List<List<Point3d>> subCurvesPoints, string guid, bool pull, bool from3dTo2d)
        {
            // This is the sequential single-curve counterpart of MapPointsOnCurvesToTarget,
            // producing one mapped list per piece.
            var subCurvesPointsOn3d = new List<List<Point3d>>();
            foreach (var subCrvPoints in subCurvesPoints)
            {
                //获取新的点阵列，并检查每条曲线是否有效
                Utility.GetMappedPointsOnTarget(guid, subCrvPoints.ToArray(), out var pts, out _, pull, from3dTo2d);
                //添加曲线转换后的点序列
                subCurvesPointsOn3d.Add(new List<Point3d>(pts));
            }

            return subCurvesPointsOn3d;
        }

        /// <summary>
        /// 使用点阵创建曲线
        /// </summary>
        /// <param name="curvesSubCurvesPointsOn3d"></param>
        /// <param name="curvesSubCurvesPeriodicStatus"></param>
        /// <returns></returns>
        internal static List<Curve> CreateCurvesFromPoints(List<List<List<Point3d>>> curvesSubCurvesPointsOn3d, List<List<bool>> curvesSubCurvesPeriodicStatus)
        {
            var curvesSubCurvesOn3d = new List<List<Curve>>();

            for (int j = 0; j < curvesSubCurvesPointsOn3d.Count; j++)
            {
                curvesSubCurvesOn3d.Add(new List<Curve>());
            }
            // Each curve's pieces are rebuilt in their own iteration and stored in slot i, keeping
            // curve order for the joining step.
            Parallel.For(0, curvesSubCurvesPointsOn3d.Count, i =>
            {
                //生成曲线
                var curvePoints = curvesSubCurvesPointsOn3d[i];
                var curveCrvs = new List<Curve>();
                for (int j = 0; j < curvePoints.Count; j++)
                {
                    var subCrvPointsOn3d = curvePoints[j];
                    // Empty point lists produce no curve. Index j still reads the periodic flag of
                    // the same piece because the flags list is not shortened.
                    if(subCrvPointsOn3d.Count == 0) { continue; }
                    //生成曲线
                    var crvStyle = CurveKnotStyle.Chord;
                    //曲线状态
                    if (curvesSubCurvesPeriodicStatus[i][j])
                    {
                        // Periodic pieces use ChordPeriodic so the interpolated curve closes
                        // smoothly at the seam; other pieces use Chord parameter spacing.
                        crvStyle = CurveKnotStyle.ChordPeriodic;
                    }
                    // This interpolates a degree-3 curve through every point of the piece in
                    // order.
                    var subCurveOn3d = Curve.CreateInterpolatedCurve(subCrvPointsOn3d, 3, crvStyle);
                    curveCrvs.Add(subCurveOn3d);
                }
                curvesSubCurvesOn3d[i] = curveCrvs;
            });

            //曲线连接成一条
            var re = new List<Curve>();
            foreach (var curveCrvs in curvesSubCurvesOn3d)
            {
                // The pieces of each original curve join within the model absolute tolerance,
                // without preserving direction. The results are flattened, so the returned count
                // need not equal the number of input curves.
                var crvs = Curve.JoinCurves(curveCrvs, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, false);
                re.AddRange(crvs);
            }
            return re;
        }

        /// <summary>
        /// 使用点阵创建曲线，需要针对不连续的地方打断
        /// </summary>
        /// <param name="subCurvesPointsListOn3d"></param>
        /// <param name="subCurvesPeriodicStatus"></param>
        /// <returns></returns>
        internal static Curve[] CreateCurveFromPoints(List<List<Point3d>> subCurvesPointsListOn3d, List<bool> subCurvesPeriodicStatus)
        {
            var re = new List<Curve>();
            //曲线
            for (int j = 0; j < subCurvesPointsListOn3d.Count; j++)
            {
                var subCrvPointsOn3d = subCurvesPointsListOn3d[j];
                // An exception while building one piece skips only that piece, and the remaining
                // pieces are still built and joined.
                try
                {
                    //空数组不做处理
                    if (subCrvPointsOn3d.Count == 0) { continue; }
                    //生成曲线
                    var crvStyle = CurveKnotStyle.Chord;
                    //曲线状态
                    if (subCurvesPeriodicStatus[j])
                    {
                        crvStyle = CurveKnotStyle.ChordPeriodic;
                    }
                    var subCurveOn3d = Curve.CreateInterpolatedCurve(subCrvPointsOn3d, 3, crvStyle);
                    re.Add(subCurveOn3d);
                }
                catch (Exception)
                {
                }


            }
            // All surviving pieces are joined within the model absolute tolerance, without
            // preserving direction.
            return Curve.JoinCurves(re, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, false);
        }
    }
}

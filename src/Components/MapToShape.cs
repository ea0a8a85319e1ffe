/*
 * Grasshopper component that maps a flat point or curve onto the 3D shape behind a MapData item.
 * It can optionally pull the result onto the shape and then also returns the surface normal for
 * points. Tree validation, pre-solve task queuing, the inline fallback and output clearing follow
 * the same flow as MapToBorder, with a Pull input added and the direction set from 2D to 3D. The
 * static Compute entry point is also called by MapToBorder: it checks its inputs, unwraps or casts
 * the geometry, and passes it to ComputePoint or ComputeCurve. Those two call PointUtility and
 * CurveUtility with the MapData id and return a MapSolveResults holding geometry, normal and error
 * flags.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ShapeMap.Components;

public class MapToShape : GH_TaskCapableComponent<MapSolveResults>
{
    internal static Guid StaticId = new("{BBFF7BBB-49AF-4D93-BC92-A34E165DC956}");

    public MapToShape()
      : base("MapToShape", "MapToShape", "Mapping pattern to 3D surface", "ZenteNix", "ShapeMap")
    {
        UuidList = new List<Guid>();
    }
    public override Guid ComponentGuid => StaticId;

    /// <summary>
    /// Within this class it is only cleared: on the first iteration of a solution and when input
    /// validation fails.
    /// </summary>
    internal List<Guid> UuidList { get; set; }

    /// <summary>
    /// Specifies the Plugin Category of the component in the UI
    /// </summary>
    public override GH_Exposure Exposure => GH_Exposure.secondary;
    /// <summary>
    /// Set in BeforeSolveInstance for the whole input tree and read by every SolveInstance call and
    /// by AfterSolveInstance in the same solution.
    /// </summary>
    private bool IsInvalidDataPath { get; set; }
    private bool IsInvalidData { get; set; }

    protected override System.Drawing.Bitmap Icon => Properties.Resources.toshape;

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddGenericParameter("MapData", "MapData", "Map data.", GH_ParamAccess.item);
        pManager.AddGeometryParameter("Geometry", "Geometry", "Points or curves on 2D shape.", GH_ParamAccess.item);
        pManager.AddNumberParameter("Length", "Length", "Sampling length on curve.", GH_ParamAccess.item, 1);
        // Pull defaults to false; only when it is true can a point result carry a normal.
        pManager.AddBooleanParameter("Pull", "Pull", "Pull to shape", GH_ParamAccess.item, false);

        pManager[2].Optional = true;
        pManager[3].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddGeometryParameter("Geometry", "Geometry", "Points or curves on 3D target.", GH_ParamAccess.item);
        pManager.AddVectorParameter("Normal", "Normal", "Normal of points on shape.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // The pre-solve lambda captures this local after port 3 has been read into it.
        var pull = false;

        if (IsInvalidData || IsInvalidDataPath)
        {
            if (IsInvalidData)
            {
                UuidList.Clear();
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Make sure that each MapData is in a separate branch.");
            }

            if (IsInvalidDataPath)
            {
                UuidList.Clear();
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"The number of branches in the Geometry port is not the same as MapData port, so it cannot be calculated.");
            }

            return;
        }

        // 预计算/缓存
        if (InPreSolve)
        {
            // Pre-solve pass: the inputs are read and the computation is queued with the cancel
            // token, and GetSolveResults returns the results in order during the next pass.
            UuidList.Clear();
            MapData mapData = null;
            object geoObject = null;
            var length = 1d;

            DA.GetData(0, ref mapData);
            DA.GetData(1, ref geoObject);
            DA.GetData(2, ref length);
            DA.GetData(3, ref pull);

            // from3dTo2d is false here, so the geometry travels from the flat side onto the 3D
            // shape.
            var task = Task.Run(() => Compute(mapData, geoObject, length, pull, false), CancelToken);
            TaskList.Add(task);
            return;
        }

        // If no queued task exists for this iteration, for example when running without
        // multithreading, the same computation runs inline.
        if (!GetSolveResults(DA, out var res))
        {
            // RunCount is 1 only on the first iteration, which makes this a once-per-solution
            // reset.
            if (RunCount <= 1) UuidList.Clear();
            MapData mapData = null;
            object geoObject = null;
            double length = 1;
            DA.GetData(0, ref mapData);
            DA.GetData(1, ref geoObject);
            DA.GetData(2, ref length);
            DA.GetData(3, ref pull);
            res = Compute(mapData, geoObject, length, pull, false);
        }

        if (res != null)
        {
            // Flags are independent, so one result can raise several warnings while its geometry
            // is still written.
            if (res.IsInvalidData)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"MapData port contains other data that cannot be processed.");
            }

            if (res.IsInvalidGeo)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"There are geometries other than curves and points in the list, which have been ignored.");
            }

            if (res.IsError)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"One or more geometries failed to map to the target.");
            }

            DA.SetData(0, res.Geometry);
            // Normal is only assigned by ComputePoint when pull is on, so curves and unpulled
            // points output whatever MapSolveResults holds by default.
            DA.SetData(1, res.Normal);
        }
        else
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"One or more geometries failed to map to the target.");
            DA.SetData(0, null);
            DA.SetData(1, null);
        }
    }

    protected override void BeforeSolveInstance()
    {
        base.BeforeSolveInstance();

        IsInvalidDataPath = false;
        IsInvalidData = false;

        // 获取输入端口MapData，Geometry的数据的Path，检查如果MapData分支超过1个就给出警告，并全部输出NULL
        if (Params.Input[0].VolatileData.PathCount != Params.Input[1].VolatileData.PathCount)
        {
            // MapData and Geometry must have the same number of branches, or the items cannot be
            // paired; for example, 1 against 4 fails.
            IsInvalidDataPath = true;
        }

        // The scan only runs when more than one MapData item exists in total, and it stops at the
        // first branch holding two or more items.
        if (Params.Input[0].VolatileDataCount > 1)
        {
            foreach (var path in Params.Input[0].VolatileData.Paths)
            {
                var list = Params.Input[0].VolatileData.get_Branch(path);
                if (list.Count > 1)
                {
                    IsInvalidData = true;
                    return;
                }
            }
        }
    }

    protected override void AfterSolveInstance()
    {
        base.AfterSolveInstance();


        if (IsInvalidData || IsInvalidDataPath)
        {
            // Both outputs are cleared, so no stale geometry or normals survive an invalid
            // solution.
            Params.Output[0].ClearData();
            Params.Output[1].ClearData();
        }
    }


    /// <summary>
    /// Checks run in order. Missing MapData gives IsInvalidData, and missing geometry gives
    /// IsInvalidGeo, each returning an otherwise empty result. Wrapped Grasshopper curves and
    /// points are unwrapped directly. Anything else is offered to a curve cast first and a point
    /// cast second, so input convertible to both becomes a curve. Input that converts to neither
    /// ends with IsInvalidGeo.
    /// </summary>
    internal static MapSolveResults Compute(MapData mapData, object geo, double length, bool pull, bool from3dTo2d)
    {
        var res = new MapSolveResults();

        if (mapData == null)
        {
            res.IsInvalidData = true;
            return res;
        }

        if (geo == null)
        {
            res.IsInvalidGeo = true;
            return res;
        }

        if (geo is GH_Curve ghCurve)
        {
            return ComputeCurve(mapData, ghCurve.Value, length, pull, from3dTo2d);
        }

        if (geo is GH_Point ghPoint)
        {
            return ComputePoint(mapData, ghPoint.Value, length, pull, from3dTo2d);
        }

        var tCurve = new GH_Curve();
        if (tCurve.CastFrom(geo))
        {
            return ComputeCurve(mapData, tCurve.Value, length, pull, from3dTo2d);
        }

        var tPoint = new GH_Point();
        if (tPoint.CastFrom(geo))
        {
            return ComputePoint(mapData, tPoint.Value, length, pull, from3dTo2d);
        }

        res.IsInvalidGeo = true;
        return res;
    }

    /// <summary>
    /// Maps one point through PointUtility, using mapData.Id to select the target. A failed call
    /// returns with IsError and no geometry. An invalid mapped point is still stored as the result
    /// geometry, but it is flagged. Normals are only handled when pull is true.
    /// </summary>
    internal static MapSolveResults ComputePoint(MapData mapData, Point3d point, double length, bool pull, bool from3dTo2d)
    {
        var res = new MapSolveResults();
        if (mapData == null)
        {
            res.IsInvalidData = true;
            return res;
        }

        if (!point.IsValid)
        {
            res.IsInvalidGeo = true;
            return res;
        }

        var mapped = PointUtility.MapPointToTarget(point, out var mappedPoint, out var normal, mapData.Id, pull, from3dTo2d);
        if (!mapped)
        {
            res.IsError = true;
            return res;
        }

        if (!mappedPoint.IsValid)
        {
            res.IsError = true;
        }

        res.Geometry = mappedPoint;
        if (pull)
        {
            // An invalid normal flags IsError. The normal is stored whenever it differs from
            // Vector3d.Unset, so an invalid but set normal is stored yet still flagged.
            if (!normal.IsValid) res.IsError = true;

            if (normal != Vector3d.Unset)
            {
                res.Normal = normal;
            }
            else
            {
                res.IsError = true;
            }
        }

        return res;
    }

    /// <summary>
    /// The curve is split into pieces, and the periodic and closed state of each piece is recorded.
    /// Each piece is sampled into points spaced by length, and those points are mapped using
    /// mapData.Id. Curves are then rebuilt from the mapped points using the periodic flags.
    /// </summary>
    private static MapSolveResults ComputeCurve(MapData mapData, Curve curve, double length, bool pull, bool from3dTo2d)
    {
        var res = new MapSolveResults();
        if (mapData == null)
        {
            res.IsInvalidData = true;
            return res;
        }

        var curveList = CurveUtility.BreakCurve(curve);
        CurveUtility.CurvePeriodicity(curveList, out var isPeriodicList, out var isClosedList);

        // 把曲线打成断点
        var ptList = CurveUtility.DivideCurveToPoints(curveList, isClosedList, length);

        // 映射到目标上
        var mappedPtList =
            CurveUtility.MapPointsOnCurveToTarget(ptList, mapData.Id, pull, from3dTo2d);

        // 生成结果曲线
        var mappedCurves = CurveUtility.CreateCurveFromPoints(mappedPtList, isPeriodicList);

        // Only the first rebuilt curve becomes the result geometry; a null or empty set counts as
        // a mapping error.
        if (mappedCurves != null && mappedCurves.Length > 0)
        {
            res.Geometry = mappedCurves[0];
        }
        else
        {
            res.IsError = true;
        }

        return res;
    }
}

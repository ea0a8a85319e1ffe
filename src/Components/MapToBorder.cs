/*
 * Grasshopper component that maps a point or curve lying on a 3D shape back onto the flat target
 * described by a MapData item, and outputs the mapped geometry. BeforeSolveInstance checks the
 * shape of the input trees once per solution and sets two flags. While either flag is set,
 * SolveInstance reports the error and does no work, and AfterSolveInstance wipes the output
 * afterwards. Valid iterations call the shared MapToShape.Compute with pull off and the 3D-to-2D
 * direction on. In the pre-solve pass this runs as a background task, and otherwise it runs
 * inline.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ShapeMap.Components;

public class MapToBorder : GH_TaskCapableComponent<MapSolveResults>
{
    /// <summary>
    /// Fixed identity returned by ComponentGuid, which Grasshopper uses to recognise this component
    /// in saved definitions, so it must stay constant.
    /// </summary>
    internal static Guid StaticId = new("{BA430A5C-7BF5-44EB-8229-FDE01DDB3E70}");

    public MapToBorder()
      : base("MapToBorder", "MapToBorder", "Mapping Lines or points on 3D surfaces to plane for positioning.", "ZenteNix", "ShapeMap")
    {
        UuidList = new List<Guid>();
    }
    public override Guid ComponentGuid => StaticId;

    /// <summary>
    /// Within this class it is only cleared: on the first iteration of a solution and whenever
    /// input validation fails.
    /// </summary>
    internal List<Guid> UuidList { get; set; }
    /// <summary>
    /// Both flags are reset and set in BeforeSolveInstance, so they describe the whole input tree
    /// and hold for every iteration of the current solution.
    /// </summary>
    private bool IsInvalidDataPath { get; set; }
    private bool IsInvalidData { get; set; }

    protected override System.Drawing.Bitmap Icon => Properties.Resources.toplane;

    /// <summary>
    /// Specifies the Plugin Category of the component in the UI
    /// </summary>
    public override GH_Exposure Exposure => GH_Exposure.secondary;
    /// <summary>
    /// Registers all the input parameters for this component.
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddGenericParameter("MapData", "MapData", "Map data.", GH_ParamAccess.item);
        pManager.AddGeometryParameter("Geometry", "Geometry", "Points or curves on 3D shape.", GH_ParamAccess.item);
        // The default of 1 is used when the optional port is empty; it is the spacing handed to
        // curve division.
        pManager.AddNumberParameter("Length", "Length", "Sampling length on curve.", GH_ParamAccess.item, 1);

        pManager[2].Optional = true;
    }

    /// <summary>
    /// Registers all the output parameters for this component.
    /// </summary>
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddGeometryParameter("Geometry", "Geometry", "Points or curves on 2D target.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // Tree-level validation failed, so the reason is reported and nothing is computed;
        // AfterSolveInstance then clears whatever output exists.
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
            // This is the pre-solve pass of the task-capable component: inputs are read and the
            // computation is queued with the cancel token, and GetSolveResults hands the results
            // back in order during the next pass.
            UuidList.Clear();
            MapData mapData = null;
            object geoObject = null;
            var length = 1d;

            DA.GetData(0, ref mapData);
            DA.GetData(1, ref geoObject);
            DA.GetData(2, ref length);

            // With pull false and from3dTo2d true, points go to the flat target and ComputePoint
            // never assigns a normal.
            var task = Task.Run(() => MapToShape.Compute(mapData, geoObject, length, false, true), CancelToken);
            TaskList.Add(task);

            return;
        }

        // GetSolveResults fails when no task was queued for this iteration, for example when the
        // component runs without multithreading, so the same computation is done inline.
        if (!GetSolveResults(DA, out var res))
        {
            // RunCount is 1 on the first iteration, so the list is reset once per solution rather
            // than once per item.
            if (RunCount <= 1) UuidList.Clear();
            MapData mapData = null;
            object geoObject = null;
            double length = 1;
            DA.GetData(0, ref mapData);
            DA.GetData(1, ref geoObject);
            DA.GetData(2, ref length);
            res = MapToShape.Compute(mapData, geoObject, length, false, true);
        }

        // A result can carry several flags at once, and each one adds its own warning; the
        // geometry is still written, even when the computation stopped early and left it empty.
        if (res != null)
        {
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
        }
        else
        {
            // A null result is reported as a mapping failure and a null item is written for this
            // iteration.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"One or more geometries failed to map to the target.");
            DA.SetData(0, null);
        }
    }

    protected override void BeforeSolveInstance()
    {
        base.BeforeSolveInstance();

        // Both flags are cleared first, so a tree that was invalid in the previous solution does
        // not block a corrected one.
        IsInvalidDataPath = false;
        IsInvalidData = false;

        // 获取输入端口MapData，Geometry的数据的Path，检查如果MapData分支超过1个就给出警告，并全部输出NULL
        if (Params.Input[0].VolatileData.PathCount != Params.Input[1].VolatileData.PathCount)
        {
            // Differing branch counts between MapData and Geometry, say 2 against 3, mean the
            // items cannot be paired branch by branch.
            IsInvalidDataPath = true;
        }

        // Branches are only scanned when more than one MapData item exists in total. A single
        // branch holding two items, such as {0} with two entries, sets IsInvalidData and ends the
        // scan.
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
            // Removes anything written during the invalid solution, so downstream components
            // receive no stale geometry.
            Params.Output[0].ClearData();
        }
    }
}

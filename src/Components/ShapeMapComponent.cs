/*
 * Grasshopper component that turns a SolveData item and two lines into a MapData item plus the
 * flat border curves of the shape, which the mapping components consume. Before each solution it
 * registers the active document with ShapeMapInfo. It also checks that the SolveData, Line0 and
 * Line1 trees have matching branch counts and per-branch item counts. A mismatch sets
 * IsInvalidInput, which makes SolveInstance report one error and stop, and makes
 * AfterSolveInstance clear both outputs. Valid iterations call Utility.GetShapeMapBorder2Lines
 * with the solve id, record the returned id in UuidList and output it wrapped in MapData.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Collections;
using System.Collections.Generic;

namespace ShapeMap.Components;

public class ShapeMapComponent : GH_Component
{
    internal static Guid StaticId = new("{84FDCA91-EB98-41B3-9C92-C774FA699AFC}");

    /// <summary>
    /// Initializes a new instance of the ShapeMapComponent class.
    /// </summary>
    public ShapeMapComponent()
      : base("ShapeMap", "ShapeMap", "ShapeMap",
        "ZenteNix", "ShapeMap")
    {
        UuidList = new List<Guid>();
    }

    public override Guid ComponentGuid => StaticId;

    /// <summary>
    /// Specifies the Plugin Category of the component in the UI
    /// </summary>
    public override GH_Exposure Exposure => GH_Exposure.primary;

    /// <summary>
    /// Collects one Guid per successful iteration, parsed from the id string returned by Utility,
    /// and is reset on the first iteration of each solution.
    /// </summary>
    internal List<Guid> UuidList { get; set; }

    protected override System.Drawing.Bitmap Icon => Properties.Resources.m5;

    /// <summary>
    /// Registers all the input parameters for this component.
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager input)
    {
        input.AddGenericParameter("SolveData", "SolveData", "SolveData.", GH_ParamAccess.item);
        input.AddLineParameter("Line0", "Line0", "Basic line on shape.", GH_ParamAccess.item);
        input.AddLineParameter("Line1", "Line1", "Target line for position.", GH_ParamAccess.item);
        input.AddBooleanParameter("Area", "Area", "keep area.", GH_ParamAccess.item, false);

        input[3].Optional = true;
    }

    /// <summary>
    /// Registers all the output parameters for this component.
    /// </summary>
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddGenericParameter("MapData", "MapData", "Map data.", GH_ParamAccess.list);
        pManager.AddCurveParameter("Border", "Border", "Flat border of shape.", GH_ParamAccess.list);
    }

    /// <summary>
    /// Set when the SolveData read leaves a null value. Every later iteration of the same solution
    /// then returns at once, until the first-iteration reset clears the flag.
    /// </summary>
    private bool _existInvalidData;

    /// <summary>
    /// This is the method that actually does the work.
    /// </summary>
    /// <param name="DA">
    /// The DA object is used to retrieve from inputs and store in outputs.
    /// </param>
    protected override void SolveInstance(IGH_DataAccess DA)
    {
        if (IsInvalidInput)
        {
            // The error and reset happen only on the first iteration, so the message appears once
            // per solution.
            if (RunCount <= 1)
            {
                UuidList.Clear();
                _existInvalidData = false;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Make sure that the data structures of input ports SolveData, Line0, and Line1 are exactly the same. Otherwise, the component will not work.");
            }
            return;
        }

        if (RunCount <= 1)
        {
            UuidList.Clear();
            _existInvalidData = false;
        }

        if (_existInvalidData)
        {
            return;
        }

        SolveData data = null;
        var line0 = Line.Unset;
        var line1 = Line.Unset;
        var areaBool = false;

        // An empty SolveData item writes null lists and returns without any message.
        if (!DA.GetData(0, ref data))
        {
            DA.SetDataList(0, null);
            DA.SetDataList(1, null);
            return;
        }

        if (!DA.GetData(1, ref line0))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Error retrieving line0.");
            return;
        }

        if (!DA.GetData(2, ref line1))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Error retrieving line1.");
            return;
        }

        // Port 3 is optional, so a failed read only warns and falls back to false.
        if (!DA.GetData(3, ref areaBool))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Error retrieving bool value.");
            areaBool = false;
        }

        string dataId;
        // A read that succeeded but left data null is reported as the wrong input type, and the
        // flag set below makes the rest of the solution skip.
        if (data != null)
        {
            dataId = data.Id;
        }
        else
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "The input data must be SolveData.");
            _existInvalidData = true;
            DA.SetDataList(0, null);
            DA.SetDataList(1, null);
            return;
        }

        if (dataId == "")
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Error retrieving input SolveData.");
            DA.SetDataList(0, null);
            DA.SetDataList(1, null);
            return;
        }

        // Returns the new map id as a string and, through borderTarget, the flat border curves.
        var result =
          Utility.GetShapeMapBorder2Lines(dataId, line0, line1, areaBool, out var borderTarget);

        // result is tested first, so borderTarget is only inspected once an id came back; having
        // no border curves also counts as failure.
        if (result == null || borderTarget.Length == 0)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "An error occurred.");
            DA.SetDataList(0, null);
            DA.SetDataList(1, null);
            return;
        }

        // The id must be in Guid text format, because the Guid constructor throws on anything
        // else.
        UuidList.Add(new Guid(result));

        var outputList = new List<object>();

        // The MapData output is a one-item list that wraps the same id string.
        outputList.Add(new MapData(result));

        DA.SetDataList(0, outputList);
        DA.SetDataList(1, borderTarget);
    }

    private bool IsInvalidInput { get; set; }

    protected override void BeforeSolveInstance()
    {
        base.BeforeSolveInstance();

        IsInvalidInput = false;
        var ghDoc = Instances.ActiveDocument;
        ShapeMapInfo.AddDocumentToHandledDocList(ghDoc);

        var pathCount = -1; //、<--设置一个参数统一计算数据流数量
        IList<IList> match = null;

        // 在输入开窗的时候就做一个确认数据匹配的检查

        // 取到三个输入端口数据分支数量和分支的数据结构
        var length = base.Params.Input.Count - 1;
        // Normally ports 0 to 2 are compared. Port 3 joins only when Area holds more than one
        // item, so a single Area value does not have to match the other trees.
        if (base.Params.Input[3].VolatileDataCount > 1) length = base.Params.Input.Count;
        for (var i = 0; i < length; i++)
        {
            var param = base.Params.Input[i];

            var paramPathCount = param.VolatileData.PathCount;
            // The first port fixes the reference branch count; SolveData with 3 branches and Line1
            // with 2, for instance, marks the input invalid.
            if (pathCount < 0)
            {
                pathCount = paramPathCount;
            }

            if (pathCount != paramPathCount)
            {
                IsInvalidInput = true;
                return;
            }

            // StructureProxy gives the item count of each branch, and later ports must match the
            // first port branch by branch. For example, SolveData {0} with 2 items against Line0
            // {0} with 1 item fails. An index outside the reference list is caught and treated as
            // a mismatch.
            var structure = param.VolatileData.StructureProxy;
            if (match == null) match = structure;
            else
            {
                for (var l = 0; l < structure.Count; l++)
                    try
                    {
                        if (match[l].Count != structure[l].Count)
                        {
                            IsInvalidInput = true;
                            return;
                        }
                    }
                    catch (Exception)
                    {
                        IsInvalidInput = true;
                        return;
                    }
            }
        }
    }

    protected override void AfterSolveInstance()
    {
        base.AfterSolveInstance();

        //如果检查数据结构不一致就清理掉旧的输出数据
        if (IsInvalidInput)
        {
            // Both outputs are cleared, so results from an earlier valid solution do not linger
            // after the input trees stop matching.
            base.Params.Output[0].ClearData();
            base.Params.Output[1].ClearData();
        }
    }
}

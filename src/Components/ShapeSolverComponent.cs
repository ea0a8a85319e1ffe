/*
 * A Grasshopper component that takes one geometry item per run, refuses closed or invalid input,
 * and sends open Breps, surfaces and open meshes to the Utility solver, which returns a GUID
 * string wrapped as SolveData. Each solution starts with BeforeSolveInstance, which clears the
 * flags and UuidList and builds the version and expiry lines. If the expiry check fails there,
 * every later SolveInstance call returns at once. SolveInstance then runs per item, writing Code
 * and OR-ing the result into three flags. AfterSolveInstance turns those flags into warnings and
 * replaces the Info output with a two-branch tree.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Data;

using Rhino.Geometry;
using Grasshopper.Kernel.Parameters;

namespace ShapeMap.Components
{
    public class ShapeSolverComponent: GH_Component
    {
        /// <summary>
        /// Set in BeforeSolveInstance, before any item runs; while true, SolveInstance leaves Code
        /// and SolveData empty for every item.
        /// </summary>
        private bool _isExpired;
        /// <summary>
        /// These flags persist across all items of one solution because each SolveInstance call ORs
        /// its code in, so a single failing item raises the matching warning.
        /// </summary>
        private bool _existClosedGeo;
        private bool _existInvalidGeo;
        private bool _existSolveError;
        /// <summary>
        /// Raised by GenerateWarningInfo when any flag is set; it decides whether branch {1}
        /// appears in the Info tree.
        /// </summary>
        private bool _needOutputWarn;
        /// <summary>
        /// The starting values equal the input defaults, and each SolveInstance call overwrites
        /// them before HandleBrep or HandleMesh reads them.
        /// </summary>
        private double _fineness = 1.0d;
        private double _tolerance = 0.001;   
        private int _mode = 0;

        public ShapeSolverComponent(): base("ShapeSolver", "ShapeSolver", "ShapeSolver", "ZenteNix", "ShapeMap")
        {
            InitData();
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;
        
        public override Guid ComponentGuid => StaticId;

        protected override System.Drawing.Bitmap Icon => ShapeMap.Properties.Resources.m2;

        /// <summary>
        /// Grasshopper recognises this component in saved definitions by this GUID, so changing it
        /// stops existing definitions from finding the component.
        /// </summary>
        internal static Guid StaticId = new Guid("{BF9AC100-C58C-4ED4-86F0-6DF34D27F2A6}");

        /// <summary>
        /// Holds the GUIDs of items that solved with code 0 in the current solution; InitData
        /// recreates it empty.
        /// </summary>
        internal List<Guid> UuidList { get; set; }

        /// <summary>
        /// The lines for branch {0} of Info, rebuilt in each BeforeSolveInstance.
        /// </summary>
        private List<GH_String> ExpiredInfo { get; set; }
        private List<GH_String> WarningInfo { get; set; }

        internal string Url => "https://www.food4rhino.com/app/shapemap";

        protected override void RegisterInputParams(GH_InputParamManager input)
        {
            // The registration order fixes the indices 0 to 4 that SolveInstance reads with
            // DA.GetData, so a reorder here must be matched there.
            input.AddGeometryParameter("Shape", "Shape", "Input Nurbs, Brep, Mesh to geometric solution", GH_ParamAccess.item);
            input.AddIntegerParameter("Method", "Method", "The value of Method can only be 0 or 1. \r\n0: Standard method, fast calculation speed.\r\n1: New method. The calculation speed is slower, and the calculation results will be better for some shapes.", GH_ParamAccess.item, 0);
            input.AddNumberParameter("Fineness", "Fineness", "Solve Fineness, default is 1, the larger number is more accurate and slower.", GH_ParamAccess.item, 1.0d);
            input.AddNumberParameter("Tolerance", "Tolerance", "Optional. If output data is error, try to set a value greater than the current value.", GH_ParamAccess.item, 0.001);
            input.AddPlaneParameter("Symmetry", "Symmetry", "Optional. Only available for Method = 0.", GH_ParamAccess.item);
            
            // Inputs 1 to 3 fall back to their defaults, while Symmetry has none, so when it is
            // left unwired the local in SolveInstance stays Plane.Unset.
            input[1].Optional = true;
            input[2].Optional = true;
            input[3].Optional = true;
            input[4].Optional = true;
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Tree access is needed because AfterSolveInstance writes a two-branch tree here;
            // SolveInstance never sets index 0.
            pManager.AddTextParameter("Info", "Info", "Information", GH_ParamAccess.tree);
            // Code is written for every item that gets past the expiry check, failures included,
            // while SolveData at index 2 is set only for code 0.
            pManager.AddIntegerParameter("Code", "Code", "Calculation status, 0 for normal calculation output, 1 indicates that the input Brep or Mesh is closed, 2 indicates that the input geometry is invalid, 3 indicates an error occurred during the calculation.", GH_ParamAccess.item);

            pManager.AddGenericParameter("SolveData", "SolveData", "Analyze data", GH_ParamAccess.item);
        }

        private void InitData()
        {
            // Runs in the constructor and at the start of each solution, so the warnings tell of the
            // current solve only.
            UuidList = new List<Guid>();
            _existClosedGeo = false;
            _existInvalidGeo = false;
            _existSolveError = false;
            _needOutputWarn = false;
        }


        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (_isExpired)
            {
                return;
            }

            GeometryBase shape = null;
            var symmetry = Plane.Unset;
            // The GetData results are ignored: with no usable shape, shape stays null and both
            // type tests fail, so the item ends with code 2.
            DA.GetData(0, ref shape);
            DA.GetData(1, ref _mode);
            DA.GetData(2, ref _fineness);
            DA.GetData(3, ref _tolerance);
            DA.GetData(4, ref symmetry);

            // A Surface is solved as a Brep; anything else, or invalid geometry, is code 2.
            if (shape is Surface surface && surface.IsValid)
            {
                // If the conversion gives null, the Brep test below fails and the item falls back
                // to code 2.
                shape = Brep.CreateFromSurface(surface);
            }
            int code = 2;
            string guid = null;
            if (shape is Brep brep && brep.IsValid)
            {
                // Both handlers set code through out, so reaching either one always replaces the
                // default 2.
                guid = HandleBrep(brep, symmetry, out code);
            }
            else if (shape is Mesh mesh && mesh.IsValid)
            {
                guid = HandleMesh(mesh, symmetry, out code);
            }

            DA.SetData(1, code);
            if (code == 0)
            {
                // The Guid constructor throws if the solver's string is not in a GUID format;
                // SolveData receives the string form.
                UuidList.Add(new Guid(guid));
                DA.SetData(2, new SolveData(guid));
            }
            // Codes 0 and 6 set no flag, so code 6 produces no warning line.
            _existClosedGeo |= code == 1;
            _existInvalidGeo |= code == 2;
            _existSolveError |= code == 3;
        }

        private string HandleBrep(Brep brep, Plane symmetry, out int code)
        {
            // Success returns the solver's string with code 0; otherwise the result is null with
            // code 1 for a solid, 6 when the solver reports 6, or 3 for any other positive error
            // or an empty string.
            code = 0;
            
            if (brep.IsSolid)  // is closed.
            {
                code = 1;
                return null;
            }
            
            int errCode = 0;
            // This relies on _mode, _fineness and _tolerance having been filled by the GetData
            // calls in the current SolveInstance.
            string guid = Utility.HandleBrep(brep, symmetry, _mode, _fineness, _tolerance, ref errCode);

            // Code 6 is tested first so it is not folded into the generic code 3.
            if (errCode == 6)
            {
                code = 6;
                return null;
            }
            else if (errCode > 0 || guid == "")
            {
                code = 3;
                return null;
            }

            return guid;
        }

        private string HandleMesh(Mesh inputMesh, Plane symmetry, out int code)
        {
            int errCode = 0;
            code = 0;
            if (inputMesh.IsClosed)  // is closed.
            {
                code = 1;
                return null;
            }

            // Unlike the Brep path, the mesh solver receives mode and tolerance but no fineness.
            string guid = Utility.HandleMesh(inputMesh, symmetry, _mode, _tolerance, ref errCode);
            // The same mapping as HandleBrep applies: 6 is passed through, and other positive
            // codes or an empty string become 3.
            if (errCode == 6)
            {
                code = 6;
                return null;
            }
            else if (errCode > 0 || guid == "")
            {
                code = 3;
                return null;
            }

            return guid;
        }


        protected override void BeforeSolveInstance()
        {
            // This runs once before the items of a solution, and the order matters: InitData
            // clears the previous flags, and ExpiredInfo must exist before the two methods below
            // append to it.
            base.BeforeSolveInstance();
            InitData();
            var doc = Grasshopper.Instances.ActiveDocument;
            ShapeMapInfo.AddDocumentToHandledDocList(doc);

            ExpiredInfo = new List<GH_String>();
            GetAndSetCurrentVersion();
            GetAndSetExpiredInfo();
        }


        protected override void AfterSolveInstance()
        {
            base.AfterSolveInstance();
            // GenerateWarningInfo must run before the tree is built, because it fills WarningInfo
            // and sets _needOutputWarn.
            GenerateWarningInfo();

            GH_Structure<GH_String> infoTree = new GH_Structure<GH_String>();
            // For example, one closed item and one invalid item in a solution put two lines into
            // branch {1} beside the version and expiry lines in {0}.
            infoTree.AppendRange(ExpiredInfo, new GH_Path(0));
            if (_needOutputWarn)
            {
                infoTree.AppendRange(WarningInfo, new GH_Path(1));
            }
            
            // Clearing first means the Info output holds only this tree, written once after all
            // items have run.
            Params.Output[0].ClearData();
            Params.Output[0].AddVolatileDataTree(infoTree);
        }

        private void GetAndSetCurrentVersion()
        {
#pragma warning disable 0618
            var vStr = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            var regex = new Regex(@"\d+\.\d+\.\d+");
            var match = regex.Match(vStr);
            if (match.Success)
            {
                vStr = match.Value;
            }
            
            ExpiredInfo.Add(new GH_String($"Version: {vStr}"));
            ExpiredInfo.Add(new GH_String("ShapeMap is now built into Rhino 9. Please use the latest version in Rhino 9 or later."));
        }
        private void GetAndSetExpiredInfo()
        {
            // Indices 0, 1 and 2 are year, month and day; values out of range make the DateTime
            // constructor throw.
            var expired = Utility.GetExpireDate();
            DateTime today = DateTime.Today;
            DateTime targetDate = new DateTime(expired[0], expired[1], expired[2]);

            // Both dates have no time of day, so Days is a whole-day count: a target 10 days ahead
            // gives 10, and the target day itself gives 0, which counts as expired.
            int diff = (targetDate - today).Days;
            if (diff <= 0)
            {
                _isExpired = true;
                var expInfo = "The ShapeMap program has expired. Please use the built-in ShapeMap in Rhino 9 or later.";
                ExpiredInfo.Add(new GH_String(expInfo));

                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The ShapeMap program has expired. Please use the built-in ShapeMap in Rhino 9 or later.");
            }
            else
            {
                // A difference of exactly 1 uses the today wording, 2 to 29 print the count, and
                // 30 or more print the date as yyyy-MM-dd.
                if ((targetDate - today).Days == 1)
                {
                    var dayInfo = "The ShapeMap program will expire today. Please use the built-in ShapeMap in Rhino 9 or later.";
                    ExpiredInfo.Add(new GH_String(dayInfo));
                }
                else if ((targetDate - today).Days < 30)
                {
                    var dayInfo = $"The ShapeMap program will expire in {(targetDate - today).Days} days. Please use the built-in ShapeMap in Rhino 9 or later.";
                    ExpiredInfo.Add(new GH_String(dayInfo));
                }
                else
                {
                    var dayInfo = targetDate.ToString("yyyy-MM-dd");
                    dayInfo = "The ShapeMap program is available until " + dayInfo + ".";
                    ExpiredInfo.Add(new GH_String(dayInfo));
                }

                // The download and support lines are added only while the component has not
                // expired.
                ExpiredInfo.Add(new GH_String("Download URL:"));
                ExpiredInfo.Add(new GH_String(Url));

                ExpiredInfo.Add(new GH_String("Support:"));
                ExpiredInfo.Add(new GH_String("support@teltera.com"));
                ExpiredInfo.Add(new GH_String("https://discourse.teltera.com/c/plug-ins/shapemap"));
            }
        }
        private void GenerateWarningInfo()
        {
            // Only the list is rebuilt here; InitData clears the flags at the start of each solution.
            WarningInfo = new List<GH_String>(); 

            // Each flag adds at most one warning however many items raised it, and the same text
            // goes both to the runtime messages and to WarningInfo.
            if (_existClosedGeo)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Closed geometry cannot be processed. Please check. Error code 1.");
                WarningInfo.Add(new GH_String("Closed geometry cannot be processed. Please check. Error code 1."));
                _needOutputWarn = true;
            }

            if (_existInvalidGeo)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "There are one or more invalid geometries in the input that cannot be repaired. Please check, error code 2.");
                WarningInfo.Add(new GH_String("There are one or more invalid geometries in the input that cannot be repaired. Please check, error code 2."));
                _needOutputWarn = true;
            }

            if (_existSolveError)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "There are one or more geometries that cannot be correctly parsed. Please try to increase the value in Tolerance. Error code 3.");
                WarningInfo.Add(new GH_String("There are one or more geometries that cannot be correctly parsed. Please try to increase the value in Tolerance. Error code 3."));
                _needOutputWarn = true;
            }
        }
    }
}

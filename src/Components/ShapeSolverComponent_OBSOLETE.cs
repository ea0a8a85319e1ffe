/*
 * A hidden solver component with its own GUID that takes Shape, Method, Fineness and Tolerance but
 * has no Symmetry input, so both handlers always pass Plane.Unset to the solver. Per solution,
 * BeforeSolveInstance resets the flags and builds the version and expiry lines, SolveInstance
 * classifies and solves each item, and AfterSolveInstance publishes the warnings and the Info
 * tree. The version line is a fixed string, and the expiry messages point to a download rather
 * than a built-in replacement.
 */
using System;
using System.Drawing;
using System.Collections.Generic;

using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Data;

using Rhino;
using Rhino.Geometry;

namespace ShapeMap.Components
{
    public class ShapeSolverComponent_OBSOLETE: GH_Component
    {
        /// <summary>
        /// Once GetAndSetExpiredInfo sets this, every SolveInstance call returns before reading
        /// inputs or writing outputs.
        /// </summary>
        private bool _isExpired;
        /// <summary>
        /// Each of these is raised by any one item in a solution through the |= lines at the end of
        /// SolveInstance and stays up until the next InitData.
        /// </summary>
        private bool _existClosedGeo;
        private bool _existInvalidGeo;
        private bool _existSolveError;
        /// <summary>
        /// GenerateWarningInfo sets this, and it decides whether branch {1} is added to Info.
        /// </summary>
        private bool _needOutputWarn;
        /// <summary>
        /// These start at the input defaults and are overwritten from inputs 1 to 3 on each
        /// SolveInstance call.
        /// </summary>
        private double _fineness = 1.0d;
        private double _tolerance = 0.001;   
        private int _mode = 0;

        public ShapeSolverComponent_OBSOLETE(): base("ShapeSolver", "ShapeSolver", "ShapeSolver", "ZenteNix", "ShapeMap")
        {
            InitData();
        }

        /// <summary>
        /// Hidden exposure keeps the component off the toolbar, while ComponentGuid still lets
        /// saved definitions load it.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        
        public override Guid ComponentGuid => StaticId;

        protected override System.Drawing.Bitmap Icon => ShapeMap.Properties.Resources.m2;

        /// <summary>
        /// This GUID is distinct from ShapeSolverComponent.StaticId, so Grasshopper tells the two
        /// components apart.
        /// </summary>
        internal static Guid StaticId = new Guid("{683C3758-E94B-428F-84CE-B0552FBCCB02}");

        /// <summary>
        /// Receives one GUID per item solved with code 0 in the current solution and starts empty
        /// each time.
        /// </summary>
        internal List<Guid> UuidList { get; set; }

        private List<GH_String> ExpiredInfo { get; set; }
        private List<GH_String> WarningInfo { get; set; }

        internal string Url => "https://www.food4rhino.com/app/shapemap";

        protected override void RegisterInputParams(GH_InputParamManager input)
        {
            // These four indices, 0 to 3, are exactly the ones SolveInstance reads.
            input.AddGeometryParameter("Shape", "Shape", "Input Nurbs, Brep, Mesh to geometric solution", GH_ParamAccess.item);
            input.AddIntegerParameter("Method", "Method", "The value of Method can only be 0 or 1. \r\n0: Standard method, fast calculation speed.\r\n1: New method. The calculation speed is slower, and the calculation results will be better for some shapes.", GH_ParamAccess.item, 0);
            input.AddNumberParameter("Fineness", "Fineness", "Solve Fineness, default is 1, the larger number is more accurate and slower.", GH_ParamAccess.item, 1.0d);
            input.AddNumberParameter("Tolerance", "Tolerance", "Optional: If output data is error, try to set a value greater than the current value.", GH_ParamAccess.item, 0.001);
            // Shape stays required, and the other three use the defaults given above.
            input[1].Optional = true;
            input[2].Optional = true;
            input[3].Optional = true;

        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Tree access lets AfterSolveInstance write version lines and warnings as separate
            // branches.
            pManager.AddTextParameter("Info", "Info", "Information", GH_ParamAccess.tree);
            // Written for every item that passes the expiry check; SolveData is written only
            // alongside code 0.
            pManager.AddIntegerParameter("Code", "Code", "Calculation status, 0 for normal calculation output, 1 indicates that the input Brep or Mesh is closed, 2 indicates that the input geometry is invalid, 3 indicates an error occurred during the calculation.", GH_ParamAccess.item);

            pManager.AddGenericParameter("SolveData", "SolveData", "Analyze data", GH_ParamAccess.item);
        }

        private void InitData()
        {
            // Warning flags are cleared at construction and at the start of each solution, as in
            // ShapeSolverComponent.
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
            // With no Symmetry input, this value is never overwritten and reaches both handlers
            // unchanged.
            var symmetry = Plane.Unset;
            // If no geometry is read, shape stays null, so every type test below fails and code
            // remains 2.
            DA.GetData(0, ref shape);
            DA.GetData(1, ref _mode);
            DA.GetData(2, ref _fineness);
            DA.GetData(3, ref _tolerance);

            // A Surface is solved as a Brep; anything else, or invalid geometry, is code 2.
            if (shape is Surface surface && surface.IsValid)
            {
                // A null result from the conversion also ends as code 2.
                shape = Brep.CreateFromSurface(surface);
            }
            int code = 2;
            string guid = null;
            if (shape is Brep brep && brep.IsValid)
            {
                // The out parameter replaces the default 2 whenever a handler runs.
                guid = HandleBrep(brep, symmetry, out code);
            }
            else if (shape is Mesh mesh && mesh.IsValid)
            {
                guid = HandleMesh(mesh, symmetry, out code);
            }

            DA.SetData(1, code);
            if (code == 0)
            {
                // A solver string that is not a valid GUID makes this constructor throw.
                UuidList.Add(new Guid(guid));
                DA.SetData(2, new SolveData(guid));
            }
            // Codes 0 and 6 leave all three flags untouched.
            _existClosedGeo |= code == 1;
            _existInvalidGeo |= code == 2;
            _existSolveError |= code == 3;
        }

        private string HandleBrep(Brep brep, Plane symmetry, out int code)
        {
            // This returns the solver's string with code 0, or null with code 1 for a solid, 6
            // when passed through from the solver, or 3 for other errors or an empty string.
            code = 0;
            
            if (brep.IsSolid)  // is closed.
            {
                code = 1;
                return null;
            }
            
            int errCode = 0;
            // The three fields read here come from the current item's inputs.
            string guid = Utility.HandleBrep(brep, symmetry, _mode, _fineness, _tolerance, ref errCode);

            // Checking 6 before the generic branch keeps it from becoming code 3.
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

            // The mesh solver gets mode and tolerance only, with no fineness.
            string guid = Utility.HandleMesh(inputMesh, symmetry, _mode, _tolerance, ref errCode);
            // Positive codes other than 6, or an empty string, map to 3, as in HandleBrep.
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
            // InitData has to run before any item so that flags from the previous solution do not
            // leak into this one's warnings.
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
            // This call fills WarningInfo and _needOutputWarn, which the tree below depends on.
            GenerateWarningInfo();

            GH_Structure<GH_String> infoTree = new GH_Structure<GH_String>();
            // Branch {0} always carries the version and expiry lines, and branch {1} carries the
            // warnings only if any were raised.
            infoTree.AppendRange(ExpiredInfo, new GH_Path(0));
            if (_needOutputWarn)
            {
                infoTree.AppendRange(WarningInfo, new GH_Path(1));
            }
            
            // The Info output is replaced as a whole after the last item.
            Params.Output[0].ClearData();
            Params.Output[0].AddVolatileDataTree(infoTree);
        }

        private void GetAndSetCurrentVersion()
        {
#pragma warning disable 0618
            // Fixed here instead of read from the assembly, so it does not follow the assembly
            // version.
            var version = "1.0.8";
            
            ExpiredInfo.Add(new GH_String("Version: " + version));
        }
        private void GetAndSetExpiredInfo()
        {
            // The returned values are year, month and day at indices 0 to 2.
            var expired = Utility.GetExpireDate();
            DateTime today = DateTime.Today;
            DateTime targetDate = new DateTime(expired[0], expired[1], expired[2]);

            // Whole days between two midnights: the target day itself gives 0 and is treated as
            // expired.
            int diff = (targetDate - today).Days;
            if (diff <= 0)
            {
                // Because this is set before the items run, all of them are skipped.
                _isExpired = true;
                var expInfo = "The ShapeMap program has expired. Please download the latest version from food4rhino.";
                ExpiredInfo.Add(new GH_String(expInfo));

                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The ShapeMap program has expired. Please download the latest version from food4rhino.");
            }
            else
            {
                // 1 shows the today text, 2 to 29 show the day count, and from 30 on the date is
                // printed.
                if ((targetDate - today).Days == 1)
                {
                    var dayInfo = "The ShapeMap program will expire today. Please download the latest version from food4rhino.";
                    ExpiredInfo.Add(new GH_String(dayInfo));
                }
                else if ((targetDate - today).Days < 30)
                {
                    var dayInfo = $"The ShapeMap program will expire in {(targetDate - today).Days} days. Please download the latest version from food4rhino.";
                    ExpiredInfo.Add(new GH_String(dayInfo));
                }
                else
                {
                    var dayInfo = targetDate.ToString("yyyy-MM-dd");
                    dayInfo = "The ShapeMap program is available until " + dayInfo + ".";
                    ExpiredInfo.Add(new GH_String(dayInfo));
                }

                // These lines appear only when the component is not expired.
                ExpiredInfo.Add(new GH_String("Download URL:"));
                ExpiredInfo.Add(new GH_String(Url));

                ExpiredInfo.Add(new GH_String("Support:"));
                ExpiredInfo.Add(new GH_String("support@teltera.com"));
                ExpiredInfo.Add(new GH_String("https://discourse.teltera.com/c/plug-ins/shapemap"));
            }
        }
        private void GenerateWarningInfo()
        {
            // _needOutputWarn is reset by InitData at the start of each solution, not here.
            WarningInfo = new List<GH_String>(); 

            // One warning per flag, sent both to the runtime messages and to WarningInfo.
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

// Stand-in for Grasshopper's parameter kinds (Grasshopper.Kernel.Parameters).
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Parameters
{
    public class Param_GenericObject : GH_Param { }
    public class Param_Line : GH_Param { }
    public class Param_Boolean : GH_Param { }
    public class Param_Integer : GH_Param { }
    public class Param_Number : GH_Param { }
    public class Param_Plane : GH_Param { }
    public class Param_Curve : GH_Param { }
    public class Param_String : GH_Param { }
    public class Param_Vector : GH_Param { }

    /// <summary>
    /// Holds curves as GH_Curve and points as GH_Point, as Grasshopper does.
    /// </summary>
    public class Param_Geometry : GH_Param
    {
        protected override object Wrap(object data)
        {
            switch (data)
            {
                case Curve curve: return new GH_Curve(curve);
                case Point3d point: return new GH_Point(point);
                default: return data;
            }
        }
    }
}

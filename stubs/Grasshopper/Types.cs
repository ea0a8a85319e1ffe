// Stand-in for Grasshopper's data types (Grasshopper.Kernel.Types): wrappers around a Value.
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        object ScriptVariable();
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        public T Value { get; set; }

        public object ScriptVariable() => Value;

        public virtual bool CastFrom(object source) => false;

        public override string ToString() => Value?.ToString();
    }

    public class GH_String : GH_Goo<string>
    {
        public GH_String() { }

        public GH_String(string value)
        {
            Value = value;
        }
    }

    public class GH_Curve : GH_Goo<Curve>
    {
        public GH_Curve() { }

        public GH_Curve(Curve curve)
        {
            Value = curve;
        }

        /// <summary>
        /// Only a Curve or a Line is accepted here, whereas Grasshopper's GH_Curve also casts arcs,
        /// circles, polylines and other goo.
        /// </summary>
        public override bool CastFrom(object source)
        {
            switch (source)
            {
                case Curve curve:
                    Value = curve;
                    return true;
                case Line line:
                    Value = new LineCurve(line);
                    return true;
                default:
                    return false;
            }
        }
    }

    public class GH_Point : GH_Goo<Point3d>
    {
        public GH_Point() { }

        public GH_Point(Point3d point)
        {
            Value = point;
        }

        public override bool CastFrom(object source)
        {
            if (source is Point3d point)
            {
                Value = point;
                return true;
            }
            return false;
        }
    }
}

/*
 * Holds only an identifier string set at construction; ToString returns a fixed label rather than
 * the Id.
 */
using Rhino.Geometry;

namespace ShapeMap
{
    public class SolveData
    {
        public string Id { get; set; }
        public SolveData(string id)
        {
            Id = id;
        }
        public override string ToString()
        {
            return "SolveData";
        }
    }
}

/*
 * Plain result holder: untyped geometry and normal, plus three independent status flags.
 */
namespace ShapeMap
{
    public class MapSolveResults
    {
        public object Geometry { get; set; }
        public object Normal {  get; set; }
        public bool IsInvalidData { get; set; }
        public bool IsInvalidGeo { get; set; }
        public bool IsError { get; set; }
    }
}

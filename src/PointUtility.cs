using Rhino;
using Rhino.Geometry;
using System.Collections.Generic;
using System.Linq;

namespace ShapeMap
{
    public class PointUtility
    {
        /// <summary>
        /// 将点投射到曲面生成点和对应法线
        /// </summary>
        /// <param name="inputPoints"></param>
        /// <param name="outputVectors"></param>
        /// <param name="guid"></param>
        /// <param name="pull"></param>
        /// <param name="from3dTo2d"></param>
        /// <returns></returns>
        internal static List<Point3d> MapPointsToTarget(List<Point3d> inputPoints, out List<Vector3d> outputVectors, string guid, bool pull, bool from3dTo2d)
        {
            // The mapped points and vectors are copied out in the native output order.
            Utility.GetMappedPointsOnTarget(guid, inputPoints.ToArray(), out var outputPoints, out var vectors, pull, from3dTo2d);
            outputVectors = new List<Vector3d>(vectors);
            return new List<Point3d>(outputPoints);
        }

        /// <summary>
        /// 将点投射到曲面生成点和对应法线
        /// </summary>
        /// <param name="inputPoint"></param>
        /// <param name="pointOnTarget"></param>
        /// <param name="outputVector"></param>
        /// <param name="guid"></param>
        /// <param name="pull"></param>
        /// <param name="from3dTo2d"></param>
        /// <returns></returns>
        internal static bool MapPointToTarget(Point3d inputPoint, out Point3d pointOnTarget, out Vector3d outputVector, string guid, bool pull, bool from3dTo2d)
        {
            //获取投射点和投射向量
            Utility.GetMappedPointOnTarget(guid, inputPoint, out pointOnTarget, out outputVector, pull, from3dTo2d);
            //检查点是否有效
            if (!pointOnTarget.IsValid || pointOnTarget == Point3d.Unset) { return false; }
            //如果法线无效，拉回操作无效
            if (pull && !outputVector.IsValid) { return false; }
            // A point counts as mapped only when it is set and valid; when pulling, the normal
            // must also be valid.
            return true;
        }
    }
}

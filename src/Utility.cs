/*
 * Wraps native calls from UnsafeNativeMethods. Preparing a brep or mesh returns a map id string,
 * and the border placement functions fill an array of border curves and return an id string. Point
 * mapping sends points through a map id and reads back points and vectors. ClearCacheData gathers
 * ids from the solver and map components in every open Grasshopper document and passes them to
 * native code for cleanup. RhinoCommon interop arrays carry data across the boundary, and returned
 * string pointers are read as UTF-16.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.Runtime.InteropWrappers;
using ShapeMap;
using ShapeMap.Components;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace ShapeMap
{
    /// <summary>
    /// Contains static methods for interacting.
    /// </summary>
    public class Utility
    {
        /// <summary>
        /// Gets the expire date.
        /// </summary>
        /// <returns>An array of year, month and day values.</returns>
        public static int[] GetExpireDate()
        {
            // The native date struct is unpacked into an array ordered year, month, day.
            UnsafeNativeMethods.Date date = UnsafeNativeMethods.GetExpireDate();
            return new int[3] { date.year, date.month, date.day };
        }
        public static string HandleBrep(Brep brep, Plane symmetry, int mode, double fineness, double fix, ref int errCode)
        {
            // A const pointer hands the brep to native code without copying it into a new managed
            // object.
            IntPtr ptr_geo = Rhino.Runtime.Interop.NativeGeometryConstPointer(brep);
            IntPtr ptr_str = UnsafeNativeMethods.SM_Handle_Brep(ptr_geo, symmetry, mode, fineness, fix, ref errCode);
            string uuidStr = Marshal.PtrToStringUni(ptr_str);
            // HandleBrep signals failure with an empty string, either for a positive errCode or an
            // empty result, whereas HandleMesh returns null for a positive errCode. Callers must
            // check for both.
            if (errCode > 0 || uuidStr == "")
            {
                return "";
            }
            return uuidStr;

        }
        public static string HandleMesh(Mesh mesh, Plane symmetry, int mode, double fix, ref int errCode)
        {
            IntPtr ptrGeo = Rhino.Runtime.Interop.NativeGeometryConstPointer(mesh);
            IntPtr ptr_str = UnsafeNativeMethods.SM_Handle_Mesh(ptrGeo, symmetry, mode, fix, ref errCode);
            string uuidStr = Marshal.PtrToStringUni(ptr_str);
            if (errCode > 0)
            {
                return null;
            }
            return uuidStr;
        }

        /// <summary>
        /// 清理shapemap组件的缓存
        /// </summary>
        public static void ClearCacheData()
        {
            // Ids from all documents are collected into one list, so a single native call cleans
            // everything.
            List<Guid> uuidList = new List<Guid>();
            foreach (GH_Document ghDoc in Instances.DocumentServer)
            {
                foreach (IGH_DocumentObject ghObj in ghDoc.Objects)
                {
                    // The ComponentGuid test picks the component type, and the following as-cast
                    // with a null check skips any object that shares the id but is another class.
                    if (ghObj.ComponentGuid == ShapeSolverComponent.StaticId)
                    {
                        var m = ghObj as ShapeSolverComponent;
                        if (m != null)
                        {
                            uuidList.AddRange(m.UuidList);
                        }
                    }
                    if (ghObj.ComponentGuid == ShapeMapComponent.StaticId)
                    {
                        var m = ghObj as ShapeMapComponent;
                        if (m != null)
                        {
                            uuidList.AddRange(m.UuidList);
                        }
                    }
                    if (ghObj.ComponentGuid == MapToShape.StaticId)
                    {
                        var m = ghObj as MapToShape;
                        if (m != null)
                        {
                            uuidList.AddRange(m.UuidList);
                        }
                    }
                }
            }
            // SimpleArrayGuid carries the ids to native code through a pointer and is disposed
            // right after the call.
            SimpleArrayGuid clearList = new SimpleArrayGuid(uuidList);
            IntPtr ptr_list = clearList.NonConstPointer();
            UnsafeNativeMethods.SM_CleanCacheData(ptr_list);
            clearList.Dispose();
        }



        /// <summary>
        /// （点靠近至中心点放置）
        /// </summary>
        /// <param name="uuidStr"></param>
        /// <param name="pt"></param>
        /// <param name="plane"></param>
        /// <param name="scaleFact"></param>
        /// <param name="curves"></param>
        /// <returns></returns>
		public static string GetShapeMapBorderPointPlane(string uuidStr, Point3d pt, Plane plane, double scaleFact, out Curve[] curves)
      {
         using Rhino.Runtime.InteropWrappers.SimpleArrayCurvePointer array = new Rhino.Runtime.InteropWrappers.SimpleArrayCurvePointer();
         IntPtr ptr_arr = array.NonConstPointer();
         // Native code fills the curve array through ptr_arr. A zero return pointer means failure,
         // and the out curves are then null.
         IntPtr ptr_str = UnsafeNativeMethods.SM_PlaceMapBorder(uuidStr, pt, plane, scaleFact, ptr_arr);
            if (ptr_str == IntPtr.Zero) 
            { 
                curves = null; return null; 
            }

            // ToNonConstArray turns the natively filled array into managed Curve objects before
            // the using declaration disposes the array at method end.
            curves = array.ToNonConstArray();
            return Marshal.PtrToStringUni(ptr_str);
      }

        /// <summary>
        /// （两条线放置）
        /// </summary>
        /// <param name="uuidStr"></param>
        /// <param name="line1"></param>
        /// <param name="line2"></param>
        /// <param name="keepArea"></param>
        /// <param name="curves"></param>
        /// <returns></returns>
		public static string GetShapeMapBorder2Lines(string uuidStr, Line line1, Line line2, bool keepArea, out Curve[] curves) 
        { 
            using Rhino.Runtime.InteropWrappers.SimpleArrayCurvePointer array = new Rhino.Runtime.InteropWrappers.SimpleArrayCurvePointer(); 
            IntPtr ptr_arr = array.NonConstPointer();
            // The lines are passed by ref; as in the other placement calls, a zero pointer means
            // failure, and otherwise the curves and id string are read back.
            IntPtr ptr_str = UnsafeNativeMethods.SM_PlaceMapBorder2Lines(uuidStr, ref line1, ref line2, keepArea, ptr_arr);

                if (ptr_str == IntPtr.Zero) { curves = null; return null; }

                curves = array.ToNonConstArray();

            return Marshal.PtrToStringUni(ptr_str);
        }

        /// <summary>
        /// Returns the native success code unchanged. Output arrays are read back even when that
        /// code reports failure, so callers must check it.
        /// </summary>
        public static int GetMappedPointsOnTarget(string uuidStr, Point3d[] inputPoints, out Point3d[] outputPoints, out Vector3d[] outputVectors, bool pull, bool from3dTo2d)
        {
            SimpleArrayPoint3d inPoints = new SimpleArrayPoint3d(inputPoints);
            IntPtr ptrInPoints = inPoints.NonConstPointer();

            SimpleArrayPoint3d outPoints = new SimpleArrayPoint3d();
            // Both output arrays start empty and are filled by SM_GetPointsOnTarget.
            IntPtr ptrOutPoints = outPoints.NonConstPointer(); //this will get filled in c++

            SimpleArrayPoint3d outVectors = new SimpleArrayPoint3d();
            IntPtr ptrOutVectors = outVectors.NonConstPointer(); //this will get filled in c++

            int success = UnsafeNativeMethods.SM_GetPointsOnTarget(uuidStr, ptrInPoints, ptrOutPoints, ptrOutVectors, pull, from3dTo2d);

            outputPoints = outPoints.ToArray();

            // Vectors come back in a point array, so each one is converted to a Vector3d with the
            // same coordinates.
            Point3d[] outputNormals = outVectors.ToArray();
            outputVectors = new Vector3d[outputNormals.Length];
            for (int i = 0; i < outputNormals.Length; ++i)
                outputVectors[i] = new Vector3d(outputNormals[i]);

            // The three interop arrays are disposed after their contents have been copied to
            // managed arrays.
            inPoints.Dispose();
            outPoints.Dispose();
            outVectors.Dispose();
            return success;
        }

        public static int GetMappedPointOnTarget(string uuidStr, Point3d inputPoint, out Point3d outputPoint, out Vector3d outputVector, bool pull, bool from3dTo2d)
        {
            Point3d[] inArray = new Point3d[1];
            inArray[0] = inputPoint;
            // The outputs default to Unset, so a failed call leaves both unset and returns 0.
            outputPoint = Point3d.Unset;
            outputVector = Vector3d.Unset;
            int success = GetMappedPointsOnTarget(uuidStr, inArray, out var outputPoints, out var outputVectors, pull, from3dTo2d);
            if (success == 0)
                return 0;
            outputPoint = outputPoints[0];
            // An empty vector array leaves outputVector as Vector3d.Unset while the point is still
            // returned with code 1.
            if (outputVectors.Length != 0)
                outputVector = outputVectors[0];
            return 1;
        }

        /// <summary>
        /// （两平面放置）
        /// </summary>
        /// <param name="uuidStr"></param>
        /// <param name="plane0"></param>
        /// <param name="plane1"></param>
        /// <param name="scale"></param>
        /// <param name="borderCurves"></param>
        internal static string GetShapeMapBorder2Planes(string uuidStr, Plane plane0, Plane plane1, double scale, out Curve[] borderCurves)
        {
            using Rhino.Runtime.InteropWrappers.SimpleArrayCurvePointer array = new Rhino.Runtime.InteropWrappers.SimpleArrayCurvePointer();
            // As with the other placements, native code fills this array with the border curves.
            IntPtr ptr_arr = array.NonConstPointer();
            IntPtr ptr_str = UnsafeNativeMethods.SM_PlaceMapBorder2Planes(uuidStr, ref plane0, ref plane1, scale, ptr_arr);
            // The planes are passed by ref; the result is null on failure, otherwise the new map
            // id.
            if (ptr_str == IntPtr.Zero) { borderCurves = null; return null; }

            borderCurves = array.ToNonConstArray();
            return Marshal.PtrToStringUni(ptr_str);
        }
    }
}

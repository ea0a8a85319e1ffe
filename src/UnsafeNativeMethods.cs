/*
 * P/Invoke declarations for the native ShapeMapLib library, all using the Cdecl calling
 * convention. Meshes, Breps, curves and point or curve arrays cross as IntPtr handles, Line and
 * Plane travel by value or by ref, and identifier strings go out as UTF-16. Solve calls report
 * status through a ref int errCode, and Date carries the year, month and day returned by
 * GetExpireDate.
 */
using System;
using System.Runtime.InteropServices;

#pragma warning disable

namespace ShapeMap
{
  internal static class UnsafeNativeMethods
  {

    /// <summary>
    /// The DLL is found by file name and bound on the first call, so a missing library surfaces as
    /// a DllNotFoundException at that call.
    /// </summary>
    [DllImport("ShapeMapLib.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern bool ON_MeshTree_IntersectLine(IntPtr pMesh, ref Rhino.Geometry.Line line, IntPtr pPoints);

    [DllImport("ShapeMapLib.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern Int32 ON_Brep_VertexCount(IntPtr pConstBrep);

    [DllImport("ShapeMapLib.dll", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool ON_NurbsCurve_Inspect(IntPtr pConstCurve, ref int pointCount, ref int knotCount);

    /// <summary>
    /// Year, month and day are read in declaration order, because C# structs default to sequential
    /// layout, so reordering the fields changes which value lands where.
    /// </summary>
    public struct Date
    {
      public int year;
      public int month;
      public int day;
    }

    [DllImport("ShapeMapLib.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr SM_Unwrap_Mesh(IntPtr mesh, int um, double s);
    /// <summary>
    /// errCode is passed by reference so the native code can write its status, and callers treat 6
    /// apart from other positive values.
    /// </summary>
    [DllImport("ShapeMapLib.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr SM_Handle_Brep(IntPtr pBrep, Rhino.Geometry.Plane symmetry, int mode, double fineness, double fix, ref int errCode);
    [DllImport("ShapeMapLib.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr SM_Handle_Mesh(IntPtr pMesh, Rhino.Geometry.Plane symmetry, int mode, double fix, ref int errCode);
    
    [DllImport("ShapeMapLib.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void SM_CleanCacheData(IntPtr pGuidArray);


    /// <summary>
    /// LPWStr sends uuidStr as a null-terminated UTF-16 string.
    /// </summary>
    [DllImport("ShapeMapLib.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr SM_PlaceMapBorder([MarshalAs(UnmanagedType.LPWStr)] string uuidStr, Rhino.Geometry.Point3d rPt, Rhino.Geometry.Plane plane, double scaleFact, IntPtr pCurves);
    [DllImport("ShapeMapLib.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr SM_PlaceMapBorder2Lines([MarshalAs(UnmanagedType.LPWStr)] string uuidStr, ref Rhino.Geometry.Line line1, ref Rhino.Geometry.Line line2, bool keepArea, IntPtr pCurves);


    [DllImport("ShapeMapLib.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int SM_GetPointsOnTarget([MarshalAs(UnmanagedType.LPWStr)] string uuidStr, IntPtr pInputPoints, IntPtr pOutputPoints, IntPtr pOutputNormals, bool pull, bool isFrom3dTo2d);
    [DllImport("ShapeMapLib.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr SM_PlaceMapBorder2Planes([MarshalAs(UnmanagedType.LPWStr)] string uuidStr, ref Rhino.Geometry.Plane plane0, ref Rhino.Geometry.Plane plane1, double scale, IntPtr ptrCurvesArray);
    
    /*ExpireDate*/
    [DllImport("ShapeMapLib.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern Date GetExpireDate();

  }
}

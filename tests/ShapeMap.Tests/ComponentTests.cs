/*
 * Drives each ShapeMap component through a full document solution and checks both the outputs and
 * the runtime messages. Inputs are filled with AddVolatileData or wired with AddSource, and
 * components are added to a GH_Document with every source before its readers, because a solution
 * runs them in that order. Most tests start from an open cylinder of radius 5 and height 10,
 * solved by Utility.HandleBrep. Its id is wrapped in SolveData and placed by ShapeMapComponent
 * from Line0 and a second line, and the mapping components and placement utilities then work from
 * that result. Private members such as the Icon property, _existClosedGeo, HandleBrep and the
 * DocumentRemoved delegate are reached by reflection.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using ShapeMap.Components;
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Xunit;

namespace ShapeMap.Tests
{
    /// <summary>
    /// The jobs, run as the host runs them: components in a solved GH_Document. One class, so that the
    /// host's static document server is used by one test at a time.
    /// </summary>
    public class ComponentTests
    {
        private const double Radius = 5, Height = 10;
        /// <summary>
        /// The perimeter of a regular 32-gon with radius 5 is 320 · sin(π/32) ≈ 31.365, a little
        /// under the circle's 31.416. The tests expect the unrolled border to be this wide at scale
        /// 1.
        /// </summary>
        private static readonly double UnrolledWidth = 2 * 32 * Radius * Math.Sin(Math.PI / 32);
        /// <summary>
        /// Both caps are left off, so the brep is an open tube. The closed sphere in
        /// BehindTheExpiryCheck is the contrasting case.
        /// </summary>
        private static readonly Brep OpenCylinder = Brep.CreateFromCylinder(new Cylinder(new Circle(Radius), Height), false, false);
        /// <summary>
        /// The line lies on the cylinder wall at x = -5 and runs the full height, from Z 0 to 10.
        /// </summary>
        private static readonly Line Line0 = new Line(new Point3d(-Radius, 0, 0), new Point3d(-Radius, 0, Height));

        /// <summary>
        /// Each call adds another document to the static server, which also makes it
        /// ActiveDocument. The components are solved in the order given here, so sources must come
        /// first.
        /// </summary>
        private static GH_Document NewDocument(params GH_Component[] components)
        {
            var doc = new GH_Document();
            Instances.DocumentServer.AddDocument(doc);
            foreach (var component in components)
            {
                doc.AddObject(component, false);
            }
            return doc;
        }

        /// <summary>
        /// ClearData also removes a registered default, and all the items go into branch {0} at
        /// indices 0 to n-1. A parameter with a source has its data replaced by CollectData at the
        /// next solution, so this is only for unwired inputs.
        /// </summary>
        private static void Give(IGH_Param param, params object[] items)
        {
            param.ClearData();
            for (int i = 0; i < items.Length; i++)
            {
                param.AddVolatileData(new GH_Path(0), i, items[i]);
            }
        }

        /// <summary>
        /// The cylinder is solved again on every call. BehindTheExpiryCheck shows that the returned
        /// string parses as a Guid.
        /// </summary>
        private static string SolveCylinder()
        {
            int errCode = 0;
            return Utility.HandleBrep(OpenCylinder, Plane.Unset, 0, 1.0, 0.001, ref errCode);
        }

        /// <summary>
        /// ShapeMapComponent placing the solved cylinder by Line0 and Line1, then the components between,
        /// then MapToShape fed by it.
        /// </summary>
        private static (GH_Document doc, ShapeMapComponent map, MapToShape toShape) MapCylinder(Line line1, bool area = false, params GH_Component[] between)
        {
            var map = new ShapeMapComponent();
            var toShape = new MapToShape();
            Give(map.Params.Input[0], new SolveData(SolveCylinder()));
            Give(map.Params.Input[1], Line0);
            Give(map.Params.Input[2], line1);
            Give(map.Params.Input[3], area);
            // This wire lets toShape read map's MapData output, which is only filled after map has
            // been solved in the same solution.
            toShape.Params.Input[0].AddSource(map.Params.Output[0]);
            // The order is map, then the components in between, then toShape, so that each
            // component is solved after its sources.
            return (NewDocument(new GH_Component[] { map }.Concat(between).Append(toShape).ToArray()), map, toShape);
        }

        /// <summary>
        /// Nulls are kept so that an output's index still matches its input's index; MapToShape
        /// relies on this when it checks geometry[1].
        /// </summary>
        private static object[] Items(IGH_Param param) => param.VolatileData.AllData(false).ToArray();

        /// <summary>
        /// This is the distance from the Z axis, which is 5 for any point on the cylinder wall.
        /// </summary>
        private static double AxisDistance(Point3d point) => Math.Sqrt(point.X * point.X + point.Y * point.Y);

        [Fact]
        public void LoadPlugin_GivesNameIdParametersAndIcons()
        {
            var info = new ShapeMapInfo();
            Assert.Equal("ShapeMap1.0", info.Name);
            Assert.Equal(new Guid("98ff4066-2da4-46eb-b33b-564729402d22"), info.Id);

            GH_Component[] components = { new ShapeSolverComponent(), new ShapeSolverComponent_OBSOLETE(), new ShapeMapComponent(), new MapToShape(), new MapToBorder() };
            // The counts follow the order of the components array, for example 5 inputs and 3
            // outputs for ShapeSolverComponent.
            Assert.Equal(new[] { 5, 4, 4, 4, 3 }, components.Select(c => c.Params.Input.Count));
            Assert.Equal(new[] { 3, 3, 2, 2, 1 }, components.Select(c => c.Params.Output.Count));
            Assert.Equal(5, components.Select(c => c.ComponentGuid).Distinct().Count());
            foreach (var component in components)
            {
                // Icon is a non-public instance property, so reflection is needed to read it.
                // Every component's icon must be 24 pixels wide.
                var icon = (Bitmap)component.GetType().GetProperty("Icon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(component);
                Assert.Equal(24, icon.Width);
            }
        }

        [Theory]
        [InlineData(typeof(ShapeSolverComponent), null)]
        [InlineData(typeof(ShapeSolverComponent_OBSOLETE), "Version: 1.0.8")]
        public void SolveShape_ReportsExpiredAndSolvesNothing(Type type, string version)
        {
            var solver = (GH_Component)Activator.CreateInstance(type);
            Give(solver.Params.Input[0], OpenCylinder);
            // As left by an earlier solve of a closed shape: this solution neither warns nor adds branch {1}.
            type.GetField("_existClosedGeo", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(solver, true);
            NewDocument(solver).NewSolution(false);
            Assert.Empty(solver.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
            // Only branch {0} exists, because the preset _existClosedGeo value stops branch {1}
            // from being added.
            Assert.Equal(1, solver.Params.Output[0].VolatileData.PathCount);

            var info = solver.Params.Output[0].VolatileData.get_Branch(new GH_Path(0)).Cast<GH_String>().Select(s => s.Value).ToList();
            // A null version accepts any text that starts with "Version: ".
            Assert.StartsWith(version ?? "Version: ", info[0]);
            Assert.StartsWith("The ShapeMap program has expired.", info.Last());
            Assert.Equal(info.Last(), Assert.Single(solver.RuntimeMessages(GH_RuntimeMessageLevel.Error)));
            // Output 2 stays empty, so nothing is solved once the expiry message is given.
            Assert.Equal(0, solver.Params.Output[2].VolatileDataCount);
        }

        [Fact]
        public void BehindTheExpiryCheck_SolvesOpenShapesAndRefusesClosedOnes()
        {
            Assert.True(Guid.TryParse(SolveCylinder(), out _));

            // A single quad whose corners rise from Z 0 to Z 1 along Y, which makes it a flat but
            // tilted rectangle with open edges.
            var patch = new Mesh();
            patch.Vertices.Add(0, 0, 0);
            patch.Vertices.Add(4, 0, 0);
            patch.Vertices.Add(4, 3, 1);
            patch.Vertices.Add(0, 3, 1);
            patch.Faces.AddFace(0, 1, 2, 3);
            // Starting at -1 means that the check on 945 proves HandleMesh writes 0 into the error
            // code.
            int errCode = -1;
            Assert.True(Guid.TryParse(Utility.HandleMesh(patch, Plane.Unset, 0, 0.001, ref errCode), out _));
            Assert.Equal(0, errCode);

            var handleBrep = typeof(ShapeSolverComponent).GetMethod("HandleBrep", BindingFlags.NonPublic | BindingFlags.Instance);
            // The third slot stands for the by-ref error code. Invoke writes its value back into
            // args, so after the closed sphere is refused, args[2] holds 1.
            var args = new object[] { Brep.CreateFromSphere(new Sphere(Point3d.Origin, 3)), Plane.Unset, null };
            Assert.Null(handleBrep.Invoke(new ShapeSolverComponent(), args));
            Assert.Equal(1, args[2]);
        }

        [Theory]
        [InlineData(false, 2.0)]
        [InlineData(true, 1.0)]
        public void PlaceBorder_ByTwoLinesGivesTheUnrolledRectangle(bool area, double scale)
        {
            // line1 is 20 long, twice the 10 of Line0. The expected scale is 2 when area is false
            // and 1 when it is true.
            var (doc, map, _) = MapCylinder(new Line(new Point3d(0, 0, 0), new Point3d(0, 2 * Height, 0)), area);
            doc.NewSolution(false);

            Assert.IsType<MapData>(Assert.Single(Items(map.Params.Output[0])));
            var border = Assert.IsAssignableFrom<Curve>(Assert.Single(Items(map.Params.Output[1])));
            Assert.True(border.IsClosed);
            var box = border.GetBoundingBox(true);
            // At scale 2 the box is about 62.73 by 20, and at scale 1 it is about 31.365 by 10.
            Assert.Equal(UnrolledWidth * scale, box.Max.X - box.Min.X, 6);
            Assert.Equal(Height * scale, box.Max.Y - box.Min.Y, 6);
            Assert.Equal(0, box.Max.Z - box.Min.Z, 9);
            Assert.True(border.TryGetPolyline(out var corners));
            // Every corner must lie within 1e-6 of a side of the bounding box, so no vertex of the
            // border falls inside the rectangle.
            Assert.All(corners, p => Assert.True(Math.Min(Math.Min(Math.Abs(p.X - box.Min.X), Math.Abs(p.X - box.Max.X)), Math.Min(Math.Abs(p.Y - box.Min.Y), Math.Abs(p.Y - box.Max.Y))) < 1e-6));
        }

        [Fact]
        public void PlaceBorder_ErrorPaths()
        {
            var map = new ShapeMapComponent();
            // The two SolveData values sit in branches {0} and {1}, while both lines sit only in
            // {0}. It is this mismatch that the expected error rejects.
            map.Params.Input[0].AddVolatileData(new GH_Path(0), 0, new SolveData(SolveCylinder()));
            map.Params.Input[0].AddVolatileData(new GH_Path(1), 0, new SolveData(SolveCylinder()));
            Give(map.Params.Input[1], Line0);
            Give(map.Params.Input[2], Line0);
            var doc = NewDocument(map);
            doc.NewSolution(false);
            Assert.StartsWith("Make sure that the data structures", Assert.Single(map.RuntimeMessages(GH_RuntimeMessageLevel.Error)));
            Assert.Equal(0, map.Params.Output[0].VolatileDataCount);

            // Give clears branch {1} as well, and a string is not SolveData. Messages are cleared
            // at each solution, so the earlier error does not carry over.
            Give(map.Params.Input[0], "not solve data");
            doc.NewSolution(false);
            Assert.Empty(map.RuntimeMessages(GH_RuntimeMessageLevel.Error));
            Assert.Equal(0, map.Params.Output[0].VolatileDataCount + map.Params.Output[1].VolatileDataCount);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void MapToShape_MapsPointsAndLinesOntoTheCylinder(bool useTasks)
        {
            var (doc, _, toShape) = MapCylinder(new Line(new Point3d(0, 0, 0), new Point3d(0, Height, 0)));
            // With tasks on, the iterations run twice, a collecting pass and then a result pass,
            // and the assertions below must hold both ways.
            toShape.UseTasks = useTasks;
            var inside = new Point3d(-3, 5, 0);
            // Three items give three iterations. The single MapData on input 0 is reused for each
            // of them, and the line is wrapped as a GH_Curve on output.
            Give(toShape.Params.Input[1], inside, new Point3d(100, 100, 0), new Line(new Point3d(-10, 2, 0), new Point3d(10, 8, 0)));
            Give(toShape.Params.Input[3], true);
            doc.NewSolution(false);

            var geometry = Items(toShape.Params.Output[0]);
            var point = ((GH_Point)geometry[0]).Value;
            // The flat Y of 5 is expected to come back as Z 5, on the wall at radius 5.
            Assert.Equal(Radius, AxisDistance(point), 1);
            Assert.Equal(5, point.Z, 6);
            var normal = (Vector3d)Items(toShape.Params.Output[1])[0];
            // The absolute value is used, so the normal may point inward or outward as long as it
            // is radial.
            Assert.Equal(1, Math.Abs(normal * new Vector3d(point.X, point.Y, 0) / AxisDistance(point)), 2);

            // The point at (100, 100) lies outside the placed map. It leaves a null at index 1
            // rather than shifting the curve to index 1.
            Assert.Null(geometry[1]);
            Assert.Contains("One or more geometries failed to map to the target.", toShape.RuntimeMessages(GH_RuntimeMessageLevel.Warning));

            var curve = ((GH_Curve)geometry[2]).Value;
            // Eleven samples, at normalized parameters 0, 0.1, …, 1, must all lie on the wall.
            Assert.All(Enumerable.Range(0, 11), i => Assert.Equal(Radius, AxisDistance(curve.PointAt(curve.Domain.ParameterAt(i / 10.0))), 1));
            // The line's Y runs from 2 to 8, and that becomes its height on the cylinder, from Z 2
            // to Z 8.
            Assert.Equal(2, curve.PointAtStart.Z, 6);
            Assert.Equal(8, curve.PointAtEnd.Z, 6);
        }

        [Fact]
        public void MapToShape_RefusesTwoMapDataInOneBranch()
        {
            var toShape = new MapToShape();
            // Both MapData values are placed in the same branch {0}, which is the case that must
            // be refused.
            Give(toShape.Params.Input[0], new MapData("a"), new MapData("b"));
            Give(toShape.Params.Input[1], Point3d.Origin);
            NewDocument(toShape).NewSolution(false);
            Assert.Contains("Make sure that each MapData is in a separate branch.", toShape.RuntimeMessages(GH_RuntimeMessageLevel.Error));
            Assert.Equal(0, toShape.Params.Output[0].VolatileDataCount);
        }

        [Fact]
        public void MapToBorder_IsTheInverseOfMapToShape()
        {
            var toBorder = new MapToBorder();
            // toBorder is passed as a component in between, so the solve order is map, then
            // toBorder, then toShape.
            var (doc, map, toShape) = MapCylinder(new Line(new Point3d(0, 0, 0), new Point3d(0, Height, 0)), false, toBorder);
            toBorder.Params.Input[0].AddSource(map.Params.Output[0]);
            // toShape maps toBorder's flat result back onto the cylinder, so the point makes a
            // full round trip.
            toShape.Params.Input[1].AddSource(toBorder.Params.Output[0]);
            // A point on the wall at y = -5, at height 3.
            var onShape = new Point3d(0, -Radius, 3);
            Give(toBorder.Params.Input[1], onShape);
            doc.NewSolution(false);

            var flat = ((GH_Point)Items(toBorder.Params.Output[0]).Single()).Value;
            Assert.Equal(0, flat.Z, 9);
            Assert.Equal(3, flat.Y, 6);
            var back = ((GH_Point)Items(toShape.Params.Output[0]).Single()).Value;
            // The round trip is not exact, so 0.03 is allowed.
            Assert.True(back.DistanceTo(onShape) < 0.03);
        }

        [Fact]
        public void CachedData_IsDroppedWhenNoComponentHoldsIt()
        {
            var (doc, map, toShape) = MapCylinder(new Line(new Point3d(0, 0, 0), new Point3d(0, Height, 0)));
            Give(toShape.Params.Input[1], new Point3d(-3, 5, 0));
            doc.NewSolution(false);
            Assert.IsType<GH_Point>(Items(toShape.Params.Output[0]).Single());

            var mapData = (MapData)Items(map.Params.Output[0]).Single();
            // The cached map is used directly through mapData.Id, outside any component.
            Assert.True(PointUtility.MapPointToTarget(new Point3d(-3, 5, 0), out _, out _, mapData.Id, false, false));
            doc.NewSolution(false);
            // Solving the same document again with the same SolveData is expected to give this
            // single error.
            Assert.Equal("An error occurred.", Assert.Single(map.RuntimeMessages(GH_RuntimeMessageLevel.Error)));
            // The document's ID is recorded in the static ClearCacheHandledDocList.
            Assert.Contains(doc.DocumentID, ShapeMapInfo.ClearCacheHandledDocList);
            NewDocument(new ShapeMapComponent()).NewSolution(false);
            // The event's delegate is read by reflection to count its handlers. Solving a second
            // document must not subscribe a second one.
            var removed = (Delegate)typeof(GH_DocumentServer).GetField("DocumentRemoved", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Instances.DocumentServer);
            Assert.Single(removed.GetInvocationList());

            // Removing the document raises DocumentRemoved, and its ID is then expected to leave
            // the list.
            Instances.DocumentServer.RemoveDocument(doc);
            Assert.DoesNotContain(doc.DocumentID, ShapeMapInfo.ClearCacheHandledDocList);
        }

        [Fact]
        public void PlaceBorder_ByPointAndPlane()
        {
            var plane = new Plane(new Point3d(0, 0, 50), Vector3d.XAxis, Vector3d.YAxis);
            // (-5, 0, 5) is the midpoint of Line0, on the cylinder wall.
            var id = Utility.GetShapeMapBorderPointPlane(SolveCylinder(), new Point3d(-Radius, 0, Height / 2), plane, 1.0, out var curves);

            Assert.True(Guid.TryParse(id, out _));
            var box = Assert.Single(curves).GetBoundingBox(true);
            Assert.Equal(50, box.Min.Z, 9);
            Assert.Equal(50, box.Max.Z, 9);
            // With 1.0, the expected area is the unrolled width times Height, about 31.365 × 10 ≈
            // 313.65.
            Assert.Equal(UnrolledWidth * Height, (box.Max.X - box.Min.X) * (box.Max.Y - box.Min.Y), 6);
            // The border lies in the plane at Z 50 and encloses the plane's origin (0, 0, 50).
            Assert.True(box.Contains(plane.Origin));
        }
    }
}

// A short host, doing Grasshopper's part: it opens a Rhino .3dm file and solves its shapes with ShapeSolver.
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.FileIO;
using Rhino.Geometry;
using ShapeMap;
using ShapeMap.Components;
using System;

namespace ShapeMap.Example
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            File3dm file = null;
            try
            {
                // Only a single argument is read. With none or several, file stays null and the
                // usage message follows, just as when File3dm.Read throws or returns null.
                file = args.Length == 1 ? File3dm.Read(args[0]) : null;
            }
            catch (Exception)
            {
            }
            if (file == null)
            {
                Console.Error.WriteLine("Can't read a Rhino .3dm file: usage ShapeMap.Example.exe FILE.3dm");
                return 1;
            }

            Console.WriteLine(new ShapeMapInfo().Name);
            var solver = new ShapeSolverComponent();
            var doc = new GH_Document();
            Instances.DocumentServer.AddDocument(doc);
            doc.AddObject(solver, false);
            int count = 0;
            foreach (var obj in file.Objects)
            {
                // Only breps, surfaces and meshes go to the solver, and any other object in the
                // file is skipped without notice.
                if (obj.Geometry is Brep || obj.Geometry is Surface || obj.Geometry is Mesh)
                {
                    // Every shape goes into branch {0} at the next index, and count advances only
                    // for accepted objects. A file holding a curve and then two breps gives items
                    // 0 and 1.
                    solver.Params.Input[0].AddVolatileData(new GH_Path(0), count++, obj.Geometry);
                }
            }
            doc.NewSolution(false);

            foreach (var output in solver.Params.Output)
            {
                foreach (var item in output.VolatileData.AllData(true))
                {
                    Console.WriteLine($"{output.Name}: {item}");
                }
            }
            // Every level, Blank included, is asked for its messages, so each message the solver
            // added is printed once under its level.
            foreach (GH_RuntimeMessageLevel level in Enum.GetValues(typeof(GH_RuntimeMessageLevel)))
            {
                foreach (var message in solver.RuntimeMessages(level))
                {
                    Console.WriteLine($"{level}: {message}");
                }
            }
            return 0;
        }
    }
}

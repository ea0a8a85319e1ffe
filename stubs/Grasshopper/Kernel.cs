// Stand-in for Grasshopper's kernel (Grasshopper, Grasshopper.Kernel): a plain host that holds documents,
// registers each component's parameters and solves the components in the order they were added.
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Grasshopper
{
    public static class Instances
    {
        public static GH_DocumentServer DocumentServer { get; } = new GH_DocumentServer();
        public static GH_Document ActiveDocument { get; internal set; }
    }
}

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list, tree }

    public enum GH_Exposure { hidden, primary, secondary }

    public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }

    public class GH_SolutionEventArgs : EventArgs { }

    public interface IGH_DocumentObject
    {
        Guid ComponentGuid { get; }
    }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => null;
        public virtual Bitmap Icon => null;
        public virtual string Description => null;
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => null;
        public virtual string AuthorContact => null;
    }

    public class GH_DocumentServer : IEnumerable<GH_Document>
    {
        private readonly List<GH_Document> _documents = new List<GH_Document>();

        public delegate void DocumentRemovedEventHandler(GH_DocumentServer sender, GH_Document doc);

        public event DocumentRemovedEventHandler DocumentRemoved;

        public void AddDocument(GH_Document doc)
        {
            _documents.Add(doc);
            Instances.ActiveDocument = doc;
        }

        public void RemoveDocument(GH_Document doc)
        {
            _documents.Remove(doc);
            DocumentRemoved?.Invoke(this, doc);
        }

        public IEnumerator<GH_Document> GetEnumerator() => _documents.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GH_Document
    {
        public Guid DocumentID { get; } = Guid.NewGuid();

        public List<IGH_DocumentObject> Objects { get; } = new List<IGH_DocumentObject>();

        public event EventHandler<GH_SolutionEventArgs> SolutionEnd;

        public bool AddObject(IGH_DocumentObject obj, bool update)
        {
            Objects.Add(obj);
            return true;
        }

        /// <summary>
        /// expireAllObjects is ignored, so every component is solved on every call, in the order
        /// the components were added. Grasshopper solves only expired objects, and it solves a
        /// component's sources before that component whatever order they were added in.
        /// </summary>
        public void NewSolution(bool expireAllObjects)
        {
            foreach (var component in Objects.OfType<GH_Component>())
            {
                component.ComputeData();
            }
            SolutionEnd?.Invoke(this, new GH_SolutionEventArgs());
        }
    }

    public interface IGH_Param
    {
        string Name { get; }
        GH_ParamAccess Access { get; }
        bool Optional { get; set; }
        IGH_Structure VolatileData { get; }
        int VolatileDataCount { get; }
        void ClearData();
        void AddVolatileData(GH_Path path, int index, object data);
        void AddVolatileDataTree(IGH_Structure tree);
        void AddSource(IGH_Param source);
    }

    /// <summary>
    /// A parameter's data tree and sources; a registered default value is its data until other data is given.
    /// </summary>
    public class GH_Param : IGH_Param
    {
        private readonly GH_Structure<object> _data = new GH_Structure<object>();
        private readonly List<IGH_Param> _sources = new List<IGH_Param>();

        public string Name { get; internal set; }
        public GH_ParamAccess Access { get; internal set; }
        public bool Optional { get; set; }
        public IGH_Structure VolatileData => _data;
        public int VolatileDataCount => _data.DataCount;

        protected virtual object Wrap(object data) => data;

        public void ClearData() => _data.Clear();

        public void AddVolatileData(GH_Path path, int index, object data)
        {
            var branch = _data.EnsurePath(path);
            while (branch.Count <= index)
            {
                branch.Add(null);
            }
            branch[index] = Wrap(data);
        }

        internal void Append(GH_Path path, object data) => _data.Append(Wrap(data), path);

        public void AddVolatileDataTree(IGH_Structure tree)
        {
            foreach (var path in tree.Paths)
            {
                foreach (var item in tree.get_Branch(path))
                {
                    Append(path, item);
                }
            }
        }

        public void AddSource(IGH_Param source) => _sources.Add(source);

        internal void CollectData()
        {
            if (_sources.Count == 0)
            {
                return;
            }
            ClearData();
            foreach (var source in _sources)
            {
                AddVolatileDataTree(source.VolatileData);
            }
        }
    }

    public abstract class GH_ParamManager
    {
        private readonly List<IGH_Param> _params;

        internal GH_ParamManager(List<IGH_Param> parameters)
        {
            _params = parameters;
        }

        public IGH_Param this[int index] => _params[index];

        /// <summary>
        /// The nickname and description are dropped and only name and access are kept, whereas a
        /// Grasshopper parameter stores all three names.
        /// </summary>
        public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_GenericObject(), name, access);
        public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Geometry(), name, access);

        protected int Add(GH_Param param, string name, GH_ParamAccess access, object defaultValue = null)
        {
            param.Name = name;
            param.Access = access;
            if (defaultValue != null)
            {
                param.AddVolatileData(new GH_Path(0), 0, defaultValue);
            }
            _params.Add(param);
            return _params.Count - 1;
        }
    }

    public class GH_InputParamManager : GH_ParamManager
    {
        internal GH_InputParamManager(List<IGH_Param> parameters) : base(parameters) { }

        public int AddLineParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Line(), name, access);
        public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Plane(), name, access);
        public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default) => Add(new Param_Boolean(), name, access, @default);
        public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default) => Add(new Param_Integer(), name, access, @default);
        public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default) => Add(new Param_Number(), name, access, @default);
    }

    public class GH_OutputParamManager : GH_ParamManager
    {
        internal GH_OutputParamManager(List<IGH_Param> parameters) : base(parameters) { }

        public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Curve(), name, access);
        public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_String(), name, access);
        public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Integer(), name, access);
        public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Vector(), name, access);
    }

    public class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();
    }

    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool SetData(int index, object data);
        bool SetDataList(int index, IEnumerable data);
    }

    /// <summary>
    /// One iteration's input items, and the path under which its outputs are set.
    /// </summary>
    internal class GH_IterationDataAccess : IGH_DataAccess
    {
        private readonly GH_Component _component;
        private readonly GH_Path _path;
        private readonly object[] _items;

        internal GH_IterationDataAccess(GH_Component component, GH_Path path, object[] items)
        {
            _component = component;
            _path = path;
            _items = items;
        }

        /// <summary>
        /// Converts only by unwrapping goo through ScriptVariable or between primitive types. A
        /// failed conversion returns false without a runtime message, whereas Grasshopper's GetData
        /// also casts through its goo types and reports a failed conversion on the component.
        /// </summary>
        public bool GetData<T>(int index, ref T destination)
        {
            object item = _items[index];
            if (item is IGH_Goo goo && !(item is T))
            {
                item = goo.ScriptVariable();
            }
            if (item is T value)
            {
                destination = value;
                return true;
            }
            if (item != null && item.GetType().IsPrimitive && typeof(T).IsPrimitive)
            {
                destination = (T)Convert.ChangeType(item, typeof(T));
                return true;
            }
            return false;
        }

        public bool SetData(int index, object data)
        {
            ((GH_Param)_component.Params.Output[index]).Append(_path, data);
            return true;
        }

        public bool SetDataList(int index, IEnumerable data)
        {
            foreach (var item in data ?? new object[0])
            {
                SetData(index, item);
            }
            return true;
        }
    }

    public abstract class GH_Component : IGH_DocumentObject
    {
        private readonly Dictionary<GH_RuntimeMessageLevel, List<string>> _messages = new Dictionary<GH_RuntimeMessageLevel, List<string>>();

        /// <summary>
        /// The five strings are not stored here, whereas Grasshopper keeps them as the component's
        /// name, nickname, description, category and subcategory.
        /// </summary>
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        {
            RegisterInputParams(new GH_InputParamManager(Params.Input));
            RegisterOutputParams(new GH_OutputParamManager(Params.Output));
        }

        public GH_ComponentParamServer Params { get; } = new GH_ComponentParamServer();
        public int RunCount { get; private set; }

        public abstract Guid ComponentGuid { get; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap Icon => null;

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);
        protected virtual void BeforeSolveInstance() { }
        protected virtual void AfterSolveInstance() { }

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            if (!_messages.ContainsKey(level))
            {
                _messages[level] = new List<string>();
            }
            _messages[level].Add(text);
        }

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) => _messages.TryGetValue(level, out var list) ? list : new List<string>();

        /// <summary>
        /// Solves the component once in its document's solution.
        /// </summary>
        public void ComputeData()
        {
            _messages.Clear();
            foreach (var output in Params.Output)
            {
                output.ClearData();
            }
            bool collected = true;
            foreach (GH_Param input in Params.Input)
            {
                input.CollectData();
                if (!input.Optional && input.VolatileDataCount == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {input.Name} failed to collect data");
                    collected = false;
                }
            }
            if (!collected)
            {
                return;
            }
            BeforeSolveInstance();
            SolveIterations();
            AfterSolveInstance();
        }

        /// <summary>
        /// One SolveInstance per branch and item; an input with fewer branches or items keeps its last.
        /// </summary>
        internal virtual void SolveIterations()
        {
            RunCount = 0;
            var inputs = Params.Input.Select(input => input.VolatileData).ToList();
            var lead = inputs.OrderByDescending(tree => tree.PathCount).First();
            // Access is never read here, so every input gets one item per iteration even when it
            // was registered for list or tree access. Grasshopper gives a list-access input its
            // whole branch in each iteration.
            for (int b = 0; b < Math.Max(1, lead.PathCount); b++)
            {
                var path = lead.PathCount > 0 ? lead.Paths[b] : new GH_Path(0);
                var branches = inputs.Select(tree => tree.PathCount == 0 ? new object[0] : tree.get_Branch(tree.Paths[Math.Min(b, tree.PathCount - 1)])).ToList();
                int items = Math.Max(1, branches.Max(branch => branch.Count));
                for (int i = 0; i < items; i++)
                {
                    RunCount++;
                    var data = branches.Select(branch => branch.Count == 0 ? null : branch[Math.Min(i, branch.Count - 1)]).ToArray();
                    SolveInstance(new GH_IterationDataAccess(this, path, data));
                }
            }
        }
    }

    /// <summary>
    /// With UseTasks, a first pass (InPreSolve) collects TaskList, and a second hands out the results in order.
    /// </summary>
    public abstract class GH_TaskCapableComponent<T> : GH_Component
    {
        private int _resultIndex;

        protected GH_TaskCapableComponent(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        public bool UseTasks { get; set; }
        protected bool InPreSolve { get; private set; }
        protected List<Task<T>> TaskList { get; } = new List<Task<T>>();
        /// <summary>
        /// This token is never cancelled. In Grasshopper, the token a task-capable component
        /// receives is cancelled when the solution is aborted.
        /// </summary>
        protected CancellationToken CancelToken { get; } = CancellationToken.None;

        internal override void SolveIterations()
        {
            if (!UseTasks)
            {
                base.SolveIterations();
                return;
            }
            TaskList.Clear();
            InPreSolve = true;
            base.SolveIterations();
            InPreSolve = false;
            _resultIndex = 0;
            base.SolveIterations();
        }

        protected bool GetSolveResults(IGH_DataAccess DA, out T result)
        {
            if (!UseTasks || InPreSolve || _resultIndex >= TaskList.Count)
            {
                result = default;
                return false;
            }
            result = TaskList[_resultIndex++].Result;
            return true;
        }
    }
}

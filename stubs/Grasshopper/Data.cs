// Stand-in for Grasshopper's data trees (Grasshopper.Kernel.Data): paths and branches of items.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Grasshopper.Kernel.Data
{
    public class GH_Path
    {
        public GH_Path(params int[] indices)
        {
            Indices = indices;
        }

        public int[] Indices { get; }

        public override bool Equals(object obj) => obj is GH_Path other && Indices.SequenceEqual(other.Indices);

        public override int GetHashCode() => Indices.Aggregate(17, (hash, index) => hash * 31 + index);

        public override string ToString() => "{" + string.Join(";", Indices) + "}";
    }

    public interface IGH_Structure
    {
        int PathCount { get; }
        IList<GH_Path> Paths { get; }
        int DataCount { get; }
        IList<IList> StructureProxy { get; }
        IList get_Branch(GH_Path path);
        IEnumerable<object> AllData(bool skipNulls);
    }

    /// <summary>
    /// Branches kept in the order their paths were first given.
    /// </summary>
    public class GH_Structure<T> : IGH_Structure
    {
        /// <summary>
        /// Paths here stay in the order they were first given, while Grasshopper's GH_Structure
        /// keeps them sorted, so Paths and AllData can come out in a different order there.
        /// </summary>
        private readonly List<GH_Path> _paths = new List<GH_Path>();
        private readonly List<List<T>> _branches = new List<List<T>>();

        public int PathCount => _paths.Count;
        public IList<GH_Path> Paths => _paths;
        public int DataCount => _branches.Sum(branch => branch.Count);
        public IList<IList> StructureProxy => _branches.Cast<IList>().ToList();

        public IList get_Branch(GH_Path path)
        {
            int i = _paths.IndexOf(path);
            return i < 0 ? null : _branches[i];
        }

        internal List<T> EnsurePath(GH_Path path)
        {
            int i = _paths.IndexOf(path);
            if (i >= 0)
            {
                return _branches[i];
            }
            _paths.Add(path);
            _branches.Add(new List<T>());
            return _branches[_branches.Count - 1];
        }

        public void Append(T data, GH_Path path) => EnsurePath(path).Add(data);

        public void AppendRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);

        public IEnumerable<object> AllData(bool skipNulls) => _branches.SelectMany(branch => branch).Cast<object>().Where(item => !skipNulls || item != null);

        internal void Clear()
        {
            _paths.Clear();
            _branches.Clear();
        }
    }
}

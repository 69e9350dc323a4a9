// Stand-in for Grasshopper.Kernel.Data (Grasshopper SDK): paths and data trees.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    public partial class GH_Path : IComparable<GH_Path>
    {
        public int[] Indices { get; }
        public GH_Path() { Indices = new[] { 0 }; }
        public GH_Path(params int[] indices) { Indices = indices.ToArray(); }
        public int Length => Indices.Length;
        public int this[int index] => Indices[index];
        public override string ToString() => "{" + string.Join(";", Indices) + "}";
        public override bool Equals(object obj) => obj is GH_Path p && p.Indices.SequenceEqual(Indices);
        public override int GetHashCode() => Indices.Aggregate(17, (h, i) => h * 31 + i);
        public int CompareTo(GH_Path other)
        {
            for (int i = 0; i < Math.Min(Length, other.Length); i++)
                if (Indices[i] != other.Indices[i]) return Indices[i].CompareTo(other.Indices[i]);
            return Length.CompareTo(other.Length);
        }
    }

    public partial interface IGH_Structure
    {
        IList<GH_Path> Paths { get; }
        int PathCount { get; }
        int DataCount { get; }
        IList get_Branch(GH_Path path);
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
    }

    public partial class GH_Structure<T> : IGH_Structure where T : IGH_Goo
    {
        private readonly SortedDictionary<GH_Path, List<T>> _branches = new SortedDictionary<GH_Path, List<T>>();

        public GH_Structure() { }

        public IList<GH_Path> Paths => _branches.Keys.ToList();
        public IList<List<T>> Branches => _branches.Values.ToList();
        public int PathCount => _branches.Count;
        public int DataCount => _branches.Values.Sum(b => b.Count);
        public List<T> this[GH_Path path] => _branches.TryGetValue(path, out var b) ? b : null;
        public IList get_Branch(GH_Path path) => this[path];
        public List<T> get_Branch(int index) => Branches[index];
        public IEnumerable<T> AllData(bool skipNulls) => _branches.Values.SelectMany(b => b).Where(x => !skipNulls || x != null);
        IEnumerable<IGH_Goo> IGH_Structure.AllData(bool skipNulls) => AllData(skipNulls).Cast<IGH_Goo>();

        public List<T> EnsurePath(GH_Path path)
        {
            if (!_branches.TryGetValue(path, out var b)) { b = new List<T>(); _branches[path] = b; }
            return b;
        }
        public List<T> EnsurePath(params int[] path) => EnsurePath(new GH_Path(path));
        public void Append(T data) => EnsurePath(new GH_Path(0)).Add(data);
        public void Append(T data, GH_Path path) => EnsurePath(path).Add(data);
        public void Clear() => _branches.Clear();
        public override string ToString() => $"Tree (PathCount={PathCount} DataCount={DataCount})";
    }
}

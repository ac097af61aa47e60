/*
 * Maps tree node ids to integer leaf ids supplied by the caller, stored as a flat list of (Tree,
 * Leaf) pairs. Add only appends and marks the list unsorted. The next search, or Prepare, sorts it
 * by tree id and then by the leaf name that the GetName delegate returns. After sorting, a binary
 * search finds a named leaf in a tree or the first leaf of a tree. Leaf ids are stored one higher
 * than given so that inner 0 can mark the search probe, whose name the comparer takes from its own
 * field instead of from GetName. GetName must be set before anything is sorted or searched.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Explorer.Engine
{
    public class NameTreeLeafMap
    {
        /// <summary>
        /// Turns an outer leaf id into the name that sorting and Find compare.
        /// </summary>
        public NameProvider GetName;

        public delegate string NameProvider(int id);

        /// <summary>
        /// Tree holds a NameTree.Id and Leaf holds the shifted inner id.
        /// </summary>
        protected struct LeafEntry
        {
            public int Tree;
            public int Leaf;
        }

        private List<LeafEntry> _map;
        private bool _sorted;

        #region IdConverns

        /// <summary>
        /// The shift keeps every stored Leaf nonzero: outer 0 is stored as 1 and read back as 0.
        /// </summary>
        private static int OuterToInner(int id) { return id + 1; }
        private static int InnerToOuter(int id) { return id - 1; }

        #endregion

        /// <summary>
        /// Sorts first if needed, then searches for a probe with Leaf 0 whose name is leafName. It
        /// returns the index of a matching pair, or the bitwise complement of the insertion point.
        /// The name comparison is string.Compare, which is case-sensitive, unlike NameTree lookups.
        /// </summary>
        private int BinarySearch(int treeId, string leafName)
        {
            Comparer comparer = new Comparer(this, leafName);
            if (!_sorted)
            {
                _sorted = true;
                _map.Sort(comparer);
            }
            LeafEntry item;
            item.Tree = treeId;
            item.Leaf = 0;
            return _map.BinarySearch(item, comparer);
        }

        /// <summary>
        /// With an empty probe name the search lands at the start of the tree's run when no leaf
        /// there has an empty name.
        /// </summary>
        private int BinarySearch(int treeId)
        {
            return BinarySearch(treeId, String.Empty);
        }

        public void Prepare()
        {
            if (!_sorted)
            {
                _sorted = true;
                _map.Sort(new Comparer(this));
            }
        }

        public NameTreeLeafMap(int capacity)
        {
            _map = new List<LeafEntry>(capacity);
        }

        public int Count
        {
            get { return _map.Count; }
        }

        /// <summary>
        /// Every Add clears _sorted, so the next search sorts the whole list again.
        /// </summary>
        private void Add(int treeId, int leafId)
        {
            LeafEntry item;
            item.Tree = treeId;
            item.Leaf = OuterToInner(leafId);
            _map.Add(item);
            _sorted = false;
        }

        private IEnumerable<int> GetEnumerator(int treeId)
        {
            return new LeafEnumerator(this, treeId);
        }

        #region Members

        public IEnumerable<int> GetEnumerator(NameTree tree)
        {
            return GetEnumerator(tree.Id);
        }

        public void Add(NameTree tree, int leafId)
        {
            Add(tree.Id, leafId);
        }

        /// <summary>
        /// A null tree, or a name not found, gives false with leafId 0. If the tree has two leaves
        /// with the same name, either one may be returned.
        /// </summary>
        public bool Find(NameTree tree, string leafName, out int leafId)
        {
            if (tree == null)
            {
                leafId = 0;
                return false;
            }
            int i = BinarySearch(tree.Id, leafName);
            if (i < 0)
            {
                leafId = 0;
                return false;
            }
            else
            {
                leafId = InnerToOuter(_map[i].Leaf);
                return true;
            }
        }

        #endregion

        /// <summary>
        /// Orders by tree id first and then by leaf name.
        /// </summary>
        private class Comparer : Comparer<LeafEntry>
        {
            private NameTreeLeafMap _parent;
            private string _nullName;

            public Comparer(NameTreeLeafMap parent, string nullName)
            {
                _parent = parent;
                _nullName = nullName;
            }
            public Comparer(NameTreeLeafMap parent)
            {
                _parent = parent;
            }

            /// <summary>
            /// Id 0 is the probe, whose name comes from _nullName; the one-argument constructor
            /// leaves that null.
            /// </summary>
            private string GetName(int id)
            {
                if (id == 0)
                    return _nullName;
                else
                    return _parent.GetName(InnerToOuter(id));
            }

            public override int Compare(LeafEntry x, LeafEntry y)
            {
                int d = x.Tree - y.Tree;
                if (d == 0)
                    return string.Compare(GetName(x.Leaf), GetName(y.Leaf));
                else
                    return d;
            }
        }

        /// <summary>
        /// Finds the start of one tree's run once, in the constructor. MoveNext then walks forward
        /// while Tree still matches. Example: for the sorted list (1,a) (2,b) (2,c) (3,d) and tree
        /// 2, the probe (2,"") is not found and ~i gives 1. The walk yields b and c and stops at
        /// (3,d).
        /// </summary>
        private class LeafEnumerator : IEnumerable<int>, IEnumerator<int>
        {
            private NameTreeLeafMap _parent;
            private int _firstIndex;
            private int _index;
            private bool _initialized;
            private int _treeId;

            public LeafEnumerator(NameTreeLeafMap parent, int treeId)
            {
                _parent = parent;
                _treeId = treeId;
                int i = _parent.BinarySearch(_treeId);
                // A negative result is complemented into the insertion point, the first pair not
                // ordered before the probe.
                if (i < 0)
                    i = ~i;
                _firstIndex = i;
                Reset();
            }

            #region Members

            public IEnumerator<int> GetEnumerator()
            {
                return this;
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return this;
            }

            public int Current
            {
                get { return InnerToOuter(_parent._map[_index].Leaf); }
            }

            object IEnumerator.Current
            {
                get { return InnerToOuter(_parent._map[_index].Leaf); }
            }

            public void Dispose()
            {
            }

            public bool MoveNext()
            {
                // The first call starts at _firstIndex. Reset only clears the flag, so a new pass
                // restarts from the same position.
                if (!_initialized)
                {
                    _initialized = true;
                    _index = _firstIndex;
                }
                else _index++;
                if (_index < _parent._map.Count && _parent._map[_index].Tree == _treeId)
                    return true;
                return false;
            }

            public void Reset()
            {
                _initialized = false;
            }

            #endregion
        }
    }
}

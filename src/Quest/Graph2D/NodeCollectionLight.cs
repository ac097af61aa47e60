/*
 * Provides a scratch list of nodes with no Link/Unlink hooks, so adding or removing nodes never
 * touches their Index. NodeCollection uses it to deduplicate and queue nodes for BringToFront.
 * Bounds is recomputed on every read, with no cache. The indexer setter and Select throw
 * NotSupportedException. It doubles as an IComparer that orders nodes by their Index for Sort.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using System.Drawing;
using System.Linq;

namespace Quest.Graph2D
{
    //This class contains a copy of nodes in NodeCollection and not a reference!
    internal class NodeCollectionLight : INodeList, IComparer<Node>
    {
        #region Private Fields
        private List<Node> _items = new List<Node>();
        #endregion

        #region Constructors

        public NodeCollectionLight()
        {
        }

        /// <summary>
        /// Adds the nodes in enumeration order; Clone relies on this, so a clone holds the same
        /// Node objects.
        /// </summary>
        public NodeCollectionLight(IEnumerable<Node> source)
        {
            foreach (Node node in source)
                Add(node);
        }

        #endregion 

        #region Implementation of INodeList

        public int Count
        {
            get { return _items.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public Node this[int index]
        {
            get
            {
                return _items[index];
            }
            set
            {
                // Writing by index is not supported; use Add, Insert or Remove instead.
                throw new NotSupportedException();
            }
        }

        public INodeList Select(string filterExpression)
        {
            throw new NotSupportedException();
        }

        #endregion

        #region Implementation of IComparer<Node>

        /// <summary>
        /// Subtracting the indexes orders nodes by ascending Index. Example: Index 2 against 5
        /// gives -3. A node with NullIndex (-1) sorts before any node that is in a collection.
        /// </summary>
        public int Compare(Node x, Node y)
        {
            return x.Index - y.Index;
        }

        #endregion

        #region Implementation of ICollection<Node>

        /// <summary>
        /// After sorting, the nodes are in their slot order within the owning collection, which is
        /// the order in which NodeCollection paints them.
        /// </summary>
        public void Sort()
        {
            _items.Sort(0, Count, this);
        }

        #endregion

        #region Implementation of IList<Node>

        public int IndexOf(Node item)
        {
            return _items.IndexOf(item);
        }

        public void Insert(int index, Node item)
        {
            _items.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            _items.RemoveAt(index);
        }

        public void Add(Node item)
        {
            _items.Add(item);
        }

        public void Clear()
        {
            _items.Clear();
        }

        public bool Contains(Node item)
        {
            return _items.Contains(item);
        }

        public void CopyTo(Node[] array, int arrayIndex)
        {
            _items.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Removes only the first matching occurrence and returns false when the node is absent.
        /// BringToFront pairs this with Add to move a duplicate to the end.
        /// </summary>
        public bool Remove(Node item)
        {
            return _items.Remove(item);
        }

        /// <summary>
        /// Each entry in nodes removes at most one occurrence.
        /// </summary>
        public void Remove(INodeList nodes)
        {
            if (nodes != null)
                foreach (Node node in nodes)
                    Remove(node);
        }

        /// <summary>
        /// Walks every node on each read.
        /// </summary>
        public Rectangle Bounds
        {
            get { return NodeCollectionBase.CalculateBounds(this); }
        }

        #endregion

        #region Overrides of ObjectList

        public IEnumerator<Node> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _items.GetEnumerator();
        }
        #endregion

        #region Overrides of Object

        public object Clone()
        {
            return new NodeCollectionLight(this);
        }

        #endregion
    }
}

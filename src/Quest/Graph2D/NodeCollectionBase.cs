/*
 * Keeps an ordered list of nodes with a lazily computed bounding rectangle, plus virtual
 * Link/Unlink hooks that subclasses use to record each node's slot. Add, Insert, RemoveAt and the
 * indexer setter call Link/Unlink for the affected nodes and then Changed, which clears the valid
 * flag. Bounds recomputes on the next read. Insert and RemoveAt relink every node from the changed
 * index to the end, so stored indexes stay in step with list positions. IndexOf uses the node's
 * stored Index as a fast path before searching.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using System.Drawing;

namespace Quest.Graph2D
{
    /// <summary>
    /// A list of the nodes of a two-dimensional graph structure.
    /// </summary>
    public class NodeCollectionBase : INodeList
    {
        #region Private Fields
        private List<Node> _items = new List<Node>();
        private bool valid;
        private Rectangle _bounds;
        #endregion

        #region Implementation of ICloneable

        /// <summary>
        /// The clone holds the same Node objects, and it is a plain NodeCollectionBase whose Link
        /// does nothing, so cloning leaves each node's Index unchanged.
        /// </summary>
        public object Clone()
        {
            NodeCollectionBase clone = new NodeCollectionBase();
            foreach (var node in this)
                clone.Add(node);
            return clone;
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Every mutation ends here; an override that skips Invalidate would leave Bounds stale.
        /// </summary>
        protected virtual void Changed()
        {
            Invalidate();
        }

        protected virtual void Link(Node value, int index)
        {
        }

        protected virtual void Unlink(Node value)
        {
        }

        #endregion

        #region Implementation of ICollection<Node>

        public int Count
        {
            get { return _items.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// The new index is taken before the item is appended, so it is the new last slot. Example:
        /// with Count 3, the node is linked at 3.
        /// </summary>
        public virtual void Add(Node value)
        {
            var newIndex = Count;
            _items.Add(value);
            Link(value, newIndex);
            Changed();    
        }

        public bool Contains(Node item)
        {
            return _items.Contains(item);
        }

        public void CopyTo(Node[] array, int arrayIndex)
        {
            _items.CopyTo(array, arrayIndex);
        }

        #endregion

        #region Implementation of IEnumerable<Node>

        public IEnumerator<Node> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        #endregion

        #region Implementation of IList<Node>

        public int IndexOf(Node item)
        {
            // The stored Index is trusted only when the node at that slot is the same reference,
            // because a node's Index may have been set by a different collection. Otherwise this
            // falls back to a linear search.
            if (item == null)
                return -1;

            //INFO: If the item has an index that is within the range of this collection of Nodes
            // then check that index to see if the node actually is the one that matches the input.
            // This is all in an effort to minimize the usage of the IndexOf method, thus improving performance.
            if (item.Index != NodeCollection.NullIndex && item.Index >= 0 && item.Index < _items.Count)
            {
                var nodeAt = _items[item.Index];
                if (ReferenceEquals(nodeAt, item))
                    return item.Index;
            }

            return _items.IndexOf(item);
        }

        public void Insert(int index, Node item)
        {
            _items.Insert(index, item);
            // Inserting at 1 into four items shifts the old items 1..3 to 2..4, so slots 1..4 are
            // relinked.
            ValidateNodeIndexSequence(index); //Validate the indexes from here on.
            Changed();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        /// <summary>
        /// Removing from the end means no later nodes need relinking, and every node is still
        /// Unlinked.
        /// </summary>
        public void Clear()
        {
            while (Count > 0)
            {
                RemoveAt(Count - 1);
            }
        }

        public bool Remove(Node obj)
        {
            // Returns false without changing anything when the node is null or not in the list.
            var indexOf = IndexOf(obj);
            if (indexOf < 0) return false;
            RemoveAt(indexOf);
            return true;
        }

        public void Remove(INodeList nodes)
        {
            if (nodes != null)
                foreach (Node node in nodes)
                    Remove(node);
        }

        /// <summary>
        /// Each node is unlinked and then linked again at its current slot; with the default start
        /// of 0, every node is renumbered.
        /// </summary>
        private void ValidateNodeIndexSequence(int startIndex=0)
        {
            for (; startIndex < Count; startIndex++)
            {
                Node node = this[startIndex];
                Unlink(node);
                Link(node, startIndex);
            }
        }

        public void RemoveAt(int index)
        {
            // An out-of-range index is ignored rather than raising an exception.
            if (index >= 0 && index < Count)
            {
                // Unlink runs while the node is still in the list. Example: removing slot 2 of 5
                // moves items 3 and 4 to slots 2 and 3, and both are relinked.
                Unlink(this[index]);
                _items.RemoveAt(index);
                ValidateNodeIndexSequence(index); //Validate the indexes from here on.
                Changed();
            }
        } 

        public virtual Node this[int index]
        {
            get
            {
                return _items[index];
            }
            set
            {
                // Null may be stored and replaced; Count does not change. A null is never linked,
                // and a node being replaced is unlinked first.
                Node oldValue = _items[index];
                if (oldValue != null)
                    Unlink(oldValue);

                _items[index] = value;

                if (value != null)
                    Link(value, index);
                Changed();
            }
        }

        #endregion

        #region Implementation of INodeList

        public INodeList Select(string filterExpression)
        {
            var targetList = new NodeCollectionBase();
            foreach (var item in this)
            {
                // Keeps the nodes for which Node.Contains returns true. The result is a plain
                // NodeCollectionBase, so adding to it does not alter their Index.
                if(item.Contains(filterExpression))
                    targetList.Add(item);
            }
            return targetList;
        }

        #endregion 

        #region Implementation of IObjectList
        public virtual void Invalidate()
        {
            valid = false;
        }

        protected void Validate()
        {
            if (!valid)
            {
                valid = true;
                _bounds = CalculateBounds(this);
            }
        }

        public Rectangle Bounds
        {
            get
            {
                Validate();
                return _bounds;
            }
        }

        /// <summary>
        /// Starts from Rectangle.Empty and unions in each node's Bounds; an empty list yields
        /// Rectangle.Empty.
        /// </summary>
        public static Rectangle CalculateBounds(INodeList nodes)
        {
            Rectangle bounds = Rectangle.Empty;
            foreach (Node node in nodes)
                bounds = GraphicsTools.EmptySafeUnion(bounds, node.Bounds);
            return bounds;
        }

        #endregion
    }
}

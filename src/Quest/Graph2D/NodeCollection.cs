using System;
using System.Collections.Generic;
using System.Linq;


using System.Drawing;

namespace Quest.Graph2D
{
    /// <summary>
    /// The ordered collection of the nodes of a graph; the order is the ZOrder of the nodes.
    /// </summary>
    public class NodeCollection : NodeCollectionBase
    {
        #region Private Fields
        private IGraph pGraph;
        /// <summary>
        /// Marks a node that is not in any NodeCollection; Unlink sets it.
        /// </summary>
        public static int NullIndex = -1;
        /// <summary>
        /// Nesting depth of BeginUpdate and EndUpdate; BringToFront calls are queued while it is
        /// above zero.
        /// </summary>
        private int updateLevel;
        private INodeList bringToFrontQueue;
        #endregion
       
        
        #region Constructors

        public NodeCollection(IGraph owner)
        {
            pGraph = owner;
        }

        #endregion

        #region Protected Methods

        //This method should NEVER change the order of the items 
        protected override void Link(Node value, int index)
        {
            // Only records the slot; moving the item here would break ValidateNodeIndexSequence
            // and the setter.
            value.Index = index;
        }

        protected override void Unlink(Node value)
        {
            value.Index = NullIndex;
        }

        #endregion

        #region Public Methods

        #region Update Control

        /// <summary>
        /// Marks the beginning of an update.
        /// </summary>
        public void BeginUpdate()
        {
            if (updateLevel == 0)
            {
                // A new outermost update drops any queue left behind.
                bringToFrontQueue = null;
            }
            updateLevel++;
        }

        /// <summary>
        /// Marks the end of an update.
        /// </summary>
        public void EndUpdate()
        {
            updateLevel--;
            // Only the outermost EndUpdate applies the queued moves, all in one pass.
            if (updateLevel == 0)
            {
                if (bringToFrontQueue != null)
                {
                    BringToFront(bringToFrontQueue);
                    bringToFrontQueue = null;
                }
            }
        }
        #endregion

        #region ZOrder Methods        

        /// <summary>
        /// Ensures that the given nodes are closest to the front.
        /// </summary>
        /// <remarks>
        /// When multiple nodes are given, this method inspects and takes 
        /// into account the ZOrder of the given nodes.
        /// </remarks>
        /// <param name="items"></param>
        private void BringToFront(INodeList items)
        {
            //Remove duplicates, keeping the last occurrance
            var processedNodeIDs = new HashSet<string>();
            var nodesToBringToFront = new NodeCollectionLight();
            // Nodes whose Index is NullIndex are no longer in the collection and are skipped.
            foreach (var node in items)
            {
                if (node.Index != NodeCollection.NullIndex)
                {
                    // Duplicates are matched by ID; re-adding moves the node to the end, so its
                    // last request wins its front position.
                    if (!processedNodeIDs.Add(node.ID))
                    {
                        //If we already processed this node then remove the old one and add for the new reference
                        nodesToBringToFront.Remove(node);
                        nodesToBringToFront.Add(node);
                    }
                    else
                    {
                        nodesToBringToFront.Add(node);
                    }
                }
            }
            if (nodesToBringToFront.Count == 0) return;


            //INFO: This is 10x faster for when many nodes are being passed, but perf is the same
            // when only 1 node is being passed.
            if (nodesToBringToFront.Count == this.Count)
            {
                var maxIndex = Count - 1;
                for (var i = maxIndex; i >= 0; i--)
                    this[i] = null;
               
                for (var i = maxIndex; i >= 0; i--)
                    this[i] = nodesToBringToFront[i];
                return;
            }


            // Removal goes from the highest index down so earlier removals do not shift later
            // ones. This still relinks the tail each time.
            foreach (Node node in nodesToBringToFront.OrderByDescending(node => node.Index))
                Remove(node);

            // Re-added in queue order, so the last queued node ends up frontmost.
            foreach (Node node in nodesToBringToFront)
                Add(node);
        }


        public bool BringToFront(Node item)
        {
            if (updateLevel == 0)
            {
                int lastIndex = Count - 1;
                // A node already at the end, or no longer in the collection, needs no move and
                // returns false. Example: with Count 5, item.Index 1 moves nodes 2..4 down to
                // 1..3, and the item goes to slot 4.
                if (item != null && item.Index != NullIndex && item.Index != lastIndex)
                {
                    for (int i = item.Index + 1; i <= lastIndex; i++)
                    {
                        Node value = this[i];
                        // Nulling the slot first stops the node being unlinked when its old slot
                        // is overwritten on the next step.
                        this[i] = null;
                        this[i - 1] = value;
                    }
                    this[lastIndex] = item;
                    return true;
                }
                return false;
            }

            if (bringToFrontQueue == null)
            {
                //Create
                bringToFrontQueue = new NodeCollectionLight();
            }
            //Add
            bringToFrontQueue.Add(item);
            // During an update the move is only queued, so true means requested, not moved.
            return true;
        }

        public bool BringToFront(Node item, bool includeNeighbours)
        {
            if (!includeNeighbours)
                return BringToFront(item);

            var movedAnyNode = false;
            BeginUpdate();
            try
            {
                // Neighbours are moved first so the item itself ends up in front of them.
                foreach (var node in pGraph.NeighboursOf(item))
                {
                    if (BringToFront(node)) 
                        movedAnyNode = true;
                }

                if (BringToFront(item))
                    movedAnyNode = true;
            }
            finally
            {
                EndUpdate();
            }
            return movedAnyNode;
        }

        public bool BringToFront(INodeList items, bool includeNeighbours)
        {
            if (items == null || items.Count == 0)
                return false;
            if (items.Count == 1)
                return BringToFront(items[0], includeNeighbours);

            var movedAnyNode = false;
            BeginUpdate();
            try
            {
                if (includeNeighbours)
                    if (BringToFront(pGraph.NeighboursOf(items), false))
                        movedAnyNode = true;
                foreach (var node in items)
                {
                    if (BringToFront(node, false))
                        movedAnyNode = true;
                }
            }
            finally
            {
                EndUpdate();
            }
            return movedAnyNode;
        }
        #endregion

        #region Utility Methods

        /// <summary>
        /// Returns the rightmost Node under the specified co-ordinates.
        /// </summary>
        /// <param name="aX"></param>
        /// <param name="anY"></param>
        /// <returns></returns>
        public Node HitTest(int aX, int anY)
        {
            // Scans from front to back so the topmost node under the point wins.
            for (var index = Count - 1; index >= 0; index--)
            {
                var node = this[index];
                if (node.HitTest(aX, anY) != null) 
                    return node;
            }
            return null;
        }

        /// <summary>
        /// Calibrates the size of all nodes.
        /// </summary>
        public void Calibrate(IGraphics canvas)
        {
            foreach (Node node in this)
                node.Calibrate(canvas);
            // Sizes may have changed, so cached bounds must be recomputed.
            Invalidate();
        }

        /// <summary>
        /// Ask the whole collection of objects to paint themselves
        /// </summary>
        /// <param name="canvas">Graphics object into which to render</param>
        /// <param name="mode">Specify options for node drawing</param>
        /// <param name="ownedSelectedNodes"></param>
        public void PaintTo(IGraphics canvas, GraphDrawingMode mode, INodeList ownedSelectedNodes = null)
        {
            foreach (Node node in this)
            {
                node.PaintTo(canvas, mode, ownedSelectedNodes);
            }
        }
        #endregion

        #endregion
    }
}

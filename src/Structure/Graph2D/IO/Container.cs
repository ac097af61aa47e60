/*
 * Collects nodes and edges in memory as a writer target, so they can be edited before being
 * replayed to another writer. Each DoWrite appends to one of two lists, and nodes without an id
 * are numbered as they arrive. NodeList and EdgeList are views over those lists, and their
 * enumerators walk snapshot copies, so items can be removed while iterating. Removing a node
 * reroutes its edges through new edges. WriteTo sends all nodes and then all edges in insertion
 * order, and closing empties both lists.
 */
using System.Collections.Generic;
using System.Collections;

namespace Structure.Graph2D.IO
{
    public class Container: WriterBase, IReaderCallback
    {
        public class NodeList : IEnumerable<Node>
        {
            Container _owner;
            internal NodeList(Container owner)
            {
                _owner = owner;
            }
            private List<Node> ListCopy()
            {
                var result = new List<Node>();
                result.AddRange(_owner._nodes);
                return result;
            }
            public IEnumerator<Node> GetEnumerator()
            {
                return ListCopy().GetEnumerator();
            }
            IEnumerator IEnumerable.GetEnumerator()
            {
                return ListCopy().GetEnumerator();
            }
            private bool InternalRemove(Node item)
            {
                return _owner._nodes.Remove(item);
            }

            private static bool IsLooping(Edge item)
            {
                return item.SourceId == item.TargetId;
            }
            
            /// <summary>
            /// Removing a node bridges it: each non-looping input is paired with each non-looping
            /// output into a clone of the input that bends at the node's anchor, so A→B and B→C
            /// become A→C. Two inputs and three outputs give six new edges. All original inputs and
            /// outputs, loops included, are then removed. Returns false and changes nothing when
            /// the node is not in the list.
            /// </summary>
            public bool Remove(Node item)
            {
                if (InternalRemove(item))
                {
                    IEnumerable<Edge> inputs = _owner.Edges.InputsOf(item);
                    IEnumerable<Edge> outputs = _owner.Edges.OutputsOf(item);
                    foreach (Edge input in inputs)
                    {
                        if (IsLooping(input))
                        {
                            continue;
                        }
                        foreach (Edge output in outputs)
                        {
                            if (IsLooping(output))
                            {
                                continue;
                            }
                            // The clone starts with the input's own bend points and keeps its
                            // style, text and metadata, so the path runs through the input bends,
                            // the anchor, then the output bends.
                            Edge newEdge = input.Clone();
                            newEdge.AddConnector(item.Anchor);
                            newEdge.AddConnectors(output.Connectors);
                            newEdge.SourceId = input.SourceId;
                            newEdge.TargetId = output.TargetId;
                            _owner.Edges.Add(newEdge);
                        }
                    }
                    // inputs and outputs were built as lists before the new edges were added, so
                    // the bridges are kept; removal matches by reference because Edge keeps the
                    // default equality.
                    _owner.Edges.Remove(inputs);
                    _owner.Edges.Remove(outputs);
                    return true;
                }
                return false;
            }
        }
        public class EdgeList : IEnumerable<Edge>
        {
            private const int AnyId = -1;
            private Container _owner;
            internal EdgeList(Container owner)
            {
                _owner = owner;
            }
            private List<Edge> ListCopy()
            {
                var result = new List<Edge>();
                result.AddRange(_owner._edges);
                return result;
            }
            public IEnumerator<Edge> GetEnumerator()
            {
                return ListCopy().GetEnumerator();
            }
            IEnumerator IEnumerable.GetEnumerator()
            {
                return ListCopy().GetEnumerator();
            }
            /// <summary>
            /// Filters edges by endpoint, with AnyId (-1) matching every id; the result is a new
            /// list that later changes to the container do not affect.
            /// </summary>
            private IEnumerable<Edge> Links(int sourceId, int targetId)
            {
                var result = new List<Edge>();
                foreach (Edge link in _owner._edges)
                {
                    if (sourceId != AnyId && sourceId != link.SourceId)
                    {
                        continue;
                    }
                    if (targetId != AnyId && targetId != link.TargetId)
                    {
                        continue;
                    }
                    result.Add(link);
                }
                return result;
            }
            public IEnumerable<Edge> InputsOf(Node item)
            {
                return Links(AnyId, item.Id);
            }
            public IEnumerable<Edge> OutputsOf(Node item)
            {
                return Links(item.Id, AnyId);
            }
            public bool Remove(Edge item)
            {
                return _owner._edges.Remove(item);
            }
            public void Remove(IEnumerable<Edge> items)
            {
                foreach (Edge edge in items)
                {
                    Remove(edge);
                }
            }
            public void Add(Edge item)
            {
                _owner._edges.Add(item);
            }
        }

        public NodeList Nodes
        {
            get { return _nodeList; }
        }
        public EdgeList Edges
        {
            get { return _edgeList; }
        }
        private NodeList _nodeList;
        private EdgeList _edgeList;

        private List<Node> _nodes = new List<Node>();
        private List<Edge> _edges = new List<Edge>();
        private int _nodesWritten;

        public Container()
        {
            _nodeList = new NodeList(this);
            _edgeList = new EdgeList(this);
        }
        public void Clear()
        {
            _nodes.Clear();
            _edges.Clear();
            _nodesWritten = 0;
        }
        /// <summary>
        /// Empties both lists after the base close, so the container can be filled again.
        /// </summary>
        protected override void DoClose()
        {
            base.DoClose();
            Clear();
        }
        protected override void DoWrite(Edge item)
        {
            _edges.Add(item);
        }
        protected override void DoWrite(Node item)
        {
            // Id 0 means unassigned and becomes the number of nodes written so far; for example,
            // the third node added gets 3, even when an earlier one was removed. Explicit Ids are
            // not compared with these.
            _nodesWritten++;
            if(item.Id==0)
                item.Id = _nodesWritten;
            _nodes.Add(item);
        }

        public INode Add(Node item)
        {
            Write(item);
            return null;
        }

        public IEdge Add(Edge item, INode source, INode target)
        {
            Write(item);
            return null;
        }

        /// <summary>
        /// Nodes go out before edges, each in the order they were added, so the receiving writer
        /// gets all nodes before any edge.
        /// </summary>
        public void WriteTo(IWriter writer)
        {
            foreach (var node in _nodes)
            {
                writer.Write(node);
            }
            foreach (var edge in _edges)
            {
                writer.Write(edge);
            }
        }
    }
}

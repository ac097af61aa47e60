/*
 * Groups edges that share both endpoints into fans whenever the collection is invalidated. A null
 * _siblingMode means membership changed since the last grouping pass. None means that pass found
 * no groups, so later passes return at once until an edge is added or removed.
 */
using System;
using System.Collections.Generic;

namespace Quest.Graph2D
{
	public class EdgeCollection : EdgeCollectionBase
	{
		private IGraph _graph;
		private EdgeSiblingMode? _siblingMode;

		public EdgeCollection(IGraph owner)
		{
			_graph = owner;
		}

		protected override void InternalInvalidate()
		{
			base.InternalInvalidate();

			// create groups for sibling edges
			if (_siblingMode == EdgeSiblingMode.None)
				return;

			IEdgeList unprocessed = new EdgeCollectionLight();
			unprocessed.Add(this);
			IEdgeList processed = new EdgeCollectionLight();
			int i = 0;
			// An edge with siblings becomes master; the scanned prefix and its siblings leave the
			// work list, and the scan restarts at 0. An edge without siblings is reset and
			// skipped.
			while (i < unprocessed.Count)
			{
				Edge edge = unprocessed[i];
				IEdgeList siblings = FindSiblings(edge);
				if (siblings == null)
				{
					edge.SetAsGroupMaster(null);
					i++;
					continue;
				}
			
				// process sibling group
				edge.SetAsGroupMaster(siblings);
				processed.Add(edge);
				foreach (Edge sibling in siblings)
					sibling.SetAsGroupSlave();

				for (; i >= 0; i--)
					unprocessed.RemoveAt(i);
				foreach (Edge sibling in siblings)
					unprocessed.Remove(sibling);
				i = 0;
			}

			// puts processed edges to the end of collection
			for (int j = 0; j < processed.Count; j++)
			{
				// Masters move to the end through InternalRemove and InternalAdd, which skip Link
				// and Changed, so PaintTo draws each master after its members without resetting
				// the mode.
				Edge edge = processed[j];
				InternalRemove(edge);
				InternalAdd(edge);
			}

			_siblingMode = processed.Count == 0 ? EdgeSiblingMode.None : EdgeSiblingMode.Auto;
		}

		protected override void Link(Edge value)
		{
			base.Link(value);
			_siblingMode = null;
		}

		protected override void Unlink(Edge value)
		{
			base.Unlink(value);
			_siblingMode = null;
		}
	}
}

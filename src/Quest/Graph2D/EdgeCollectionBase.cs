/*
 * An edge list that runs the Link and Unlink hooks and an invalidation on every add, insert or
 * removal. It caches the union of its edges' bounds until the next invalidation. BeginUpdate and
 * EndUpdate nest and must be balanced: while any update is open, Invalidate only records a
 * request, and the outermost EndUpdate runs it once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Quest.Graph2D
{
	/// <summary>
	/// This implementation assumes nodes are not cloned in any way after put into the collection.
	/// </summary>
	public class EdgeCollectionBase : EdgeCollectionLight, ICloneable
	{
		private int updateLevel;
		private bool invalidateUpdateRequest;

		private bool valid; //some of the below values are no longer valid

		private Rectangle _bounds;

		public void Calibrate(IGraphics canvas)
		{
			foreach (Edge edge in this)
				edge.Calibrate(canvas);
		}

		public void PaintTo(IGraphics canvas, GraphDrawingMode mode)
		{
			foreach (Edge edge in this)
				edge.PaintTo(canvas, mode);
		}

		#region List

		/// <summary>
		/// Only the outermost BeginUpdate clears a pending request.
		/// </summary>
		public void BeginUpdate()
		{
			if (updateLevel == 0)
				invalidateUpdateRequest = false;
			updateLevel++;
		}

		public void EndUpdate()
		{
			updateLevel--;
			if (updateLevel == 0)
			{
				if (invalidateUpdateRequest)
				{
					Invalidate();
				}
			}
		}

		public void Invalidate()
		{
			if (updateLevel == 0)
				InternalInvalidate();
			else
				invalidateUpdateRequest = true;
		}

		protected virtual void InternalInvalidate()
		{
			valid = false;
		}

		public Edge Find(Node nodeFrom, string key, Node nodeTo)
		{
			foreach (Edge edge in this)
			{
				if (edge.From == nodeFrom && edge.Key == key && edge.To == nodeTo)
					return edge;
			}

			return null;
		}

		/// <summary>
		/// Siblings are the other edges with the same From and To in the same direction, whatever
		/// their key; an empty result comes back as null.
		/// </summary>
		protected IEdgeList FindSiblings(Edge template)
		{
			if (template.SiblingMode == EdgeSiblingMode.None)
				return null;

			EdgeCollectionLight siblings = new EdgeCollectionLight();
			foreach (Edge edge in this)
				if (edge != template && edge.From == template.From && edge.To == template.To)
					siblings.Add(edge);
			return siblings.Count == 0 ? null : siblings;
		}

		/// <summary>
		/// Returns every edge that touches root, in either direction.
		/// </summary>
		public IEdgeList Find(Node root)
		{
			EdgeCollectionLight result = new EdgeCollectionLight();
			foreach (Edge edge in this)
				if (edge.From == root || edge.To == root)
					result.Add(edge);
			return result;
		}

		/// <summary>
		/// Each neighbour appears once, even when several edges reach it.
		/// </summary>
		public INodeList NeighboursOf(Node root)
		{
			NodeCollectionLight result = new NodeCollectionLight();
			foreach (Edge edge in this)
				if (edge.From == root)
				{
					if (!result.Contains(edge.To))
						result.Add(edge.To);
				}
				else if (edge.To == root)
				{
					if (!result.Contains(edge.From))
						result.Add(edge.From);
				}
			return result;
		}

		// lookup support

		public void Remove(Node nodeFrom, string key, Node nodeTo)
		{
			// Only the first edge that matches all three values is removed, and no match does
			// nothing.
			Edge edge = Find(nodeFrom, key, nodeTo);
			if (edge != null)
				Remove(edge);
		}

		#endregion

		/// <summary>
		/// Copies nearly everything, includes references to layout but does not cloned them.
		/// </summary>
		public object Clone()
		{
			EdgeCollectionBase result = new EdgeCollectionBase();
			foreach (Edge edge in this)
				result.Add(edge);
			return result;
		}

		protected virtual void Changed()
		{
			Invalidate();
		}

		protected virtual void Link(Edge value)
		{
		}

		protected virtual void Unlink(Edge value)
		{
		}

		#region List

		public override void Add(Edge value)
		{
			base.Add(value);
			Link(value);
			Changed();
		}

		public override void Insert(int index, Edge value)
		{
			base.Insert(index, value);
			Link(value);
			Changed();
		}
		#endregion

		#region List
		/// <summary>
		/// Removing from the end one at a time sends every edge through RemoveAt, so each one gets
		/// Unlink and an invalidation.
		/// </summary>
		public override void Clear()
		{
			while (Count > 0)
			{
				RemoveAt(Count - 1);
			}
		}

		public override bool Remove(Edge obj)
		{
			int i = IndexOf(obj);
			if (i < 0)
				return false;
			RemoveAt(i);
			return true;
		}		

		/// <summary>
		/// An out-of-range index is ignored instead of throwing. Unlink runs while the edge is
		/// still in the list.
		/// </summary>
		public override void RemoveAt(int index)
		{
			if (index >= 0 && index < Count)
			{
				Unlink(this[index]);
				base.RemoveAt(index);
				Changed();
			}
		}

		#endregion

		/// <summary>
		/// Bounds are rebuilt only after an invalidation, so moving nodes without invalidating
		/// leaves the cached rectangle stale.
		/// </summary>
		protected void Validate()
		{
			if (!valid)
			{
				valid = true;
				_bounds = Rectangle.Empty;
				foreach (Edge item in this)
					_bounds = GraphicsTools.EmptySafeUnion(_bounds, item.Bounds);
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

	}
}

/*
 * A plain edge list behind the IEdgeList and IList interfaces. Its virtual add, insert and remove
 * members are what subclasses extend, while the protected InternalAdd and InternalRemove bypass
 * them.
 */
using System;
using System.Collections.Generic;

namespace Quest.Graph2D
{
	/// <summary>
	/// Unsorted edge list. Designed for handling only one list, everything changed will cause only Clear.
	/// </summary>
	public class EdgeCollectionLight : IEdgeList, IEnumerable<Edge>, IList<Edge>
	{
		protected List<Edge> _items = new List<Edge>();

		public int Count
		{
			get
			{
				return _items.Count;
			}
		}

		public bool IsReadOnly
		{
			get
			{
				return false;
			}
		}

		public Edge this[int index]
		{
			get
			{
				return _items[index];
			}
			// Replacing an item by index is refused with NotSupportedException.
			set
			{
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// The item must be present: a missing item gives index -1, and RemoveAt then throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		protected void InternalRemove(Edge item)
		{
			_items.RemoveAt(_items.IndexOf(item));
		}

		protected void InternalAdd(Edge item)
		{
			_items.Add(item);
		}

		/// <summary>
		/// Capacity is preset only when the list is empty. Each item goes through the virtual Add,
		/// so a subclass's hooks run once per item.
		/// </summary>
		public void Add(IList<Edge> list)
		{
			if (this.Count == 0)
				_items.Capacity = list.Count;

			foreach (Edge item in list)
				Add(item);
		}

		public int IndexOf(Edge item)
		{
			return _items.IndexOf(item);
		}

		public virtual void Insert(int index, Edge item)
		{
			_items.Insert(index, item);
		}

		public virtual void RemoveAt(int index)
		{
			_items.RemoveAt(index);
		}

		#region ICollection Members

		public virtual void Add(Edge item)
		{
			_items.Add(item);
		}

		public virtual void Clear()
		{
			_items.Clear();
		}

		public bool Contains(Edge item)
		{
			return _items.Contains(item);
		}

		public void CopyTo(Edge[] array, int arrayIndex)
		{
			_items.CopyTo(array, arrayIndex);
		}

		public virtual bool Remove(Edge item)
		{
			return _items.Remove(item);
		}

		#endregion

		#region IEnumerator IEnumerable Members

		public IEnumerator<Edge> GetEnumerator()
		{
			return _items.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return _items.GetEnumerator();
		}

		#endregion
	}
}

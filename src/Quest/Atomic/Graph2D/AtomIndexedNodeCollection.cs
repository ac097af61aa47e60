/*
 * Finds graph nodes by their atom through a dictionary keyed by the atom's URI string. The
 * dictionary is built lazily. Any Link or Unlink drops it, and the next Find rebuilds it from
 * every node in the collection, so a lookup after a run of changes pays for one full rebuild.
 */
using System;
using System.Collections.Generic;
using Quest;
using Quest.Graph2D;

namespace Quest.Atomic.Graph2D
{
	internal class AtomIndexedNodeCollection : NodeCollection
	{
		#region AtomLookupIndex
		private class AtomLookupIndex
		{
			private Dictionary<string, IndexEntry> _items = new Dictionary<string, IndexEntry>();
			private bool _isValid;

			/// <summary>
			/// Atoms are matched by the string AtomLinkInfo.AtomUri returns, so two distinct atom
			/// objects with the same URI resolve to the same entry.
			/// </summary>
			public bool TryGetValue(IAtom key, out IndexEntry result)
			{
				return _items.TryGetValue(AtomLinkInfo.AtomUri(key), out result);
			}

			public bool ContainsKey(IAtom key)
			{
				IndexEntry result;
				return TryGetValue(key, out result);
			}

			public void Add(IAtom key, IndexEntry entry)
			{
				entry.Key = key;
				_items.Add(AtomLinkInfo.AtomUri(key), entry);
			}

			public bool IsValid 
			{ 
				get
				{
					return _isValid;
				}
				// Setting false clears every entry, so a stale index never answers a lookup.
				// Setting true only raises the flag and leaves the filling to the caller.
				set
				{
					if (_isValid != value)
					{
						if (value)
							_isValid = true;
						else
						{
							_items.Clear();
							_isValid = false;
						}
					}
				}
			}
		}

		private class IndexEntry
		{
			public IAtom Key;
			public Node Value;
		}

		#endregion AtomLookupIndex

		private AtomLookupIndex _atomLookupIndex = new AtomLookupIndex();

		public AtomIndexedNodeCollection(IGraph owner)
			: base(owner)
		{

		}

		private static IAtom GetLookupKey(IAtom item)
		{
			return item;
		}

		private static IAtom GetLookupKey(Node item)
		{
			return item.Data;
		}

		private void InvalidateLookupIndex()
		{
			_atomLookupIndex.IsValid = false;
		}

		/// <summary>
		/// Rebuilds from scratch after an invalidation. A node with null Data throws
		/// ArgumentOutOfRangeException, and two nodes whose atoms give the same URI make
		/// Dictionary.Add throw.
		/// </summary>
		private void ValidateLookupIndex()
		{
			if (_atomLookupIndex.IsValid)
				return;
			_atomLookupIndex.IsValid = true;
			foreach (Node node in this)
			{
				IAtom key = GetLookupKey(node);
				if (key == null)
					throw new ArgumentOutOfRangeException();
				_atomLookupIndex.Add(key, new IndexEntry { Value = node });
			}
		}

		public Node Find(IAtom item)
		{
			ValidateLookupIndex();
			IndexEntry result;
			if (_atomLookupIndex.TryGetValue(GetLookupKey(item), out result))
				return result.Value;
			return null;
		}

		/// <summary>
		/// Any insertion or removal drops the whole index instead of patching it.
		/// </summary>
		protected override void Link(Quest.Graph2D.Node value, int index)
		{
			base.Link(value, index);
			InvalidateLookupIndex();
		}

		protected override void Unlink(Quest.Graph2D.Node value)
		{
			base.Unlink(value);
			InvalidateLookupIndex();
		}
	}
}

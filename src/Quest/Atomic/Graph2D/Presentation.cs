/*
 * Binds atoms to the 2D graph. Graph swaps in an atom-indexed node collection so that nodes and
 * edges can be addressed by atom. FieldTemplate and FieldTemplates hold per-field display
 * settings, and FieldTemplates keeps the same template objects both by name and by position.
 */
using System;
using System.Collections.Generic;
using Quest.Graph2D;
using Quest;
using SvgNet.SvgGdi;

namespace Quest.Atomic.Graph2D
{
	public class Graph : Quest.Graph2D.Graph
	{
		/// <summary>
		/// The atom indexer casts Nodes to AtomIndexedNodeCollection, so this factory must keep
		/// returning that type.
		/// </summary>
		protected override NodeCollection CreateNodeCollection()
		{
			return new AtomIndexedNodeCollection(this);
		}

		public IAtom this[Quest.Atomic.Graph2D.Node item]
		{
			get
			{
				if (item == null)
					return null;
				else
					return item.Data;
			}
		}

		public Quest.Atomic.Graph2D.Node this[IAtom item]
		{
			get
			{
				if (item == null)
					return null;

				return ((AtomIndexedNodeCollection)Nodes).Find(item);
			}
		}

		public string NodeLabel(IAtom item, string name)
		{
			return name;
		}

		/// <summary>
		/// The node joins Nodes before its label is set. NodeLabel returns the name unchanged, so
		/// New(item) gives an empty label.
		/// </summary>
		public Quest.Atomic.Graph2D.Node New(IAtom item, string name)
		{
			Quest.Atomic.Graph2D.Node node = new Quest.Atomic.Graph2D.Node();
			node.Data = item;
			Nodes.Add(node);
			node.Label = NodeLabel(item, name);
			return node;
		}

		public Quest.Atomic.Graph2D.Node New(IAtom item)
		{
			return New(item, "");
		}

		/// <summary>
		/// Returns null without creating an edge when the target atom has no node in this graph.
		/// </summary>
		public Quest.Graph2D.Edge New(Quest.Atomic.Graph2D.Node nodeFrom, string key, IAtom to)
		{
			Quest.Graph2D.Node nodeTo = this[to];
			if (nodeTo == null)
				return null;
			return base.New(nodeFrom, key, nodeTo);
		}

		public void Remove(Quest.Atomic.Graph2D.Node nodeFrom, string key, IAtom to)
		{
			base.Remove(nodeFrom, key, this[to]);
		}

	}

	public class FieldTemplate : ICloneable
	{
		public bool Visible = true;

		public EdgeLayout EdgeLayout;

		public string DisplayLabel;

		#region ICloneable Members

		/// <summary>
		/// EdgeLayout is copied through its own Clone, so the layout object is new but its pens,
		/// fonts and brushes are shared.
		/// </summary>
		public object Clone()
		{
			FieldTemplate value = new FieldTemplate();
			if (this.EdgeLayout != null)
				value.EdgeLayout = (EdgeLayout)this.EdgeLayout.Clone();
			value.DisplayLabel = this.DisplayLabel;
			value.Visible = this.Visible;

			return value;
		}
		#endregion
	}

	class FieldTemplates : Dictionary<string, FieldTemplate>, ICloneable
	{
		public FieldTemplates()
		{
			_list = new List<FieldTemplate>();
		}

		#region ICloneable Members

		/// <summary>
		/// Every non-null entry of the positional list must also be a value in the dictionary, or
		/// the copies lookup throws KeyNotFoundException.
		/// </summary>
		public object Clone()
		{
			FieldTemplates result = new FieldTemplates();
			var copies = new Dictionary<FieldTemplate, FieldTemplate>();
			foreach (KeyValuePair<string, FieldTemplate> p in this)
				result.Add(p.Key, copies[p.Value] = (FieldTemplate)p.Value.Clone());
			// The clone's ordered list holds the same copies as its dictionary.
			foreach (FieldTemplate t in _list)
				result._list.Add(t == null ? null : copies[t]);
			return result;
		}
		#endregion

		#region ordering

		private List<FieldTemplate> _list;

		/// <summary>
		/// Reading outside the list gives null. Writing past the end pads with nulls first, so
		/// setting index 3 on an empty list leaves entries 0 to 2 null.
		/// </summary>
		public FieldTemplate this[int index]
		{
			get
			{
				if (index < 0 || index >= _list.Count)
					return null;
				else
					return _list[index];
			}
			set
			{
				while (index >= _list.Count)
					_list.Add(null);
				_list[index] = value;
			}
		}
		#endregion
	}
}

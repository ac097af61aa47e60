/*
 * Turns atom records into nodes and edges of a Graph, using node templates registered per factory
 * through the AddTemplate overloads. The Add methods create a node for each record, then an edge
 * for each visible edge field of its template. Between BeginUpdate and EndUpdate, edge creation is
 * queued in a shared request list instead, and the outermost EndUpdate replays the queue inside
 * one Graph batch. The linking methods find the visible fields on either node's template that can
 * hold the other node's record, then set those field values on the data and add or remove the
 * matching graph edges. ModifyLayout overloads change node and edge layouts, and Delete removes a
 * node together with its record.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using Quest.Graph2D;
using System.Drawing.Drawing2D;

namespace Quest.Atomic.Graph2D {
	public class GraphBuilder
	{
		/// <summary>
		/// Nesting depth of BeginUpdate calls; every BeginUpdate needs a matching EndUpdate.
		/// Add(IAtom, NodeTemplate) reads this to decide between queuing an edge and creating it at
		/// once.
		/// </summary>
		private int updateLevel = 0;
		/// <summary>
		/// Exists only while updateLevel is above zero; AddUpdateRequest writes to it, so it is
		/// only usable inside a batch.
		/// </summary>
		private List<UpdateRequest> updateRequests = null;

		/// <summary>
		/// When updating, new changes are not reflected immediately. Use EndUpdate to make them visible.
		/// </summary>
		public void BeginUpdate(){
			// Only the outermost call creates the list, so nested batches share it. For example,
			// two BeginUpdate calls give level 2 and a single list.
			if(updateLevel==0){
				updateRequests= new List<UpdateRequest>();
			}
			updateLevel++;
		}

		/// <summary>
		/// Ends updates.
		/// </summary>
		public void EndUpdate(){
			updateLevel--;
			// Requests are replayed only when the last level closes. With two nested batches, the
			// first EndUpdate leaves level 1 and does nothing; the second brings it to 0 and
			// flushes.
			if(updateLevel==0){
				// All queued edges are created inside one Graph batch. By now every node added
				// during the batch exists, so a link can resolve to a node that was added after
				// its source.
				Graph.BeginUpdate();
				try {
					foreach(UpdateRequest request in updateRequests){
						var edge= Graph.New(request.Node,request.Link.Field.Name,request.Link.Value);
						// Graph.New can return null, and such requests are skipped without setting
						// any edge properties.
						if(edge!=null){
							edge.Label= request.Label;
							edge.Layout= request.Layout;
							edge.SiblingMode= request.Link.SiblingMode;
						}
					} 
				} finally {
					// This runs in finally, so the list is dropped and the Graph batch is closed
					// even if creating an edge throws. The next BeginUpdate then starts with a
					// fresh list.
					updateRequests.Clear();
					updateRequests= null;
					Graph.EndUpdate();
				}
			}
		}

		/// <summary>
		/// One deferred edge. Layout and label are taken from the template when the request is
		/// queued; the sibling mode is read from the link when the queue is flushed.
		/// </summary>
		internal class UpdateRequest{
			public Node Node;
			public NodeEdge Link;
			public EdgeLayout Layout;
			public string Label;
		}

		/// <summary>
		/// Precondition: a batch must be open, because updateRequests is null outside one.
		/// </summary>
		private void AddUpdateRequest(Node node, NodeEdge link, EdgeLayout layout, string label){
			var rq= new UpdateRequest();
			rq.Node= node;
			rq.Link= link;
			rq.Layout= layout;
			rq.Label= label;
			updateRequests.Add(rq);
		}

		/// <summary>
		/// Candidate links between two nodes. Each Entry is one direction plus the field on the
		/// source record that would hold the target.
		/// </summary>
		[Serializable]
		public class LinkInfo
		{
			[Serializable]
			public struct Entry
			{
				internal Node pNodeFrom;
				internal Node pNodeTo;
				internal string pLabel;
				internal IAtomFieldInfo pFieldTo;

				public Node NodeFrom {
					get { return pNodeFrom; }
				}
				public Node NodeTo {
					get { return pNodeTo; }
				}
				public IAtomFieldInfo FieldTo {
					get { return pFieldTo; }
				}
				public string Label {
					get { return pLabel; }
				}
				/// <summary>
				/// Uses reference identity, so the entry counts as linked only when the field holds
				/// that exact data object, not an equal one.
				/// </summary>
				public bool Linked {
					get {
						return ReferenceEquals(FieldTo.GetValue(NodeFrom.Data),NodeTo.Data);
					}
				}
			}
			public List<Entry> Items= new List<Entry>();

			internal void Add(
				Node aNodeFrom,
				Node aNodeTo,
				IAtomFieldInfo aFieldTo,
				bool onlyLinked,
				string aLabel)
			{
				var item= new Entry();
				item.pNodeFrom= aNodeFrom;
				item.pNodeTo= aNodeTo;
				item.pFieldTo= aFieldTo;
				item.pLabel= aLabel;
				// With onlyLinked set, entries whose field does not already point at the target
				// are dropped. Linked(a, b) relies on this.
				if(!onlyLinked || item.Linked){
					Items.Add(item);
				}
			}
		}

		/// <summary>
		/// ModifyLayout handles None, Normal, Plain and Generalization. Any other value reaches its
		/// default branch and throws.
		/// </summary>
		[Serializable]
		public enum ArrowStyle
		{
			None,
			Normal,
			Plain,
			Short,
			Generalization  // Open triangle arrow.
		}

		public Graph Graph = null;
		public GraphBuilderConfiguration Configuration = null;
		/// <summary>
		/// Templates keyed by IAtomFactoryInfo. The values are the clones stored by the indexer,
		/// and a missing key reads as null.
		/// </summary>
		private Hashtable NodeTemplates = new Hashtable(); 

		/// <summary>
		/// Builder and NodeLayout are set on the argument before the indexer stores a clone of it.
		/// The returned object is the stored clone, so any later edits must be made on the return
		/// value.
		/// </summary>
		private NodeTemplate AddTemplate(IAtomFactoryInfo factoryInfo, NodeTemplate template, Color backgroundColor){
			template.Builder= this;
			// Border and text default to black, while the background comes from the caller.
			template.NodeLayout= new NodeLayout(backgroundColor,Color.Black,Color.Black);
			this[factoryInfo]= template;
			return this[factoryInfo];
		}
		private NodeTemplate AddTemplate(Type factory, NodeTemplate template, Color backgroundColor){
			return this.AddTemplate(AtomFactoryInfo.CreateFrom(factory,null),template,backgroundColor);
		}

		protected NodeTemplate AddTemplate(IAtomFactoryInfo factoryInfo, string[] fieldNames, Color backgroundColor){
			return this.AddTemplate(factoryInfo,new NodeTemplate(fieldNames),backgroundColor);
		}
		protected NodeTemplate AddTemplate(IAtomFactoryInfo factoryInfo, string[] fieldNames){
			return this.AddTemplate(factoryInfo,fieldNames,Color.White);
		}

		protected NodeTemplate AddTemplate(Type factory, string[] fieldNames, Color backgroundColor){
			return this.AddTemplate(factory,new NodeTemplate(fieldNames),backgroundColor);
		}
		protected NodeTemplate AddTemplate(Type factory, string[] fieldNames){
			return this.AddTemplate(factory,fieldNames,Color.White);
		}

		[Obsolete]
		protected NodeTemplate AddTemplate(Type factory, string fieldName, Color backgroundColor){
			return this.AddTemplate(factory,new NodeTemplate(fieldName),backgroundColor);
		}
		[Obsolete]
		protected NodeTemplate AddTemplate(Type factory, string fieldName){
			return this.AddTemplate(factory,fieldName,Color.White);
		}

		protected NodeTemplate AddTemplate(Type factory, Color backgroundColor){
			// The cast selects the string[] overload; a bare null would be ambiguous between it
			// and the obsolete string overload.
			return this.AddTemplate(factory,(string[])null,backgroundColor);
		}
		protected NodeTemplate AddTemplate(Type factory){
			return this.AddTemplate(factory,(string[])null,Color.White);
		}

		/// <summary>
		/// For nodes, Auto means the background, Line the border and Text the text colour. Any
		/// other attribute throws.
		/// </summary>
		protected void ModifyLayout(NodeLayout layout, LayoutAttribute attribute, Color value){
			switch(attribute){
				case LayoutAttribute.Auto:
					layout.SetBackgroundColor(value);
					break;
				case LayoutAttribute.Line:
					layout.SetBorderColor(value);
					break;
				case LayoutAttribute.Text:
					layout.SetTextColor(value);
					break;
				default:
					throw new NotImplementedException();
			}
		}
		protected void ModifyLayout(NodeLayout layout, Color backgroundColor){
			this.ModifyLayout(layout,LayoutAttribute.Auto,backgroundColor);
		}
		/// <summary>
		/// Wrapping only concerns text, so Auto and Text behave the same.
		/// </summary>
		protected void ModifyLayout(NodeLayout layout, LayoutAttribute attribute, TextWrapping textWrapping){
			switch(attribute){
				case LayoutAttribute.Auto:
				case LayoutAttribute.Text:
					layout.TextWrapping = textWrapping;
					break;
				default:
					throw new NotImplementedException();
			}
		}
		protected void ModifyLayout(NodeLayout layout, TextWrapping textWrapping){
			this.ModifyLayout(layout,LayoutAttribute.Auto,textWrapping);
		}

		protected void ModifyLayout(EdgeLayout layout, Color lineColor){
			// The Pen is cloned before it is changed. The change lands on the new Pen, and the Pen
			// object the layout held before stays untouched.
			layout.LineStyle = (Pen)layout.LineStyle.Clone();
			layout.LineStyle.Color= lineColor;
		}
		/// <summary>
		/// For edges, Auto and Line both mean the line colour.
		/// </summary>
		protected void ModifyLayout(EdgeLayout layout, LayoutAttribute attribute, Color lineColor){
			switch(attribute){
				case LayoutAttribute.Auto:
				case LayoutAttribute.Line:
					this.ModifyLayout(layout,lineColor);
					break;
				default:
					throw new NotImplementedException();
			}
		}
		protected void ModifyLayout(EdgeLayout layout, DashStyle dashStyle){
			layout.LineStyle = (Pen)layout.LineStyle.Clone();
			layout.LineStyle.DashStyle= dashStyle;
		}
		protected void ModifyLayout(EdgeLayout layout, LayoutAttribute attribute, DashStyle dashStyle){
			switch(attribute){
				case LayoutAttribute.Auto:
				case LayoutAttribute.Line:
					this.ModifyLayout(layout,dashStyle);
					break;
				default:
					throw new NotImplementedException();
			}
		}
		/// <summary>
		/// Every branch works on a cloned Pen. None clears both caps and leaves ToArrowStyle as it
		/// was.
		/// </summary>
		protected void ModifyLayout(EdgeLayout layout, ArrowStyle arrow){
			layout.LineStyle = (Pen)layout.LineStyle.Clone();
			switch(arrow) {
				case ArrowStyle.None:
					layout.LineStyle.StartCap= LineCap.NoAnchor;
					layout.LineStyle.EndCap= LineCap.NoAnchor;
					break;
				case ArrowStyle.Plain:
					layout.LineStyle.StartCap = LineCap.NoAnchor;
					// An AdjustableArrowCap of width 7 and height 10, not filled. Plain and Normal
					// draw the same pen cap and differ only in ToArrowStyle.
					var arrowHeadPlain = new AdjustableArrowCap(7,10,false);
					layout.LineStyle.EndCap= LineCap.Custom;
					layout.LineStyle.CustomEndCap = arrowHeadPlain;
					layout.ToArrowStyle = Quest.Graph2D.ArrowStyle.Plain;
					break;
				case ArrowStyle.Normal:
					layout.LineStyle.StartCap = LineCap.NoAnchor;
					var arrowHead = new AdjustableArrowCap(7,10,false);
					layout.LineStyle.EndCap= LineCap.Custom;
					layout.LineStyle.CustomEndCap = arrowHead;
					layout.ToArrowStyle = Quest.Graph2D.ArrowStyle.Normal;
					break;
				case ArrowStyle.Generalization:
					layout.LineStyle.StartCap = LineCap.NoAnchor;
					// Triangle outline with its tip at the line end (0,0) and base corners at
					// (-5.5,-14) and (5.5,-14). The last point returns to the first corner to
					// close the shape.
					const float w = 11, h = 14;
					var capPath = new GraphicsPath();
					capPath.AddLines(new PointF[] { new PointF(-w/2,-h), new PointF(0,0), new PointF(w/2,-h), new PointF(-w/2,-h) });
					// Passing the path as the stroke path with no fill path draws only the
					// outline, which gives the open triangle.
					var genCap = new CustomLineCap(null,capPath);
					// Round stroke caps smooth the corners where the outline segments meet.
					genCap.SetStrokeCaps(LineCap.Round,LineCap.Round);
					// BaseInset of 14 equals the triangle height, so the line stops at the
					// triangle's base instead of running through to its tip.
					genCap.BaseInset= h;
					layout.LineStyle.EndCap= LineCap.Custom;
					layout.LineStyle.CustomEndCap = genCap;
					layout.ToArrowStyle= Quest.Graph2D.ArrowStyle.Generalization;
					break;
				default:
					throw new Exception("Not implemented");
			}
		}
		protected void ModifyLayout(EdgeLayout layout, LayoutAttribute attribute, ArrowStyle arrow){
			switch(attribute){
				case LayoutAttribute.Auto:
				case LayoutAttribute.Line:
					this.ModifyLayout(layout,arrow);
					break;
				default:
					throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Get returns null for an unregistered factory. Set with null removes the entry; otherwise
		/// it stores value.Clone() with SetFactory applied, not value itself.
		/// </summary>
		public NodeTemplate this[IAtomFactoryInfo factory] {
			get {
				return NodeTemplates[factory] as NodeTemplate;
			}
			set {
				if (value == null) {
					NodeTemplates.Remove(factory);
				} else {
					var nt = value.Clone() as NodeTemplate;
					nt.SetFactory(factory);
					NodeTemplates[factory] = nt;
				}
			}
		}

		public bool Update(Node node){
			// Expects a template registered for the node's factory, since a missing one leaves
			// template null.
			var template = this[node.Data.GetFactory()];
			var newLabel = this.Graph.NodeLabel(node.Data, template.NodeName(node.Data));
			// Returns false and leaves the node alone when the recomputed label is unchanged.
			if (node.Label == newLabel) {
				return false;
			}
			node.Label = newLabel;
			return true;
		}

		/// <summary>
		/// Add all items from specified database.
		/// </summary>
		/// <param name="db">Items of all collections of specified database will be added to the graph.</param>
		public void Add(Database db){
			// One batch across all collections, so edges between records of different collections
			// are created only after every node exists.
			this.BeginUpdate();
			try {
				foreach (var items in db.Collections) {
					this.Add(items);
				}
			} finally {
				this.EndUpdate();
			}
		}
		/// <summary>
		/// Adds or updates the contents of a collection in a graph.
		/// </summary>
		/// <param name="items">The items to add or update.</param>
		public void Add(IAtomCollection items){
			// A collection is skipped entirely when its factory has no template or that template
			// is not Visible.
			var template = NodeTemplates[items.Factory] as NodeTemplate;
			if (template != null && template.Visible) {
				foreach (IAtom item in items) {
					this.Add(item,template);
				}
			}
		}
		/// <summary>
		/// Add an item to the builder's graph.
		/// </summary>
		/// <param name="item">The node data to be added.</param>
		/// <returns>node successfully created for the item; otherwise, returns null if a proper <see cref="NodeTemplate" /> is not defined.</returns>
		public Node Add(IAtom item){
			var template= NodeTemplates[item.GetFactory()] as NodeTemplate;
			if (template != null) {
				return this.Add(item,template);
			}
			return null;
		}

		/// <summary>
		/// Pastes a copied graph part into db at offset zero and returns only the newly created
		/// nodes.
		/// </summary>
		public INodeList Add(Point zero, ClipboardHelper.GraphPart graphPart, Database db){
			var newOnly = new NodeCollectionLight();
			// Reset the linked mirror of every node.
			foreach (var node in graphPart.Nodes){
				// Each copied node gets a fresh record from db, kept in LinkedMirror for the link
				// passes that follow.
				node.LinkedMirror = db.New(node.Factory);
				// Copy node data.
				foreach (var kv in node.Attributes) {
					// Only fields flagged Editable are copied, and names with no such field are
					// skipped. Convert.ChangeType turns each stored attribute value into the
					// field's type.
					var info = AtomInfo.GetField(node.Factory,kv.Key,AtomInfo.FieldFlags.Editable);
					if (info != null) {
						info.SetValue(node.LinkedMirror,Convert.ChangeType(kv.Value,info.FieldType));
					}
				}
			}
			// Links are copied in a second pass because the target's mirror must exist first. A
			// link to a node outside the part goes to that node's own record.
			foreach (var node in graphPart.Nodes){
				// Copy node links.
				foreach (var kv in node.Links) {
					// Links whose target is null or has no mirror are skipped.
					if (kv.Value != null && kv.Value.LinkedMirror != null) {
						var info = AtomInfo.GetField(node.Factory,kv.Key,AtomInfo.FieldFlags.Linkable);
						if (info != null) {
							info.SetValue(node.LinkedMirror,kv.Value.LinkedMirror);
						}
					}
				}
			}
			// In a batch, so an edge to a copy added later in the list is made once that copy exists.
			this.BeginUpdate();
			try {
				foreach (var node in graphPart.Nodes){
					var newNode = this.Add(node.LinkedMirror);
					if (node.Position != null) {
						// For example, with zero at (100,50) and a stored position of (10,20), the
						// node lands at (110,70). A node with no stored position goes to zero
						// itself.
						newNode.Position = new Point(zero.X + node.Position.Value.X, zero.Y + node.Position.Value.Y);
					} else {
						newNode.Position = new Point(zero.X, zero.Y);
					}
					newNode.Pin = node.Pin;
					newOnly.Add(newNode);
				}
			} finally {
				this.EndUpdate();
			}
			// For neighbour nodes, a link to a pasted node is written only when that field is
			// still empty, so existing links stay as they are. Update also creates the matching
			// edge.
			foreach (var node in graphPart.Neighbours){
				// Copy node links.
				foreach (var kv in node.Links) {
					if (kv.Value != null && kv.Value.LinkedMirror != null) {
						var info = AtomInfo.GetField(node.Factory,kv.Key,AtomInfo.FieldFlags.Linkable);
						if (info != null && info.GetValue(node.LinkedMirror) == null) {
							this.Update(node.LinkedMirror,info,kv.Value.LinkedMirror);
						}
					}
				}
			}
			return newOnly;
		}
		/// <summary>
		/// Add an node with a node factory template and node data to the builder's graph.
		/// </summary>
		/// <param name="item">The node data to be added.</param>
		/// <param name="template">The node template.</param>
		/// <returns>node successfully created for the item; otherwise, returns null if a proper <see cref="NodeTemplate" /> is not defined.</returns>
		protected Node Add(IAtom item, NodeTemplate template){
			// Creates the node with the template's layout, then applies a memorized position if
			// the configuration has one.
			var node = this.Graph.New(item,template.NodeName(item));
			node.Layout = template.NodeLayout;

			if (this.Configuration != null) {
				// Memorized?
				var position = this.Configuration.GetPosition(item);
				if (position != null) {
					node.Position = position.Value;
				}
			}

			var links = template.NodeEdges(item);
			for (var i = 0; i < links.Count; i++) {
				var link = links[i];
				if (template.GetIsVisible(link.Field)) {
					// Inside a batch the edge is queued, because its target node may not exist
					// yet.
					if (updateLevel > 0) {
						this.AddUpdateRequest(node,link,template.GetLayout(link.Field),template.GetLabel(link.Field));
					} else {
						var edge = this.Graph.New(node,link.Field.Name,link.Value);
						if (edge != null) {
							edge.Label = template.GetLabel(link.Field);
							edge.Layout = template.GetLayout(link.Field);
							edge.SiblingMode = link.SiblingMode;
						}
					}
				}
			}
			return node;
		}

		/// <summary>
		/// In the EdgeFields overloads, argument order gives the direction: the first argument is
		/// the source and the second the target. A null node or atom yields null.
		/// </summary>
		private IAtomFieldInfo[] EdgeFields(Node node, IAtomFactoryInfo connector){
			if (node != null) {
				return this.EdgeFields(node.Data,connector);
			} else {
				return null;
			}
		}

		private IAtomFieldInfo[] EdgeFields(IAtomFactoryInfo connector, Node node){
			if (node != null) {
				return this.EdgeFields(connector,node.Data);
			} else {
				return null;
			}
		}

		private IAtomFieldInfo[] EdgeFields(IAtom atom, IAtomFactoryInfo connector){
			if (atom != null) {
				return this.EdgeFields(atom.GetFactory(),connector);
			} else {
				return null;
			}
		}

		private IAtomFieldInfo[] EdgeFields(IAtomFactoryInfo connector, IAtom atom){
			if (atom != null) {
				return this.EdgeFields(connector,atom.GetFactory());
			} else {
				return null;
			}
		}

		/// <summary>
		/// Lists the visible edge fields of fromFactory's template that can hold a toFactory record.
		/// Returns null, not an empty array, when there are none, and callers test for null.
		/// </summary>
		private IAtomFieldInfo[] EdgeFields(IAtomFactoryInfo fromFactory, IAtomFactoryInfo toFactory){
			if (fromFactory == null || toFactory == null) {
				return null;
			}

			var template = this[fromFactory];
			if (template == null) {
				return null;
			}

			List<IAtomFieldInfo> fields = null;
			// A field qualifies when it is visible in the template and the target factory accepts
			// it. The list is sized to all of the template's edge fields.
			foreach (var field in template.EdgeFields){
				if(template.GetIsVisible(field)){
					// 2.0.2621: Check in reverse, not gonna work if interfaces!
					if(toFactory.IsCompatibleWithField(field)){
						if(fields==null){
							fields= new List<IAtomFieldInfo>(template.EdgeFields.Length);
						}
						fields.Add(field);
					}

				}
			}
			if (fields == null) {
				return null;
			} else {
				return fields.ToArray();
			}
		}

		/// <summary>
		/// Collects both directions: first a's fields that accept b, then b's fields that accept a.
		/// For example, two matching fields on a and none on b give two entries, both from a.
		/// Returns null when there are no entries.
		/// </summary>
		public LinkInfo GetLinkInfo(Node a, Node b){
			return this.GetLinkInfo(a, b, false);
		}

		private LinkInfo GetLinkInfo(Node a, Node b, bool onlyLinked){
			if (a == null || b == null || a.Data == null || b.Data == null) {
				return null;
			}
			var result = new LinkInfo();
			var fields = this.EdgeFields(a,b.Data.GetFactory());
			if (fields != null) {
				for (var i = 0; i < fields.Length; i++) {
					// The label comes from the source node's template.
					result.Add(a,b,fields[i],onlyLinked,this[a.Data.GetFactory()].GetDisplayLabel(fields[i]));
				}
			}
			fields = this.EdgeFields(b,a.Data.GetFactory());
			if (fields != null) {
				for (var i = 0; i < fields.Length; i++) {
					result.Add(b,a,fields[i],onlyLinked,this[b.Data.GetFactory()].GetDisplayLabel(fields[i]));
				}
			}
			return result.Items.Count == 0 ? null : result;
		}

		public bool Linkable(Node a, Node b){
			return (this.GetLinkInfo(a,b,false) != null);
		}

		public bool Linkable(Node a, INodeList b){
			foreach (Node node in b){
				if (this.Linkable(a,node)) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// True when a field exists in either direction between the node and the connector factory.
		/// </summary>
		public bool Linkable(Node node, IAtomFactoryInfo connector){
			return (this.EdgeFields(node,connector) != null || this.EdgeFields(connector,node) != null);
		}

		public bool Linked(Node a, Node b){
			return (this.GetLinkInfo(a,b,true) != null);
		}

		/// <summary>
		/// Applies link or unlink to every candidate field in both directions. Detaching returns no
		/// edge, so with link false the result is null even after fields have been cleared.
		/// </summary>
		public IEdgeList Linked(Node a, Node b, bool link, bool preserveExistingLinks = false){
			var info = this.GetLinkInfo(a,b,false);
			if (info == null) {
				return null;
			}
			var result = new EdgeCollectionLight();
			foreach (var item in info.Items){
				var edge = this.Linked(item,link,preserveExistingLinks);
				if (edge != null) {
					result.Add(edge);
				}
			}
			return result.Count == 0 ? null : result;
		}

		public Edge Linked(LinkInfo.Entry entry, bool link, bool preserveExistingLinks = false){
			var oldTo = entry.FieldTo.GetValue(entry.NodeFrom.Data) as IAtom;
			// Nothing to do when the current state already matches the request: already linked
			// when attaching, or not linked when detaching.
			if (ReferenceEquals(oldTo,entry.NodeTo.Data) == link) {
				return null;
			}
			if (link) {
				// Attach.
				if (preserveExistingLinks && entry.FieldTo.GetValue(entry.NodeFrom.Data) != null) {
					return null; // In this mode preserving existing link is wanted.
				}
				// The data field is set first, then the new edge is added. The edge to the
				// previous target is removed only after that.
				entry.FieldTo.SetValue(entry.NodeFrom.Data,entry.NodeTo.Data);
				var template = this[entry.NodeFrom.Data.GetFactory()];
				var edge = this.Graph.New(entry.NodeFrom,entry.FieldTo.Name,entry.NodeTo);
				edge.Label = template.GetLabel(entry.FieldTo);
				edge.Layout = template.GetLayout(entry.FieldTo);
				edge.SiblingMode = template.GetSiblingMode(entry.FieldTo);
				if (oldTo != null) {
					this.Graph.Remove(entry.NodeFrom,entry.FieldTo.Name,oldTo);
				}
				return edge;
			} else {
				// Detach.
				entry.FieldTo.SetValue(entry.NodeFrom.Data,null);
				this.Graph.Remove(entry.NodeFrom, entry.FieldTo.Name, entry.NodeTo);
				return null;
			}
		}

		/// <summary>
		/// Replaces a link field's value and keeps the graph edges in step, using Graph[atom] to
		/// find the record's node. Returns true only when the reference actually changed.
		/// </summary>
		public bool Update(IAtom atom, IAtomFieldInfo field, IAtom newValue){
			var oldValue = field.GetValue(atom) as IAtom;
			if (!ReferenceEquals(oldValue,newValue)) {
				if (oldValue != null) {
					// Detach.
					this.Graph.Remove(this.Graph[atom],field.Name,oldValue);
				}
				field.SetValue(atom,newValue);
				if (newValue != null) {
					// Attach.
					var template = this[atom.GetFactory()];
					var edge = this.Graph.New(this.Graph[atom],field.Name,newValue);
					if (edge != null) {
						edge.Label = template.GetLabel(field);
						edge.Layout = template.GetLayout(field);
						edge.SiblingMode = template.GetSiblingMode(field);
					}
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Throws ArgumentOutOfRangeException for a null node or a node without data. The node
		/// leaves the graph before its record is deleted, and Data is cleared so later calls treat
		/// it as empty.
		/// </summary>
		public void Delete(Node a){
			if (a == null || a.Data == null) {
				throw new ArgumentOutOfRangeException();
			}
			this.Graph.Remove(a);
			a.Data.Delete();
			a.Data = null;
		}
	}
}

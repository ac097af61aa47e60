/*
 * Converts a selection of graph nodes to JSON text and back. Serialize records each selected
 * node's editable attribute values, its position relative to the selection's center and its links.
 * Neighbouring or linked atoms outside the selection become proxy nodes that carry only a URI and
 * any links back into the selection. Deserialize parses that text through a one-entry static
 * cache, resolves each URI against the database collections, and builds a GraphPart whose nodes
 * and proxy neighbours link to each other by reference. Convert runs both steps without the
 * prettifying pass.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Quest.Graph2D;
using Quest.Atomic.Graph2D;
using Newtonsoft.Json;
using System.Runtime.Serialization;
using System.Windows.Forms;

namespace Quest.Atomic.Graph2D
{
	public class ClipboardHelper
	{
		/// <summary>
		/// These three fields hold the last text given to TryDeserializeDTO, whether it parsed, and
		/// the parsed DTO. Repeated CanDeserialize and Deserialize calls on the same text therefore
		/// parse it only once.
		/// </summary>
		private static string _cachedDeserializeCode;
		private static bool? _cachedCanDeserializeResult;
		private static GraphDTO _cachedDeserializeGraphDTO;

		/// <summary>
		/// Depth-first search along Links, memoized in resolved. Marking from as false before
		/// recursing stops cycles from looping. For example, with A→B→A and a search for C, B's
		/// recursion back into A returns the stored false.
		/// </summary>
		private static bool PointsTo(GraphDTO graphDTO, NodeDTO from, NodeDTO to, Dictionary<NodeDTO, bool> resolved)
		{
			bool result;
			if (resolved.TryGetValue(from, out result))
				return result;

			// Serialize replaces empty Links dictionaries with null, so both forms can reach this
			// check.
			if (from.Links == null || from.Links.Count == 0)
			{
				resolved.Add(from, false);
				return false;
			}

			if (from.Links.Values.Contains<NodeDTO>(to))
			{
				resolved.Add(from, true);
				return true;
			}

			resolved[from] = false;
			foreach (var toProxy in from.Links.Values)
			{
				if (PointsTo(graphDTO, toProxy, to, resolved))
				{
					resolved[from] = true;
					return true;
				}
			}

			resolved[from] = false;
			return false;
		}

		private static bool PointsTo(GraphDTO graphDTO, NodeDTO from, NodeDTO to)
		{
			return PointsTo(graphDTO, from, to, new Dictionary<NodeDTO, bool>());
		}

		/// <summary>
		/// Serialize writes this signature, and TryDeserializeDTO requires the text to contain it
		/// both before and after parsing.
		/// </summary>
		const string GraphDTOSignature = "GraphDTO";

		public static string Serialize(Graph graph, INodeList nodes)
		{
			return Serialize(graph, nodes, true);
		}

		private static string Serialize(Graph graph, INodeList nodes, bool prettify)
		{
			var graphDTO = new GraphDTO();
			graphDTO.Signature = GraphDTOSignature;

			// Holds one DTO per atom. Dictionary.Add throws if the same atom is added twice.
			var atomNodeDTOs = new Dictionary<IAtom, NodeDTO>(new AtomEqualityComparer());
			// Records every DTO that is the target of some link; the sort uses it to place link
			// targets first.
			var pointedToByAnyone = new HashSet<NodeDTO>();

			foreach (Node n in nodes)
			{
				var atom = graph[n];
				var nodeDTO = new NodeDTO();
				nodeDTO.Uri = AtomLinkInfo.AtomPersistentUri(atom);
				nodeDTO.Layout.X = n.Position.X;
				nodeDTO.Layout.Y = n.Position.Y;
				if (n.Pin) nodeDTO.Layout.Pin = true;

				atomNodeDTOs.Add(atom, nodeDTO);
				graphDTO.Nodes.Add(nodeDTO);
			}


			// Neighbours minus the selection become proxies. They get no layout, so the centering
			// step skips them.
			var neighbours = graph.NeighboursOf(nodes);
			neighbours.Remove(nodes);

			var toProcess = new List<IAtom>();

			foreach (Node n in neighbours)
			{
				toProcess.Add(graph[n]);
			}

			foreach (var atom in toProcess)
			{
				var nodeDTO = new NodeDTO();
				nodeDTO.Uri = AtomLinkInfo.AtomPersistentUri(atom);
				nodeDTO.IsProxy = true;

				atomNodeDTOs.Add(atom, nodeDTO);
				graphDTO.Nodes.Add(nodeDTO);
			}

			// Only selected nodes write attributes and links. A linked atom not yet known becomes
			// a new proxy and is appended to toProcess, so the next loop also gives it back-links.
			foreach (Node n in nodes)
			{
				var atom = graph[n];
				var nodeDTO = atomNodeDTOs[atom];

				foreach (IAtomFieldInfo field in AtomInfo.GetFields(atom, AtomInfo.FieldFlags.Editable))
				{
					object value = field.GetValue(atom);
					if (value != null) nodeDTO.Attributes.Add(field.Name, value);
				}

				foreach (IAtomFieldInfo field in AtomInfo.GetFields(atom, AtomInfo.FieldFlags.Linkable))
				{
					IAtom value = (IAtom)field.GetValue(atom);
					if (value != null)
					{
						NodeDTO proxyNodeDTO;
						if (atomNodeDTOs.TryGetValue(value, out proxyNodeDTO))
						{
							nodeDTO.Links.Add(field.Name, proxyNodeDTO);
							pointedToByAnyone.Add(proxyNodeDTO);
						}
						else
						{
							proxyNodeDTO = new NodeDTO();
							proxyNodeDTO.Uri = AtomLinkInfo.AtomPersistentUri(value);
							proxyNodeDTO.IsProxy = true;

							atomNodeDTOs.Add(value, proxyNodeDTO);
							graphDTO.Nodes.Add(proxyNodeDTO);
							toProcess.Add(value);

							nodeDTO.Links.Add(field.Name, proxyNodeDTO);
							pointedToByAnyone.Add(proxyNodeDTO);
						}
					}
				}

				// Empty dictionaries become null so that NullValueHandling.Ignore leaves them out
				// of the JSON.
				if (nodeDTO.Attributes.Count == 0) nodeDTO.Attributes = null;
				if (nodeDTO.Links.Count == 0) nodeDTO.Links = null;
			}

			// Proxies only keep links that point back at selected, non-proxy nodes. Links to other
			// proxies or to atoms outside the map are dropped.
			foreach (var atom in toProcess)
			{
				var nodeDTO = atomNodeDTOs[atom];

				foreach (IAtomFieldInfo field in AtomInfo.GetFields(atom, AtomInfo.FieldFlags.Linkable))
				{
					IAtom fieldValue = (IAtom)field.GetValue(atom);
					if (fieldValue == null) continue;
					NodeDTO realNodeDTO;
					if (!atomNodeDTOs.TryGetValue(fieldValue, out realNodeDTO)) continue;
					if (realNodeDTO.IsProxy.GetValueOrDefault(false)) continue;
					nodeDTO.Links.Add(field.Name, realNodeDTO);
					pointedToByAnyone.Add(realNodeDTO);
				}

				if (nodeDTO.Attributes.Count == 0) nodeDTO.Attributes = null;
				if (nodeDTO.Links.Count == 0) nodeDTO.Links = null;
			}

			// Builds the bounding box of 1×1 rectangles at each node position, then shrinks it by
			// 1 to get the span. Example: nodes at (10,20) and (30,60) give a box of width 20 and
			// height 40, so the center is (20,40). The nodes are stored as (-10,-20) and (10,20).
			var totalRect = Rectangle.Empty;
			foreach (var node in graphDTO.Nodes)
			{
				if (!node.Layout.X.HasValue || !node.Layout.Y.HasValue) continue;
				totalRect = GraphicsTools.EmptySafeUnion(totalRect, new Rectangle(node.Layout.X.Value, node.Layout.Y.Value, 1, 1));
			}
			if (!totalRect.IsEmpty)
			{
				totalRect.Width -= 1;
				totalRect.Height -= 1;
				int centerX = totalRect.Width / 2;
				int centerY = totalRect.Height / 2;

				graphDTO.Layout.X = totalRect.Location.X + centerX;
				graphDTO.Layout.Y = totalRect.Location.Y + centerY;

				foreach (var node in graphDTO.Nodes)
				{
					if (!node.Layout.X.HasValue || !node.Layout.Y.HasValue) continue;
					node.Layout.X -= graphDTO.Layout.X.Value;
					node.Layout.Y -= graphDTO.Layout.Y.Value;
				}
			}

			// If a reaches b by links, a sorts after b, so link targets come before the nodes that
			// point at them. Ties go to link targets first, then to proxies, then to the URI
			// compared case-insensitively. Because targets come first, PreserveReferencesHandling
			// writes each target in full at its own place in the array, and links to it become
			// $ref entries.
			graphDTO.Nodes.Sort((a, b) =>
			{
				if (PointsTo(graphDTO, a, b)) return 1;
				if (PointsTo(graphDTO, b, a)) return -1;

				int cmp;

				// This gives -1 when only a is a target and +1 when only b is, so targets come
				// first.
				cmp = (pointedToByAnyone.Contains(a) ? -1 : 0) - (pointedToByAnyone.Contains(b) ? -1 : 0);
				if (cmp != 0) return cmp;

				cmp = (a.IsProxy.GetValueOrDefault(false) ? -1 : 0) - (b.IsProxy.GetValueOrDefault(false) ? -1 : 0);
				if (cmp != 0) return cmp;

				return string.Compare(a.Uri, b.Uri, true);
			});

			// Empty layouts become null so that they are omitted from the output.
			if (graphDTO.Layout.IsEmpty) graphDTO.Layout = null;
			foreach (var node in graphDTO.Nodes)
				if (node.Layout.IsEmpty) node.Layout = null;

			// PreserveReferencesHandling.Objects gives each object an $id and writes repeats as
			// $ref. This is how shared link targets survive the round trip.
			var json = JsonConvert.SerializeObject(graphDTO, new JsonSerializerSettings
			{
				Formatting = Newtonsoft.Json.Formatting.None,
				ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
				NullValueHandling = NullValueHandling.Ignore,
				TypeNameHandling = TypeNameHandling.None,
				PreserveReferencesHandling = PreserveReferencesHandling.Objects,
			});

			if (prettify) return SimplifiedJson(json);
			return json;
		}

		/// <summary>
		/// Removes every "$id" property that no "$ref" points at. The first pass collects the
		/// referenced ids; the second copies the text, keeping referenced $id entries and cutting
		/// the others. Example: {"$id":"3","Uri":"x"} with no $ref to 3 becomes {"Uri":"x"}, and
		/// {"$id":"5"} becomes {}. The string matching depends on Formatting.None output, where $id
		/// is the first property and no whitespace is written.
		/// </summary>
		private static string SimplifiedJson(string json)
		{
			if (string.IsNullOrEmpty(json)) return json;

			var referenced = new HashSet<string>();

			int idxFrom = 0;

			while (idxFrom < json.Length)
			{
				var idx = json.IndexOf("{\"$ref\":\"", idxFrom);
				if (idx < 0) break;

				var idxEnd = json.IndexOf("\"", idx + "{\"$ref\":\"".Length);
				if (idxEnd < 0) break;

				var id = json.Substring(idx + "{\"$ref\":\"".Length, idxEnd - (idx + "{\"$ref\":\"".Length));
				referenced.Add(id);

				idxFrom = idxEnd + "\"".Length;
			}

			var sb = new StringBuilder();
			idxFrom = 0;
			while (idxFrom < json.Length)
			{
				var idx = json.IndexOf("{\"$id\":\"", idxFrom);
				if (idx < 0)
				{
					sb.Append(json.Substring(idxFrom));
					break;
				}
				
				var idxEnd = json.IndexOf("\"", idx + "{\"$id\":\"".Length);
				if (idxEnd < 0)
				{
					sb.Append(json.Substring(idxFrom));
					break;
				}

				var id = json.Substring(idx + "{\"$id\":\"".Length, idxEnd - (idx + "{\"$id\":\"".Length));
				sb.Append(json.Substring(idxFrom, idx - idxFrom));

				var idxTo = idxEnd + "\"".Length;

				if (referenced.Contains(id))
				{
					sb.Append(json.Substring(idx, idxTo - idx));
				}
				else
				{
					// Tries the form with a trailing comma, then the lone-property form; if
					// neither matches the text, it throws.
					var s = "{" + string.Format("\"$id\":\"{0}\",", id);
					if (json.Substring(idx, s.Length) != s)
					{
						s = "{" + string.Format("\"$id\":\"{0}\"", id);
						if (json.Substring(idx, s.Length) != s)
						{
							throw new Exception("Assertion failed");
						}
					}
					sb.Append("{");
					idxTo = idx + s.Length;
				}

				idxFrom = idxTo;
			}
			return sb.ToString();
		}

		/// <summary>
		/// Reparses only when the text differs from the cached text. Text without braces or the
		/// signature is rejected before parsing. Parse exceptions are swallowed and cached as
		/// false. On success, callers receive the cached DTO instance itself.
		/// </summary>
		private static bool TryDeserializeDTO(string code, out GraphDTO graphDTO)
		{
			graphDTO = null;
			if (string.IsNullOrEmpty(code)) return false;

			if (_cachedDeserializeCode != code || !_cachedCanDeserializeResult.HasValue)
			{
				_cachedDeserializeCode = code;
				_cachedCanDeserializeResult = null;
				_cachedDeserializeGraphDTO = null;
				if (code.Contains("{") && code.Contains("}") && code.Contains(GraphDTOSignature))
				{
					try
					{
						_cachedDeserializeGraphDTO = JsonConvert.DeserializeObject<GraphDTO>(code, new JsonSerializerSettings
						{
							ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
							NullValueHandling = NullValueHandling.Ignore,
							TypeNameHandling = TypeNameHandling.None,
							PreserveReferencesHandling = PreserveReferencesHandling.Objects,
						});
						if (_cachedDeserializeGraphDTO.Signature == GraphDTOSignature)
						{
							_cachedCanDeserializeResult = true;
						}
						else
						{
							_cachedDeserializeGraphDTO = null;
							_cachedCanDeserializeResult = false;
						}
					}
					catch
					{
						_cachedCanDeserializeResult = false;
					}
				}
				else
				{
					_cachedCanDeserializeResult = false;
				}
			}

			// Every branch above assigns a value, so .Value is set here.
			if (_cachedCanDeserializeResult.Value)
			{
				graphDTO = _cachedDeserializeGraphDTO;
				return true;
			}
			return false;
		}

		public static bool CanDeserialize(string code)
		{
			GraphDTO graphDTO;
			return TryDeserializeDTO(code, out graphDTO);
		}


		/// <summary>
		/// One node of a deserialized part. Links point to other GraphPartNodes in the same
		/// GraphPart. Position is relative to the part's center. Factory and LinkedMirror come from
		/// the collection and atom bound from the node's URI.
		/// </summary>
		public class GraphPartNode
		{
			public Dictionary<string, object> Attributes;
			public Dictionary<string, GraphPartNode> Links;
			public Point? Position;

			public bool Pin;

			public IAtomFactoryInfo Factory;
			public IAtom LinkedMirror;

			public GraphPartNode()
			{
				Attributes = new Dictionary<string, object>();
				Links = new Dictionary<string, GraphPartNode>();
			}
		}

		public class GraphPart
		{
			/// <summary>
			/// Keyed by the node's index in the DTO's Nodes list, so that Deserialize can resolve
			/// links by index. Add throws on a duplicate key.
			/// </summary>
			Dictionary<int, GraphPartNode> _allNodes = new Dictionary<int, GraphPartNode>();

			public Point? Position;
			public IList<GraphPartNode> Nodes;
			public IList<GraphPartNode> Neighbours;

			public GraphPart()
			{
				Nodes = new List<GraphPartNode>();
				Neighbours = new List<GraphPartNode>();
			}

			public void Add(int key, bool isProxyNode, GraphPartNode nodePart)
			{
				_allNodes.Add(key, nodePart);

				if (isProxyNode)
				{
					Neighbours.Add(nodePart);
				}
				else
				{
					Nodes.Add(nodePart);
				}
			}

			public GraphPartNode Get(int key)
			{
				GraphPartNode nodePart;
				if (_allNodes.TryGetValue(key, out nodePart)) return nodePart;
				return null;
			}

			private void RemoveLinkToNode(GraphPartNode container, GraphPartNode nodePart)
			{
				if (container.Links == null || container.Links.Count == 0) return;

				var keys = container.Links.Where(p => p.Value == nodePart).Select(p => p.Key).ToList();
				foreach (var key in keys)
				{
					container.Links.Remove(key);
				}
			}

			private void RemoveLinkToNode(IList<GraphPartNode> container, GraphPartNode nodePart)
			{
				foreach (var p in container)
				{
					RemoveLinkToNode(p, nodePart);
				}
			}

			/// <summary>
			/// Finds the key by reference, drops the node from both lists, then strips every link
			/// to it from the remaining nodes.
			/// </summary>
			public void Remove(GraphPartNode nodePart)
			{
				var key = _allNodes.Where(p => p.Value == nodePart).Select(p => p.Key).FirstOrDefault();
				_allNodes.Remove(key);

				Nodes.Remove(nodePart);
				Neighbours.Remove(nodePart);

				RemoveLinkToNode(Nodes, nodePart);
				RemoveLinkToNode(Neighbours, nodePart);
			}

			public void Remove(IEnumerable<GraphPartNode> nodeParts)
			{
				// Copies the input first, because callers may pass a query over Neighbours, which
				// Remove changes.
				var nodes = nodeParts.ToList();
				foreach (var nodePart in nodes)
				{
					Remove(nodePart);
				}
			}
		}

		/// <summary>
		/// The fields are nullable so that unset values are left out of the JSON.
		/// </summary>
		[DataContract]
		private class NodeLayoutDTO
		{
			[DataMember] public int? X;
			[DataMember] public int? Y;
			[DataMember] public bool? Pin;

			public bool IsEmpty
			{
				get { return X == null && Y == null && Pin == null; }
			}
		}

		[DataContract]
		private class NodeDTO
		{
			[DataMember] public string Uri;
			[DataMember] public bool? IsProxy;
			[DataMember] public NodeLayoutDTO Layout;
			[DataMember] public Dictionary<string, object> Attributes;
			[DataMember] public Dictionary<string, NodeDTO> Links;

			public NodeDTO()
			{
				Attributes = new Dictionary<string, object>();
				Links = new Dictionary<string, NodeDTO>();
				Layout = new NodeLayoutDTO();
			}
		}

		[DataContract]
		private class GraphLayoutDTO
		{
			[DataMember] public int? X;
			[DataMember] public int? Y;

			public bool IsEmpty
			{
				get { return X == null && Y == null; }
			}
		}


		[DataContract]
		private class GraphDTO
		{
			[DataMember] public string Signature;
			[DataMember] public GraphLayoutDTO Layout;
			[DataMember] public List<NodeDTO> Nodes;

			public GraphDTO()
			{
				Nodes = new List<NodeDTO>();
				Layout = new GraphLayoutDTO();
			}
		}


		/// <summary>
		/// Empty text yields an empty part, and text that is not a graph throws
		/// NotSupportedException. Nodes are built in a first pass and links in a second. Nodes with
		/// an empty URI or an unbound collection are skipped, so links to them are dropped.
		/// Finally, proxies whose atom could not be bound are removed.
		/// </summary>
		public static GraphPart Deserialize(Database data, string code)
		{
			if (string.IsNullOrEmpty(code)) return new GraphPart();
			
			GraphDTO graphDTO;
			if (!TryDeserializeDTO(code, out graphDTO))
			{
				throw new NotSupportedException();
			}

			var binder = data.Collections;
			var graphPart = new GraphPart();

			if (graphDTO.Layout.X.HasValue && graphDTO.Layout.Y.HasValue)
			{
				graphPart.Position = new Point(graphDTO.Layout.X.Value, graphDTO.Layout.Y.Value);
			}

			// Nodes
			for (int i = 0; i < graphDTO.Nodes.Count; i++)
			{
				var nodeDTO = graphDTO.Nodes[i];
				var nodePart = new GraphPartNode();

				var uri = AtomLinkInfo.Deserialize(nodeDTO.Uri);
				if (!uri.IsEmpty)
				{
					var collection = binder.BindDirect(uri.CollectionName);
					if (collection != null)
					{
						nodePart.Factory = collection.Factory;
						// A URI carrying a UUID binds by UUID; otherwise it binds by AtomID.
						if (uri.AtomUUID != null)
						{
							nodePart.LinkedMirror = binder.BindDirect(collection, uri.AtomUUID);
						}
						else
						{
							nodePart.LinkedMirror = binder.BindDirect(collection, uri.AtomID);
						}

						if (nodeDTO.Attributes != null)
						{
							foreach (var p in nodeDTO.Attributes)
							{
								nodePart.Attributes.Add(p.Key, p.Value);
							}
						}
						if (nodeDTO.Layout.X.HasValue && nodeDTO.Layout.Y.HasValue)
						{
							nodePart.Position = new Point(nodeDTO.Layout.X.Value, nodeDTO.Layout.Y.Value);
						}

						nodePart.Pin = nodeDTO.Layout.Pin.GetValueOrDefault(false);

						graphPart.Add(i, nodeDTO.IsProxy.GetValueOrDefault(false), nodePart);
					}
				}
			}

			// Links
			for (int i = 0; i < graphDTO.Nodes.Count; i++)
			{
				var nodeDTO = graphDTO.Nodes[i];
				if (nodeDTO.Links == null) continue;

				var nodePart = graphPart.Get(i);
				if (nodePart == null) continue;
				foreach (var p in nodeDTO.Links)
				{
					if (p.Value == null) continue;
					// After Json.NET resolves $ref, a link value is the same object as its array
					// element, so the reference-based IndexOf finds that element's index.
					var found = graphPart.Get(graphDTO.Nodes.IndexOf(p.Value));
					if (found == null) continue;

					nodePart.Links.Add(p.Key, found);
				}
			}

			// Remove invalid nodes
			graphPart.Remove(graphPart.Neighbours.Where(n => n.LinkedMirror == null));

			return graphPart;
		}

		/// <summary>
		/// Round-trips through unprettified JSON. This also replaces the static deserialization
		/// cache with this text.
		/// </summary>
		public static GraphPart Convert(Database data, Graph graph, INodeList nodes)
		{
			return Deserialize(data, Serialize(graph, nodes, false));
		}
	}
}

/*
 * Keeps a graph's node and edge collections, a lazily built Space used for hit testing and clipped
 * selection, and node layouts that can be captured, applied, saved and loaded. Painting sets the
 * canvas smoothing from SmoothingMode and the canvas scale, draws edges before nodes, and restores
 * the canvas settings in a finally block. Edits call Invalidate, which clears collection caches
 * and drops the Space. Inside nested BeginUpdate/EndUpdate calls that work is only flagged, and it
 * runs once when the outermost EndUpdate brings the level back to zero.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.Serialization.Formatters.Binary;

namespace Quest.Graph2D
{
	public class Graph: IGraph
	{
		public NodeCollection Nodes;
		public EdgeCollection Edges;
		/// <summary>
		/// Backing field for space; null means the spatial index must be rebuilt, which the space
		/// getter does on next use.
		/// </summary>
		protected Space pSpace;

		// SetLayout gets a layout and applies it nicely, including cooperation between
		// BeginUpdate/EndUpdate and pin encapsulation
		//
		internal class GraphLayoutBinder: System.Runtime.Serialization.SerializationBinder
		{
			/// <summary>
			/// Matches the GraphLayout types by name suffix, so the namespace and assembly named in
			/// the stream are ignored; ArrayList and Point must match their full names exactly.
			/// </summary>
			public override System.Type BindToType(string assemblyName, string typeName)
			{
				if(typeName.EndsWith(".GraphLayout"))
					return typeof(GraphLayout);
				
				else if(typeName.EndsWith(".GraphLayout+NodeLayout"))
					return typeof(GraphLayout.NodeLayout);

				// Besides these a saved layout holds only the ArrayList of its nodes and their
				// Points; any other type is refused.
				else if(typeName == typeof(ArrayList).FullName)
					return typeof(ArrayList);

				else if(typeName == typeof(Point).FullName)
					return typeof(Point);

				// The exception leaves Deserialize, and LoadLayout's catch swallows it.
				throw new System.Runtime.Serialization.SerializationException(typeName);
			}
		} // GraphLayoutBinder

		public GraphLayout Layout
		{
			get
			{
				// Builds a new snapshot on every read, in the order of the Nodes collection;
				// SetLayout replays that order to restore layering.
				GraphLayout result = new GraphLayout();
				foreach(Node node in Nodes)
					result.Add(node);
				return result;
			}
			set
			{
				// Assigning a layout overwrites every matched node's position, empty or not.
				SetLayout(value, false);
			}
		}

		private void SetLayout(GraphLayout value, bool preserveNonEmptyPositions)
		{
			// An empty layout changes nothing, so LoadLayout on a missing file leaves the graph as
			// it is.
			if(value.Nodes.Count > 0)
			{
				// Nodes are matched by ID; if two graph nodes share an ID, the later one in Nodes
				// wins. Layout entries with unknown IDs are skipped, and nodes missing from the
				// layout keep their state.
				Hashtable map = new Hashtable();
				foreach(Node node in Nodes)
					map[node.ID] = node;
				// Batching defers the Invalidate below to the matching EndUpdate, so caches are
				// cleared once rather than per node.
				BeginUpdate();
				try
				{
					// Each matched node is brought to front in layout order, so the last entry
					// ends up on top, as it was when saved.
					foreach(GraphLayout.NodeLayout layout in value.Nodes)
					{
						Node node = (Node)map[layout.ID];
						if(node != null)
						{
							// Point.IsEmpty means both coordinates are zero, so with preserve set,
							// a node at (0,0) still takes the saved position while a node at
							// (10,0) keeps its own.
							if(node.Position.IsEmpty || !preserveNonEmptyPositions)
								node.Position = layout.Position;
							// The pin flag is applied whether or not the position was preserved.
							node.Pin = ((layout.Flags & GraphLayout.NodeLayout.Flag_Pin) != 0);
							// restore layering too! (issue 568)
							Nodes.BringToFront(node);
						}
					}
					Invalidate();
				}
				finally
				{
					EndUpdate();
				}
			}
		} // SetLayout

		public void LoadLayout(string fileName, bool preserveNonEmptyPositions = false)
		{
			if(!System.IO.File.Exists(fileName))
			{
				SetLayout(new GraphLayout(), preserveNonEmptyPositions);
				return;
			}

			try
			{
				// The file is opened inside the try, so an open failure is swallowed like a
				// deserialization error.
				System.IO.Stream stream = new System.IO.FileStream(fileName, System.IO.FileMode.Open);
				try
				{
					BinaryFormatter bFormatter = new BinaryFormatter();
					bFormatter.Binder = new GraphLayoutBinder();
					// A failed cast or a refused type also lands in the outer catch.
					SetLayout((GraphLayout)bFormatter.Deserialize(stream), preserveNonEmptyPositions);
				}
				finally
				{
					stream.Close();
				}
			}
			catch(Exception)
			{} // silently pass deserialization errors
		} // LoadLayout

		public void SaveLayout(string fileName)
		{
			// FileMode.Create truncates an existing file. Unlike LoadLayout, exceptions here reach
			// the caller.
			System.IO.Stream stream = new System.IO.FileStream(fileName, System.IO.FileMode.Create);
			try
			{
				BinaryFormatter bFormatter = new BinaryFormatter();
				bFormatter.Serialize(stream, Layout);
			}
			finally
			{
				stream.Close();
			}
		} // SaveLayout

		/// <summary>
		/// Blends a translucent foreground over the background into an opaque color. Blue with
		/// alpha 50 over white gives alpha about 0.196 and beta about 0.804, so about (205, 205,
		/// 255); the byte casts truncate.
		/// </summary>
		private static Color RemoveAlpha(Color background, Color foreground)
		{
			// set alpha to 255
			if(foreground.A == 255)
				return foreground;
			double alpha = ((double)foreground.A) / 255;
			double beta = 1 - alpha;
			return Color.FromArgb(255,
				(byte) (foreground.R * alpha + background.R * beta),
				(byte) (foreground.G * alpha + background.G * beta),
				(byte) (foreground.B * alpha + background.B * beta)
				);
		}

		/// <summary>
		/// Called from the constructor, so an override decides which collection type Nodes holds.
		/// </summary>
		protected virtual NodeCollection CreateNodeCollection()
		{
			return new NodeCollection(this);
		}

		protected virtual EdgeCollection CreateEdgeCollection()
		{
			return new EdgeCollection(this);
		} // CreateEdgeCollection

		public Graph()
		{
			Nodes = CreateNodeCollection();
			Edges = CreateEdgeCollection();
			// Default makes SetCanvasSmoothingMode pass an unmodified configuration.
			this.SmoothingMode = SmoothingMode.Default;
        } // Graph

		/// <summary>
		/// Assigning null, as Invalidate does, makes the next HitTest, SelectNodes or clipped
		/// PaintTo build a fresh Space.
		/// </summary>
		protected Space space
		{
			get
			{
				if (pSpace == null)
					pSpace = new Space(this);
				return pSpace;
			}
			set
			{
				pSpace = value;
			}
		} // space

		public SmoothingMode SmoothingMode { get; set; }

		// for rapid access to cached HighlightBackBrush
		private static Brush _highlightBackBrush = null;

		public static Color HighlightBackColor = Color.Blue;
		public static Color HighlightForeColor = Color.White;
		public static Color HighlightBorderColor = Color.FromArgb(0, 0, 0x80);

		// alpha for overlay brush
		private const int OverlayAlpha = 50;

		/// <summary>
		/// Static initializers run in textual order, so this uses the blue set above. Later changes
		/// to HighlightBackColor do not update it.
		/// </summary>
		public static Color NotOwnedHighlightBackColor = RemoveAlpha(Color.White, 
			Color.FromArgb(OverlayAlpha, Graph.HighlightBackColor));
		/// <summary>
		/// Color is a struct, so this holds a copy of the value at initialization.
		/// </summary>
		public static Color NotOwnedHighlightForeColor = HighlightBorderColor;
		public static Color NotOwnedHighlightBorderColor = HighlightBorderColor;

		public static int HighlightPenWidth = 1;

		/// <summary>
		/// The brush is built from HighlightBackColor on first access and reused after that.
		/// </summary>
		public static Brush HighlightBackBrush
		{
			get
			{
				// return cached HighlightBackBrush instead of creating
				// a new brush each time
				if(_highlightBackBrush != null)
				{
					return _highlightBackBrush;
				}

				_highlightBackBrush = new SolidBrush(HighlightBackColor);
				return _highlightBackBrush;
			}
		} // HighlightBackBrush

		public object HitTest(int anX, int aY)
		{
			return space.HitTest(anX, aY);
		} // HitTest

		public void Calibrate(Graphics canvas)
		{
			// The handle wraps the GDI+ canvas only for this call and is disposed afterwards.
			using(IGraphics handle = GraphicsFactory.CreateHandle(canvas, false))
				this.Calibrate(handle);
		} // Calibrate

		public void Calibrate(IGraphics canvas)
		{
			// Drops the cached Space, or flags it during an update, since calibration can change
			// element bounds.
			Invalidate();
			Nodes.Calibrate(canvas);
			Edges.Calibrate(canvas);
		} // Calibrate

		// SetCanvasSmoothingMode has 'smart' behavior when SmoothingMode=HighSpeed or
		// HighQuality, better rendering small objects
		private SmoothingModeConfiguration SetCanvasSmoothingMode(IGraphics canvas)
		{
			// Returns the result of canvas.SetSmoothingMode, which the PaintTo overloads keep as
			// the configuration to restore.
			SmoothingModeConfiguration defaults = new SmoothingModeConfiguration();

			if(this.SmoothingMode != SmoothingMode.Default)
			{
				// default to Graph.SmoothingMode, will be modified based on the target
				// canvas resolution below
				bool smartRendering = false; // flag indicating smart mode

				// do smart rendering (which requires CoordinateTransforms, GDI+ 1, and the
				// canvas scale) only if we have to
				if(EnvironmentHelper.EnvironmentSupports(EnvironmentFeature.SmoothlyScalableSystemDrawingUserInterface))
				{
					// Where the environment supports it, rendering adapts to how large a unit
					// appears on this canvas. Below 1 and below 1.5, smoothing drops to HighSpeed
					// with Low interpolation; only the text hint differs. For example, pixelSize
					// 1.2 with HighQuality gives HighSpeed, Low and AntiAlias text.
					float pixelSize = GraphElement.PixelSize(canvas, 2); // sample a few units away
					if(pixelSize < 1.0f)
					{
						// extra small things (99-100% of all nodes/edges)
						smartRendering = true;
						defaults.SmoothingMode = SmoothingMode.HighSpeed;
						defaults.InterpolationMode = InterpolationMode.Low;

						// Modes other than the three cases, such as None, leave the text hint at
						// its configuration default.
						switch(this.SmoothingMode)
						{
							case SmoothingMode.HighQuality:
							case SmoothingMode.AntiAlias:
									defaults.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
									break;
							case SmoothingMode.HighSpeed:
									defaults.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixel;
									break;
						}
					}
					else if(pixelSize < 1.5f)
					{
						// bit smaller things (1-40% of all nodes/edges)
						smartRendering = true;
						defaults.SmoothingMode = SmoothingMode.HighSpeed;
						defaults.InterpolationMode = InterpolationMode.Low;

						switch(this.SmoothingMode)
						{
							case SmoothingMode.HighQuality:
							case SmoothingMode.AntiAlias:
								defaults.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
								break;
							case SmoothingMode.HighSpeed:
								defaults.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixel;
								break;
						}
					}
				}

				// Reached when the feature is unsupported or pixelSize is at least 1.5;
				// Graph.SmoothingMode is then used as set.
				if(smartRendering == false)
				{
					// default behavior
					defaults.SmoothingMode = this.SmoothingMode;

					switch(this.SmoothingMode)
					{
						case SmoothingMode.HighQuality:
						case SmoothingMode.AntiAlias:
							defaults.InterpolationMode = InterpolationMode.HighQualityBicubic;
							defaults.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
							break;
						case SmoothingMode.HighSpeed:
							defaults.InterpolationMode = InterpolationMode.Low;
							defaults.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixel;
							break;
					} // switch
				} // if smartRendering
			} // if SmoothingMode != Default

			return canvas.SetSmoothingMode(defaults);
		} // SetCanvasSmoothingMode

		public void PaintTo(Graphics gdiCanvas, GraphDrawingMode mode)
		{
			using(IGraphics canvas = GraphicsFactory.CreateHandle(gdiCanvas, false))
				this.PaintTo(canvas, mode);
		} // PaintTo

		public void PaintTo(IGraphics canvas, GraphDrawingMode mode)
		{
			SmoothingModeConfiguration original = SetCanvasSmoothingMode(canvas);
			try
			{
				// Edges go first, so nodes paint over edge ends.
				Edges.PaintTo(canvas, mode);
				// The full paint passes no owned selection.
				Nodes.PaintTo(canvas, mode, null);
			}
			finally
			{
				canvas.SetSmoothingMode(original);
			}
		} // PaintTo

		public void PaintTo(Graphics gdiCanvas, Rectangle clipRect, GraphDrawingMode mode, INodeList ownedSelectedNodes)
		{
			using(IGraphics canvas = GraphicsFactory.CreateHandle(gdiCanvas, false))
				this.PaintTo(canvas, clipRect, mode, ownedSelectedNodes);
		} // PaintTo

		public void PaintTo(IGraphics canvas, Rectangle clipRect, GraphDrawingMode mode, INodeList ownedSelectedNodes)
		{
			SmoothingModeConfiguration original = SetCanvasSmoothingMode(canvas);
			try
			{
				// Only elements the Space selects for clipRect are painted, edges again before
				// nodes.
				foreach(Edge edge in space.SelectEdges(clipRect, true))
					edge.PaintTo(canvas, mode);
				foreach(Node node in SelectNodes(clipRect, true, false))
					node.PaintTo(canvas, mode, ownedSelectedNodes);
			}
			finally
			{
				canvas.SetSmoothingMode(original);
			}
		} // PaintTo

		public INodeList SelectNodes(Rectangle clipper, bool orderingMatters, bool returnImmutableCopy)
		{
			return space.SelectNodes(clipper, orderingMatters, returnImmutableCopy);
		} // SelectNodes

		public INodeList NeighboursOf(Node root)
		{
			return Edges.NeighboursOf(root);
		} // NeighboursOf

		public INodeList NeighboursOf(INodeList roots) // select nodes
		{
			// A single root returns the Edges result directly. Otherwise the results are merged
			// without duplicates in first-seen order: roots A and B with neighbours {B, C} and {A,
			// C} give [B, C, A]. No roots gives an empty list.
			if(roots.Count == 1)
				return NeighboursOf(roots[0]);
			else
			{
				NodeCollectionLight list = new NodeCollectionLight();
				foreach(Node root in roots)
					foreach(Node node in NeighboursOf(root))
						if(!list.Contains(node))
							list.Add(node);
				return list;
			}
		} // NeighboursOf

		/// <summary>
		/// Nesting depth of BeginUpdate calls; Invalidate only runs its work at zero.
		/// </summary>
		private int updateLevel;
		private bool invalidateUpdateRequest;

		public void BeginUpdate()
		{
			// Only the outermost call clears the pending flag and starts the collections' updates.
			if(updateLevel == 0)
			{
				invalidateUpdateRequest = false;
				Edges.BeginUpdate();
				Nodes.BeginUpdate();
			}
			updateLevel++;
		} // BeginUpdate

		public void EndUpdate()
		{
			updateLevel--;
			// With Begin, Begin, Invalidate, End, End, only the last End runs Invalidate. It runs
			// with the level already at zero, so it takes effect, before the collections end their
			// updates.
			if(updateLevel == 0)
			{
				if(invalidateUpdateRequest)
					Invalidate();
				Edges.EndUpdate();
				Nodes.EndUpdate();
			}
		} // EndUpdate

		public void Invalidate()
		{
			if(updateLevel == 0)
			{
				Nodes.Invalidate();
				Edges.Invalidate();
				space = null;
			}
			else
				invalidateUpdateRequest = true;
		} // Invalidate

		public Rectangle Bounds
		{
			get
			{
				return GraphicsTools.EmptySafeUnion(Nodes.Bounds, Edges.Bounds);
			}
		} // Bounds

		/// <summary>
		/// One instance shared by every edge New creates until an edge's Layout is replaced.
		/// </summary>
		private EdgeLayout _defaultEdgeLayout;

		public Edge New(Node nodeFrom, string key, Node nodeTo)
		{
			// A null endpoint returns null and adds nothing.
			if(nodeFrom == null) return null;
			if(nodeTo == null) return null;
			Edge result = new Edge();
			result.From = nodeFrom;
			result.To = nodeTo;
			result.Key = key;
			if(_defaultEdgeLayout == null)
				_defaultEdgeLayout = new EdgeLayout();
			result.Layout = _defaultEdgeLayout; // replace it with layout of your liking
			Edges.Add(result);
			Invalidate();
			return result;
		} // New

		public void Remove(Node nodeFrom, string key, Node nodeTo)
		{
			Edges.Remove(nodeFrom, key, nodeTo);
			Invalidate();
		} // Remove

		public void Remove(Node nodeFrom) // removes inner edges as well
		{
			// Every edge Edges.Find returns for the node is removed before the node itself.
			foreach(Edge edge in Edges.Find(nodeFrom))
			{
				Edges.Remove(edge);
				Edges.Invalidate();
			}
			Nodes.Remove(nodeFrom);
			Invalidate();
		} // Remove

		private Relaxer relaxer;
		#region relax
		public int Relax()
		{
			// Created once and bound to this graph, then reused, so its state carries across
			// calls. The return value is whatever Relaxer.Relax reports.
			if(relaxer == null)
			{
				relaxer = new Relaxer();
				relaxer.Graph = this;
			}
			return relaxer.Relax();
		} // Relax
		#endregion;
		#region normalize
		public Point NormalizePositions()
		{
			Rectangle r = Bounds;
			// Moves the center of Bounds, which covers edges too, to the origin. Bounds (100, 50,
			// 200, 100) gives the offset (-200, -100); integer division truncates odd sizes. The
			// offset applied is returned.
			Point result = new Point(-(r.Left + r.Width / 2), -(r.Top + r.Height / 2));
			foreach(Node node in Nodes)
			{
				node.Position.X += result.X;
				node.Position.Y += result.Y;
			}
			this.Invalidate();
			return result;
		} // NormalizePositions
		#endregion
		#region shift
		public Point Shift(Point shift)
		{
			// A zero shift returns at once without invalidating.
			if(shift.X == 0 && shift.Y == 0)
				return shift;
			foreach(Node node in Nodes)
			{
				node.Position.X += shift.X;
				node.Position.Y += shift.Y;
			}
			this.Invalidate();
			// The returned negation undoes the shift: (5, -3) returns (-5, 3).
			return new Point(-shift.X, -shift.Y);
		} // Shift
		#endregion
	} // Graph
} // Quest.Graph2D

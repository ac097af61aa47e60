/*
 * Exercises the Graph2D layer directly, on NamedNode nodes whose ID and label are the given
 * string. MakeGraph places and calibrates the nodes, N finds a node by ID, and Distance measures
 * between two positions. The tests cover relaxation and normalizing and shifting, hit testing and
 * rectangle selection, text filtering, and neighbours. They also cover layout files, painting to
 * bitmaps, PNG and SVG, and a bare View whose private input handlers are called by reflection.
 * DarkPixels counts the pixels whose brightness is under 0.3, and the paint tests use it to see
 * whether label text was drawn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Xml;
using Quest.Graph2D;
using Xunit;

namespace Quest.Tests
{
	public class GraphTests
	{
		/// <summary>
		/// The fixed ID lets LoadLayout match nodes across graphs that were built separately.
		/// </summary>
		class NamedNode : Node
		{
			private string _id;
			public NamedNode(string id) { _id = id; Label = id; Layout = new NodeLayout(); }
			public override string ID { get { return _id; } }
		}

		/// <summary>
		/// A serializable type that the layout does not use. Its OnDeserialized hook bumps the
		/// static Read, so a Read of 0 shows that the object was never read back.
		/// </summary>
		[Serializable]
		class Stranger
		{
			public static int Read;
			[System.Runtime.Serialization.OnDeserialized]
			void Counted(System.Runtime.Serialization.StreamingContext context) { Read++; }
		}

		/// <summary>
		/// A graph of nodes named by the given labels, at the given positions, calibrated on a bitmap.
		/// </summary>
		static Graph MakeGraph(params object[] labelsAndPositions)
		{
			var graph = new Graph();
			// The arguments alternate between a label string and a Point. An odd count would index
			// past the end of the array.
			for (int i = 0; i < labelsAndPositions.Length; i += 2)
				graph.Nodes.Add(new NamedNode((string)labelsAndPositions[i]) { Position = (Point)labelsAndPositions[i + 1] });
			using (var bitmap = new Bitmap(1, 1))
			using (var canvas = Graphics.FromImage(bitmap))
				graph.Calibrate(canvas);
			return graph;
		}

		static Node N(Graph graph, string id)
		{
			return graph.Nodes.First(n => n.ID == id);
		}

		static double Distance(Node a, Node b)
		{
			return Math.Sqrt(Math.Pow(a.Position.X - b.Position.X, 2) + Math.Pow(a.Position.Y - b.Position.Y, 2));
		}

		[Fact]
		public void G3_RelaxSeparatesNodesKeepsLinkedCloseAndPinsStill()
		{
			var zero = new Point(0, 0);
			var graph = MakeGraph("Ann", zero, "Bob", zero, "Cid", zero, "Dora", zero, "Eve", zero, "Fay", zero, "Pinned", new Point(30, 10));
			// Each pair of names becomes one edge: a triangle of Ann, Bob and Cid, plus Dora to
			// Eve. Fay and Pinned have no edges.
			var links = new[] { "Ann", "Bob", "Bob", "Cid", "Cid", "Ann", "Dora", "Eve" };
			for (int i = 0; i < links.Length; i += 2)
				graph.New(N(graph, links[i]), "Link", N(graph, links[i + 1]));
			N(graph, "Pinned").Pin = true;

			int steps = 0;
			// Relax returns a count above zero while nodes still move. The 2000-step cap turns a
			// layout that never settles into a failure.
			while (graph.Relax() > 0)
				Assert.True(++steps < 2000, "Relax does not come to rest");

			Assert.Equal(new Point(30, 10), N(graph, "Pinned").Position);
			var nodes = graph.Nodes.ToList();
			var linked = new List<double>();
			var unlinked = new List<double>();
			for (int i = 0; i < nodes.Count; i++)
				for (int j = i + 1; j < nodes.Count; j++)
				{
					Assert.False(nodes[i].Bounds.IntersectsWith(nodes[j].Bounds), nodes[i].ID + " overlaps " + nodes[j].ID);
					(graph.NeighboursOf(nodes[i]).Contains(nodes[j]) ? linked : unlinked).Add(Distance(nodes[i], nodes[j]));
				}
			// Every linked pair must end up closer than every unlinked pair.
			Assert.True(linked.Max() < unlinked.Min(), linked.Max() + " >= " + unlinked.Min());

			// NormalizePositions returns the move it applied. It centers the bounds on the origin
			// to within 1, the slack left by integer halving.
			Point shift = graph.NormalizePositions();
			Rectangle bounds = graph.Bounds;
			Assert.InRange(bounds.Left + bounds.Width / 2, -1, 1);
			Assert.InRange(bounds.Top + bounds.Height / 2, -1, 1);
			Assert.Equal(new Point(30 + shift.X, 10 + shift.Y), N(graph, "Pinned").Position);
			// Shift by (5,-7) returns (-5,7) and moves pinned nodes as well. Pinned goes from
			// (30,10) plus shift to (35,3) plus shift.
			Assert.Equal(new Point(-5, 7), graph.Shift(new Point(5, -7)));
			Assert.Equal(new Point(35 + shift.X, 3 + shift.Y), N(graph, "Pinned").Position);
			Assert.Equal(new Point(bounds.X + 5, bounds.Y - 7), graph.Bounds.Location);
		}

		[Fact]
		public void G1_EdgeLayoutWithoutLineClonesAndAnEmptyWrapIsOneEmptyLine()
		{
			// Color.Empty gives a layout with no pen. Clone keeps LineStyle null while still
			// copying the arrow style.
			var layout = (EdgeLayout)new EdgeLayout(Color.Empty) { ToArrowStyle = ArrowStyle.Normal }.Clone();
			Assert.Null(layout.LineStyle);
			Assert.Equal(ArrowStyle.Normal, layout.ToArrowStyle);

			var lines = new LabelLines<string>();
			lines.Add("Ann", "name");
			lines.SetRawLineDisplayValue(0, new string[0]);
			Assert.Equal(1, lines.Count);
			Assert.Equal("", lines.GetLine(0));
			Assert.Equal("name", lines.GetTag(0));
		}

		[Fact]
		public void P2_ViewWithoutGraphTakesSmoothingZoomKeysWheelAndDoubleClick()
		{
			// The View has no Graph. Zooming out and in, one wheel notch down and a double click
			// are expected to leave Zoom at 1.
			using (var view = new Quest.Graph2D.Gui.View { Size = new Size(200, 100), SmoothingMode = SmoothingMode.AntiAlias })
			{
				// Looks up the non-public handler by name and invokes it on the view with a single
				// argument.
				Action<string, object> call = (name, args) => typeof(Quest.Graph2D.Gui.View)
					.GetMethod(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(view, new[] { args });
				call("OnKeyPress", new System.Windows.Forms.KeyPressEventArgs('-'));
				call("OnKeyPress", new System.Windows.Forms.KeyPressEventArgs('+'));
				call("OnMouseWheel", new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.None, 0, 50, 50, -120));
				call("OnDoubleClick", EventArgs.Empty);
				Assert.Equal(1f, view.Position.Zoom);
			}
		}

		[Fact]
		public void G2_HitTestSelectAndNeighbours()
		{
			// Bob is placed 5 to the right of Ann and 2 below her, so their boxes overlap. Bob is
			// added later and starts in front.
			var graph = MakeGraph("Ann", new Point(-300, -200), "Bob", new Point(-295, -198), "Cid", new Point(200, 150), "Dora", new Point(400, 150));
			Node ann = N(graph, "Ann"), bob = N(graph, "Bob"), cid = N(graph, "Cid"), dora = N(graph, "Dora");
			Edge annCid = graph.New(ann, "Link", cid);
			Edge cidDora = graph.New(cid, "Link", dora);

			// Ann and Bob overlap: the one in front wins, also after the order changes.
			Assert.Same(bob, graph.HitTest(-297, -199));
			graph.Nodes.BringToFront(ann);
			Assert.Same(ann, graph.HitTest(-297, -199));
			Assert.Same(cid, graph.HitTest(cid.Bounds.Right - 1, cid.Bounds.Bottom - 1));
			Assert.Null(graph.HitTest(0, 0));

			// Results follow the node collection's order, so Ann, brought to the front, comes
			// last. With the last argument false, Cid is picked although the rectangle ends at his
			// position.
			Assert.Equal(new[] { bob, ann }, graph.SelectNodes(new Rectangle(-400, -300, 200, 200), true, true));
			Assert.Equal(new[] { bob, cid, ann }, graph.SelectNodes(Rectangle.FromLTRB(-310, -210, cid.Position.X, cid.Position.Y), true, false));
			Assert.Empty(graph.SelectNodes(new Rectangle(0, 0, 50, 50), true, true));
			var space = new Space(graph);
			// Space indexes the edges. A box near (310,150) touches only Cid to Dora, while a box
			// around Cid at (200,150) touches both of Cid's edges.
			Assert.Equal(new[] { cidDora }, space.SelectEdges(new Rectangle(300, 140, 20, 20), true));
			Assert.Equal(new[] { annCid, cidDora }, space.SelectEdges(new Rectangle(190, 140, 20, 20), true));

			Assert.Equal(new[] { ann, dora }, graph.NeighboursOf(cid));
			// Filtering by text ignores case and keeps z-order: "a" finds Dora and Ann (in front).
			Assert.Equal(new[] { dora, ann }, graph.Nodes.Select("a"));
			// Dora and Ann both have Cid as their only neighbour, and he is returned once.
			Assert.Equal(new[] { cid }, graph.NeighboursOf(graph.Nodes.Select("a")));

			// A node taken out of the graph is not brought back to the front.
			graph.Nodes.Remove(bob);
			Assert.False(graph.Nodes.BringToFront(bob));
			// After Bob is removed, the order Cid, Dora, Ann remains, with Ann last from the
			// earlier BringToFront.
			Assert.Equal(new[] { cid, dora, ann }, graph.Nodes);
		}

		[Fact]
		public void G4_SaveLayoutThenLoadLayoutRestoresPositionsPinsAndOrder()
		{
			var graph = MakeGraph("Ann", new Point(10, 20), "Bob", new Point(-30, 40), "Cid", new Point(5, 5));
			N(graph, "Bob").Pin = true;
			graph.Nodes.BringToFront(N(graph, "Ann"));
			// A unique temp file name. The finally block deletes it whatever fails.
			string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".layout");
			try
			{
				graph.SaveLayout(file);
				// The nodes come in another order, and Dan is one the layout does not know.
				// LoadLayout matches nodes by ID and leaves Dan at (7,7).
				var copy = MakeGraph("Cid", new Point(1, 1), "Ann", Point.Empty, "Bob", Point.Empty, "Dan", new Point(7, 7));
				copy.LoadLayout(file);
				Assert.Equal(new Point(10, 20), N(copy, "Ann").Position);
				Assert.Equal(new Point(-30, 40), N(copy, "Bob").Position);
				Assert.Equal(new Point(5, 5), N(copy, "Cid").Position);
				Assert.Equal(new Point(7, 7), N(copy, "Dan").Position);
				Assert.True(N(copy, "Bob").Pin);
				Assert.False(N(copy, "Ann").Pin);
				// The saved z-order comes back in front of nodes the layout does not know.
				Assert.Equal(new[] { "Dan", "Bob", "Cid", "Ann" }, copy.Nodes.Select(n => n.ID));

				var kept = MakeGraph("Ann", Point.Empty, "Bob", new Point(1, 1));
				// With true, Ann takes her saved (10,20). Bob, pinned in the file, keeps his own
				// (1,1) but still takes the pin.
				kept.LoadLayout(file, true);
				Assert.Equal(new Point(10, 20), N(kept, "Ann").Position);
				Assert.Equal(new Point(1, 1), N(kept, "Bob").Position);
				Assert.True(N(kept, "Bob").Pin);

				// A file that holds another type besides the layout's own is not read.
				GraphLayout layout = graph.Layout;
				// Adding a Stranger to the layout's node list and writing it with BinaryFormatter
				// yields a file that holds a foreign type.
				layout.Nodes.Add(new Stranger());
				using (var stream = File.Create(file))
					new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Serialize(stream, layout);
				kept.LoadLayout(file);
				Assert.Equal(0, Stranger.Read);
			}
			finally
			{
				File.Delete(file);
			}
		}

		static int DarkPixels(Bitmap bitmap)
		{
			int count = 0;
			for (int x = 0; x < bitmap.Width; x++)
				for (int y = 0; y < bitmap.Height; y++)
					if (bitmap.GetPixel(x, y).GetBrightness() < 0.3)
						count++;
			return count;
		}

		[Fact]
		public void G5_PaintToBitmapAndExportPngAndSvg()
		{
			var graph = MakeGraph("Alice", new Point(40, 30), "Bob", new Point(160, 30));
			graph.New(N(graph, "Alice"), "Link", N(graph, "Bob"));
			Rectangle alice = N(graph, "Alice").Bounds;
			using (var bitmap = new Bitmap(200, 60))
			{
				using (var canvas = Graphics.FromImage(bitmap))
				{
					canvas.Clear(Color.Gray);
					graph.PaintTo(canvas, GraphDrawingMode.PictureExport);
				}
				// Five pixels below Alice's top-left corner lies her black border, and one pixel
				// in from the corner is her white fill. (100,30) sits halfway between x=40 and
				// x=160, on the black edge.
				Assert.Equal(Color.Black.ToArgb(), bitmap.GetPixel(alice.Left, alice.Top + 5).ToArgb());
				Assert.Equal(Color.White.ToArgb(), bitmap.GetPixel(alice.Left + 1, alice.Top + 1).ToArgb());
				Assert.Equal(Color.Black.ToArgb(), bitmap.GetPixel(100, 30).ToArgb());
				Rectangle inside = Rectangle.Inflate(alice, -1, -1);
				// The label text has to leave more than 5 dark pixels inside the box.
				Assert.True(DarkPixels(bitmap.Clone(inside, bitmap.PixelFormat)) > 5, "no label");
			}

			string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(folder);
			try
			{
				string png = Path.Combine(folder, "graph.png");
				// The PNG writer is sized 200 by 60, so the same midpoint on the edge must come
				// out black in the file.
				using (IGraphics canvas = GraphicsFactory.CreateImageWriter(png, 200, 60, ImageFormat.Png))
					graph.PaintTo(canvas, GraphDrawingMode.PictureExport);
				using (var image = new Bitmap(png))
				{
					Assert.Equal(new Size(200, 60), image.Size);
					Assert.Equal(Color.Black.ToArgb(), image.GetPixel(100, 30).ToArgb());
				}

				string svg = Path.Combine(folder, "graph.svg");
				using (IGraphics canvas = GraphicsFactory.CreateSvgWriter(svg))
					graph.PaintTo(canvas, GraphDrawingMode.PictureExport);
				var document = new XmlDocument();
				document.Load(svg);
				// The SVG holds one text element per label and one line element for the single
				// edge.
				Assert.Equal(new[] { "Alice", "Bob" }, document.GetElementsByTagName("text").Cast<XmlNode>().Select(t => t.InnerText));
				Assert.Equal(1, document.GetElementsByTagName("line").Count);
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void G5_PaintHidesTinyLabelsShowsSelectionAndRestoresCanvas()
		{
			var graph = MakeGraph("Alice", new Point(40, 30));
			Node alice = N(graph, "Alice");
			alice.Layout = new NodeLayout(Color.White, Color.Empty, Color.Black);
			alice.Selected = true;
			graph.SmoothingMode = SmoothingMode.AntiAlias;
			// Smoothing is set to None on the canvas before painting, while the graph asks for
			// AntiAlias. The assertion checks that PaintTo puts the canvas setting back.
			Func<float, GraphDrawingMode, Bitmap> paint = (zoom, mode) =>
			{
				var bitmap = new Bitmap(100, 60);
				using (var canvas = Graphics.FromImage(bitmap))
				{
					canvas.Clear(Color.Gray);
					canvas.SmoothingMode = SmoothingMode.None;
					canvas.ScaleTransform(zoom, zoom);
					graph.PaintTo(canvas, mode);
					Assert.Equal(SmoothingMode.None, canvas.SmoothingMode);
				}
				return bitmap;
			};
			using (var big = paint(1, GraphDrawingMode.PictureExport))
			using (var tiny = paint(0.3f, GraphDrawingMode.PictureExport))
			using (var selected = paint(1, GraphDrawingMode.Default))
			{
				Assert.True(DarkPixels(big) > 5);
				// At zoom 0.3 nothing dark is drawn. Alice's position (40,30) scales to (12,9),
				// where her white fill still shows.
				Assert.Equal(0, DarkPixels(tiny));
				Assert.Equal(Color.White.ToArgb(), tiny.GetPixel(12, 9).ToArgb());
				// Default mode, unlike picture export, paints the selected node with the highlight
				// color.
				Assert.Equal(Graph.NotOwnedHighlightBackColor.ToArgb(), selected.GetPixel(alice.Bounds.Left + 1, alice.Bounds.Top + 1).ToArgb());
			}
		}
	}
}

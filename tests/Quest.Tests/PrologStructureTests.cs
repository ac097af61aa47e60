/*
 * Exercises Prolog clause printing, the operator table, functor names and deep cloning, then the
 * graph container, the GraphML writer and a test bench with its comparer. F builds terms and Print
 * turns a single clause into text through a fresh Database. The graph tests build nodes and edges
 * with NewNode and NewEdge, and the writer tests go through WriteGraph, which writes to a
 * temporary file and reads it back as XML. Tests that change process-wide state (current culture,
 * Debug listeners) put it back in a finally block.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using NUnit;
using Prolog.Memory;
using Structure.Graph2D.GraphML;
using Structure.Graph2D.IO;
using Xunit;

namespace Quest.Tests
{
	public class PrologStructureTests
	{
		/// <summary>
		/// Builds a Functor whose arity equals the number of arguments and fills the slots by
		/// index; with no arguments the result has arity 0 and prints as a bare name.
		/// </summary>
		static Functor F(string name, params ICell[] args)
		{
			var result = new Functor(name, args.Length);
			for (int i = 0; i < args.Length; i++) result[i] = args[i];
			return result;
		}

		static string Print(ICell clause)
		{
			var db = new Database();
			db.Append(clause);
			// The text ends in a newline after the period, so the whitespace must be trimmed
			// first; in the other order TrimEnd('.') would find the newline and leave the period.
			return db.ToString().TrimEnd().TrimEnd('.');
		}

		[Fact]
		public void R1_ClausesPrintAsPrologText()
		{
			// The list tail is the functor T rather than null, so it prints with a bar as
			// [a,b|'T'], quoted because the name starts upper-case.
			var list = F(".", F("a"), F(".", F("b"), new Functor("T")));
			var body = F(",", F("q", list), F("=", F("hello world"), F("+", F("x"), F("1"))));
			var db = new Database();
			db.Append(F(":-", F("p", F("x")), body));
			// Insert puts the clause first and Append puts it last, which is why likes(a,b) comes
			// before the earlier clause p in the expected text.
			db.Insert(F("likes", F("a"), F("b")));
			Assert.Equal("likes(a,b)." + Environment.NewLine
				+ "p(x) :- q([a,b|'T']) , 'hello world' = x + 1." + Environment.NewLine, db.ToString());

			// After adding likes and mod the count has grown by one only, so mod was already in
			// the table and got its precedence replaced. Re-adding likes at 800 also leaves the
			// count at count + 1.
			int count = db.Operators.Count;
			db.Operators.Add(700, OperatorType.xfx, "likes");
			db.Operators.Add(100, OperatorType.xfx, "mod");
			Operator op;
			Assert.True(db.Operators.IsBinary("mod", out op));
			Assert.Equal(100, op.Precedence);
			Assert.Equal(count + 1, db.Operators.Count);
			db.Operators.Add(800, OperatorType.xfx, "likes");
			Assert.True(db.Operators.IsBinary("likes", out op));
			Assert.Equal(800, op.Precedence);
			Assert.Equal(count + 1, db.Operators.Count);
			// Once likes is an xfx operator the first clause prints infix; TrimEnd drops the
			// carriage return that Split('\n') leaves on Windows line endings.
			Assert.Equal("a likes b.", db.ToString().Split('\n')[0].TrimEnd());
		}

		[Fact]
		public void Prolog_OperatorKindsListsQuotingAndClone()
		{
			// Unary and binary entries of one name are separate; a binary name with another arity
			// prints in functional notation.
			var db = new Database();
			db.Operators.Add(200, OperatorType.fy, "-");
			Operator op;
			// The binary entry for "-" keeps its precedence of 500 even though a unary entry of
			// 200 was just added.
			Assert.True(db.Operators.IsBinary("-", out op));
			Assert.Equal(500, op.Precedence);
			Assert.True(db.Operators.IsUnary("-", out op));
			Assert.Equal(200, op.Precedence);
			// A failed lookup returns false and sets op to null.
			Assert.False(db.Operators.IsUnary("foo", out op));
			Assert.Null(op);
			Assert.Equal("-(a)", Print(F("-", F("a"))));
			Assert.Equal("\\+(a,b)", Print(F("\\+", F("a"), F("b"))));

			// Symbolic atoms print bare, mixed or upper-case or blank names quoted.
			Assert.Equal("f(=<,'a+b','Foo','_x','a b',a_b1)",
				Print(F("f", F("=<"), F("a+b"), F("Foo"), F("_x"), F("a b"), F("a_b1"))));

			// Lists: proper, single, empty and nested.
			Assert.Equal("f([a],[],[[a],b])", Print(F("f", F(".", F("a"), null), null,
				F(".", F(".", F("a"), null), F(".", F("b"), null)))));

			// FunctorId splits at the last slash; Clone is deep.
			var id = new Functor("a/b/2");
			Assert.Equal("a/b", id.Name);
			Assert.Equal(2, id.Arity);
			var original = F("g", F("h", F("x")));
			var copy = (ICell)original.Clone();
			((Functor)copy[0]).Name = "k";
			Assert.Equal("g(h(x))", Print(original));
			Assert.Equal("g(k(x))", Print(copy));
		}

		/// <summary>
		/// No Id is set here, so a Container that receives the node assigns one.
		/// </summary>
		static Node NewNode(Graph graph, int x, int y)
		{
			return new Node(graph) { Anchor = new Point(x, y) };
		}

		/// <summary>
		/// The bend points become the edge's connectors in the order given.
		/// </summary>
		static Edge NewEdge(Graph graph, int source, int target, params Point[] bends)
		{
			var edge = new Edge(graph) { SourceId = source, TargetId = target };
			edge.AddConnectors(bends);
			return edge;
		}

		[Fact]
		public void T1_ContainerJoinsEdgesOfRemovedNodeAndReplays()
		{
			var g = new Graph();
			var c = new Container();
			Node a = NewNode(g, 0, 0), b = NewNode(g, 50, 50), d = NewNode(g, 100, 0);
			c.Add(a);
			c.Add(b);
			c.Add(d);
			// Ids follow insertion order, starting at 1.
			Assert.Equal(new[] { 1, 2, 3 }, c.Nodes.Select(n => n.Id));
			var input = NewEdge(g, 1, 2, new Point(10, 10));
			input.Text = "in";
			c.Add(input, null, null);
			c.Write(NewEdge(g, 2, 3, new Point(90, 10)));
			// The self-loop on node 2 does not survive the removal of node 2: only one edge
			// remains afterwards.
			c.Write(NewEdge(g, 2, 2));

			// Removing node 2 replaces 1→2 and 2→3 with one edge 1→3. It keeps the input edge's
			// text, and its connectors are the input bends (10,10), the removed node's anchor
			// (50,50) and then the output bends (90,10).
			Assert.True(c.Nodes.Remove(b));
			Edge joined = c.Edges.Single();
			Assert.Equal(1, joined.SourceId);
			Assert.Equal(3, joined.TargetId);
			Assert.Equal("in", joined.Text);
			Assert.Equal(new[] { new Point(10, 10), new Point(50, 50), new Point(90, 10) }, joined.Connectors);

			var copy = new Container();
			// WriteTo replays the current nodes 1 and 3 and the joined edge into another
			// container.
			c.WriteTo(copy);
			Assert.Equal(new[] { 1, 3 }, copy.Nodes.Select(n => n.Id));
			Assert.Single(copy.Edges);
			c.Add(NewNode(g, 0, 0));
			// The new node gets id 4, not the freed 2, so numbering keeps counting past removed
			// nodes.
			Assert.Equal(new[] { 1, 3, 4 }, c.Nodes.Select(n => n.Id));
			c.Close();
			// Closing c clears its nodes while copy still holds its edge, so WriteTo gave copy
			// entries of its own.
			Assert.Empty(c.Nodes);
			Assert.Single(copy.Edges);
		}

		[Fact]
		public void Container_RemoveJoinsEveryInputToEveryOutput()
		{
			var g = new Graph();
			var c = new Container();
			for (int i = 0; i < 5; i++) c.Write(NewNode(g, i, i));
			// Nodes get ids 1 to 5 at anchors (i,i), so the third one is id 3, anchored at (2,2).
			var middle = c.Nodes.ElementAt(2);
			c.Write(NewEdge(g, 1, 3));
			c.Write(NewEdge(g, 2, 3));
			c.Write(NewEdge(g, 3, 4));
			c.Write(NewEdge(g, 3, 5));
			c.Write(NewEdge(g, 1, 2));
			// A node that was never added is not found and nothing changes.
			Assert.False(c.Nodes.Remove(NewNode(g, 0, 0)));
			Assert.True(c.Nodes.Remove(middle));
			// Node 3 has inputs 1 and 2 and outputs 4 and 5, giving 2 × 2 joined edges next to the
			// untouched 1-2. Each joined edge carries the removed anchor (2,2) as its only
			// connector.
			Assert.Equal(new[] { "1-2", "1-4", "1-5", "2-4", "2-5" },
				c.Edges.Select(e => e.SourceId + "-" + e.TargetId).OrderBy(s => s));
			Assert.All(c.Edges.Where(e => e.TargetId != 2), e => Assert.Equal(new[] { new Point(2, 2) }, e.Connectors));
		}

		static XDocument WriteGraph(Action<Writer, Graph> write)
		{
			// A Guid file name keeps parallel runs apart; the writer is disposed before Load so
			// the file is complete, and finally deletes it even when an assertion fails.
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".graphml");
			try
			{
				var graph = new Graph();
				using (var writer = new Writer(path))
					write(writer, graph);
				return XDocument.Load(path);
			}
			finally
			{
				File.Delete(path);
			}
		}

		/// <summary>
		/// G holds the core GraphML elements; Y holds the extension elements such as NodeLabel,
		/// Shape and Fill.
		/// </summary>
		static readonly XNamespace G = "http://graphml.graphdrawing.org/xmlns/graphml";
		static readonly XNamespace Y = "http://www.yworks.com/xml/graphml";

		[Fact]
		public void T2_WriterWritesGraphML()
		{
			var font = new Font(FontFamily.GenericSansSerif, 10f);
			var doc = WriteGraph((writer, g) =>
			{
				var header = new GraphHeader(g);
				header.Metadata.Add("Author", "me");
				var a = new Node(g) { Id = 1, Text = "Alice", Font = font, Shape = NodeShape.RoundRectangle,
					BackgroundColor = Color.Yellow, ShadowColor = Color.Gray, Anchor = new Point(100, 50) };
				a.Url = "http://example.org/a";
				var b = new Node(g) { Id = 2, Shape = NodeShape.Rectangle3D, BorderStyle = EdgeStyle.Dotted };
				var e = new Edge(g) { SourceId = 1, TargetId = 2, Text = "boss", Font = font, Color = Color.Red,
					Style = EdgeStyle.Dashed, TargetArrow = ArrowStyle.Generalization, TextPosition = LabelPosition.Center };
				e.Description = "manages";
				writer.Open(header);
				writer.Write(a);
				writer.Write(b);
				writer.Write(e);
			});
			var graph = doc.Root.Element(G + "graph");
			Assert.Equal("me", graph.Element(G + "data").Value);
			// Header metadata becomes a key with id m0 carrying its name, plus a graph-level data
			// element carrying its value.
			Assert.Equal("Author", doc.Root.Elements(G + "key").Single(k => (string)k.Attribute("id") == "m0").Attribute("attr.name").Value);
			var nodes = graph.Elements(G + "node").ToList();
			// Node ids are written as "n" plus the node Id.
			Assert.Equal(new[] { "n1", "n2" }, nodes.Select(n => (string)n.Attribute("id")));
			Assert.Equal("http://example.org/a", nodes[0].Elements(G + "data").Single(d => (string)d.Attribute("key") == "d5").Value);
			var label = nodes[0].Descendants(Y + "NodeLabel").Single();
			Assert.Equal("Alice", label.Value);
			Assert.Equal("10", (string)label.Attribute("fontSize"));
			Assert.Equal("roundrectangle", (string)nodes[0].Descendants(Y + "Shape").Single().Attribute("type"));
			// Colours are written as #RRGGBB hex, so yellow is #FFFF00 and gray #808080.
			Assert.Equal("#FFFF00", (string)nodes[0].Descendants(Y + "Fill").Single().Attribute("color"));
			Assert.Equal("#808080", (string)nodes[0].Descendants(Y + "DropShadow").Single().Attribute("color"));
			Assert.Equal("rectangle3d", (string)nodes[1].Descendants(Y + "Shape").Single().Attribute("type"));
			Assert.Equal("dotted", (string)nodes[1].Descendants(Y + "BorderStyle").Single().Attribute("type"));
			// A node without text or a size still gets a geometry of width 10.
			Assert.Equal("10", (string)nodes[1].Descendants(Y + "Geometry").Single().Attribute("width"));

			var edge = graph.Element(G + "edge");
			// Edge ids are numbered from e0, while source and target reuse the node ids.
			Assert.Equal("e0 n1 n2", string.Join(" ", new[] { "id", "source", "target" }.Select(n => (string)edge.Attribute(n))));
			Assert.Equal("manages", edge.Elements(G + "data").Single(d => (string)d.Attribute("key") == "d3").Value);
			var line = edge.Descendants(Y + "LineStyle").Single();
			Assert.Equal("#FF0000 dashed", line.Attribute("color").Value + " " + line.Attribute("type").Value);
			Assert.Equal("white_delta", (string)edge.Descendants(Y + "Arrows").Single().Attribute("target"));
			var edgeLabel = edge.Descendants(Y + "EdgeLabel").Single();
			Assert.Equal("boss", edgeLabel.Value);
			// A label without a background is written with hasBackgroundColor false and a
			// backgroundColor of #000000.
			Assert.Equal("false", (string)edgeLabel.Attribute("hasBackgroundColor"));
			Assert.Equal("#000000", (string)edgeLabel.Attribute("backgroundColor"));
			Assert.Equal("true", (string)edgeLabel.Attribute("visible"));
		}

		[Fact]
		public void T2_TheSameGraphExportsTwice()
		{
			// One header is written by two writers in turn. Its metadata appears both times, so
			// writing the header does not use up or clear the metadata.
			var header = new GraphHeader(new Graph());
			header.Metadata.Add("Author", "me");
			for (int i = 0; i < 2; i++)
			{
				var doc = WriteGraph((writer, g) => writer.Open(header));
				Assert.Equal("me", doc.Root.Element(G + "graph").Element(G + "data").Value);
			}
		}

		[Fact]
		public void Writer_InvariantCultureWidthAndCloseWithoutOpen()
		{
			var culture = Thread.CurrentThread.CurrentCulture;
			// German formatting uses a decimal comma, so the expected "8.25" shows that numbers
			// are written in invariant form.
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				var doc = WriteGraph((writer, g) =>
				{
					var font = new Font(FontFamily.GenericSansSerif, 8.25f);
					writer.Open(new GraphHeader(g));
					// A width of 0 writes no LineStyle at all. A centred label gets ratio 0.5, and
					// a width of 6 is rejected with ArgumentOutOfRangeException.
					writer.Write(new Edge(g) { SourceId = 1, TargetId = 1, Text = "x", Font = font, TextPosition = LabelPosition.Center, Width = 0 });
					Assert.Throws<ArgumentOutOfRangeException>(() => writer.Write(new Edge(g) { Width = 6 }));
				});
				var label = doc.Descendants(Y + "EdgeLabel").First();
				Assert.Equal("8.25 0.5", label.Attribute("fontSize").Value + " " + label.Attribute("ratio").Value);
				Assert.Empty(doc.Descendants(Y + "LineStyle"));
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = culture;
			}
			// A writer that is disposed without Open still produces a root element, with no
			// children.
			var empty = WriteGraph((writer, g) => { });
			Assert.Empty(empty.Root.Elements());
		}

		class Unserializable { }

		[Fact]
		public void N1_TestBenchCatchesFailuresAndComparerCompares()
		{
			string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(dir);
			// The Debug listeners are copied so that finally can close the current ones, which
			// releases the log file before the folder is deleted, and then restore the original
			// set.
			var saved = new TraceListener[Debug.Listeners.Count];
			Debug.Listeners.CopyTo(saved, 0);
			try
			{
				var bench = new TestBench(Path.Combine(dir, "test.log"));
				// Run returns the delegate's result, and Failed turns true at the first failing
				// run.
				Assert.True(bench.Run("pass", () => true));
				Assert.False(bench.Failed);
				Assert.True(bench.Run("args", args => args.Length == 2, new[] { "a", "b" }));
				Assert.False(bench.Run("throws", () => { throw new InvalidOperationException(); }));
				Assert.True(bench.Failed);
				// A failed Debug.Assert counts as a failed run, and its message reaches the log
				// file checked below.
				Assert.False(bench.Run("assert", () => { Debug.Assert(false, "broken"); return true; }));
				Assert.True(bench.Run("pass again", () => true));
				Assert.False(bench.Run("false", args => false, new string[0]));
				Assert.Contains("broken", File.ReadAllText(Path.Combine(dir, "test.log")));

				// Equals compares arrays by content. A null operand or an instance of a class
				// without serialization support compares unequal, and Dump writes the value as a
				// SOAP envelope.
				Assert.True(NUnit.Comparer.Equals((object)new[] { 1, 2 }, new[] { 1, 2 }));
				Assert.False(NUnit.Comparer.Equals((object)new[] { 1, 2 }, new[] { 1, 3 }));
				Assert.False(NUnit.Comparer.Equals(new[] { 1 }, null));
				Assert.False(NUnit.Comparer.Equals(new Unserializable(), new Unserializable()));
				string dump = Path.Combine(dir, "dump.xml");
				NUnit.Comparer.Dump(new[] { 7, 8 }, dump);
				Assert.Contains("SOAP-ENV:Envelope", File.ReadAllText(dump));
			}
			finally
			{
				foreach (TraceListener listener in Debug.Listeners) listener.Close();
				Debug.Listeners.Clear();
				Debug.Listeners.AddRange(saved);
				Directory.Delete(dir, true);
			}
		}
	}
}

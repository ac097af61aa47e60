/*
 * Each test builds a zip in its own temp folder holding Human.csv with three rows: Ada, then Bob
 * and Cid whose Manager is Ada. It opens MainForm on that zip and reaches the single View with its
 * ActionManager. The tests drive the program as a user would: through keys, commands, the context
 * menu and the View's non-public handlers, called by reflection. Helpers find nodes by the Human
 * record's Name and count records through the collection that owns them. Dispose closes the form
 * if it is still open, resets the environment variable and deletes the folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.Generic;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using Quest.Graph2D.Gui;
using Xunit;
using Node = Quest.Atomic.Graph2D.Node;
using Command = Quest.MainForm.Command;

namespace Quest.Tests
{
	/// <summary>
	/// The main window on a data file made like the README's: Human.csv zipped on its own.
	/// </summary>
	public class ProgramTests : IDisposable
	{
		/// <summary>
		/// xUnit makes a new instance for each test, so every test gets a fresh folder.
		/// </summary>
		readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
		readonly string zip;
		MainForm form;
		Quest.Graph2D.Gui.View view;
		ActionManager<Command> actions;

		public ProgramTests()
		{
			Directory.CreateDirectory(dir);
			// Quest.ini (the window bounds) goes to the temp folder, not the user's.
			System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
			zip = Path.Combine(dir, "staff.zip");
			using (var output = new ZipOutputStream(File.Create(zip)))
			{
				output.PutNextEntry(new ZipEntry("Human.csv"));
				// Manager holds another row's ID. Bob and Cid name 1, which is Ada, and Ada's is
				// empty.
				var csv = Encoding.UTF8.GetBytes("ID,Name,Manager\n1,Ada,\n2,Bob,1\n3,Cid,1\n");
				output.Write(csv, 0, csv.Length);
			}
			Open(zip);
		}

		public void Dispose()
		{
			// Guards the case where a test leaves form already disposed.
			if (!form.IsDisposed)
				form.Close();
			// Clears the variable so that later tests use the normal config location.
			System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
			Directory.Delete(dir, true);
		}

		void Open(string path)
		{
			form = new MainForm(path);
			form.Show();
			view = form.Controls.OfType<Quest.Graph2D.Gui.View>().Single();
			actions = (ActionManager<Command>)view.Actions;
		}

		Node N(string name)
		{
			return view.Graph.Nodes.Cast<Node>().Single(n => H(n).Name == name);
		}

		static Human H(Node node)
		{
			return (Human)node.Data;
		}

		/// <summary>
		/// Counts the collection that owns the first node's record. It throws when the graph has no
		/// nodes.
		/// </summary>
		int Records { get { return ((Node)view.Graph.Nodes.First()).Data.Owner.Count(); } }

		void Select(params string[] names)
		{
			view.SelectedNodes.Clear();
			foreach (var name in names)
				view.SelectedNodes.Add(N(name));
		}

		/// <summary>Runs a protected or private member of the View, the way its events do.</summary>
		object Call(string name, params object[] args)
		{
			return typeof(Quest.Graph2D.Gui.View).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
				.First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(view, args);
		}

		[Fact]
		public void P1_OpenShowsRecordsAsLabelledNodesWithManagerArrows()
		{
			Assert.Equal(new[] { "Ada", "Bob", "Cid" }, view.Graph.Nodes.Select(n => n.Label).OrderBy(l => l));
			Assert.Equal(new[] { "Bob>Ada", "Cid>Ada" }, view.Graph.Edges.Select(e => e.From.Label + ">" + e.To.Label).OrderBy(l => l));
			Assert.All(view.Graph.Edges, e => Assert.Equal(Quest.Graph2D.ArrowStyle.Normal, e.Layout.ToArrowStyle));
			// With no layout file the nodes were relaxed apart.
			Assert.False(N("Ada").Bounds.IntersectsWith(N("Bob").Bounds));

			form.Close();
			// Opening with no path is expected to give an empty graph.
			Open(null);
			Assert.Empty(view.Graph.Nodes);
		}

		[Fact]
		public void P2_ClickSelectsWheelZoomsArrowKeysScroll()
		{
			// Maps Bob's graph bounds to view coordinates so the click lands on his center.
			var bounds = (Rectangle)Call("GraphRectToViewportRect", N("Bob").Bounds);
			var click = new MouseEventArgs(MouseButtons.Left, 1, bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2, 0);
			Call("OnMouseDown", click);
			Call("OnMouseUp", click);
			Assert.Same(N("Bob"), view.SelectedNode);

			Call("OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, click.X, click.Y, 120));
			// One wheel notch up, a delta of 120, takes the zoom from 1 to 1.2.
			Assert.Equal(1.2f, view.Position.Zoom);

			// An arrow key scrolls by one step when it comes down, from where the view is.
			Point center = view.Position.GraphCenter;
			Assert.True((bool)Call("ProcessCmdKey", new Message(), Keys.Down));
			Assert.Equal(new Point(center.X, center.Y + 1), view.Position.GraphCenter);
		}

		[Fact]
		public void P3_DuplicateNodesMakesRecordsAndDeleteNodesTakesThemBack()
		{
			Select("Bob");
			// The empty array is passed as one argument, not as the params list.
			Assert.True((bool)Call("CloneSelection", (object)new Quest.Graph2D.Node[0]));
			var copy = (Node)view.SelectedNode;
			Assert.NotSame(N("Ada"), copy);
			Assert.Equal("Bob", H(copy).Name);
			Assert.Same(H(N("Ada")), H(copy).Manager);
			// Three rows plus the copy make 4 records. The copy keeps Bob's Manager, Ada.
			Assert.Equal(4, Records);

			Assert.True((bool)Call("DeleteSelection"));
			Assert.Equal(3, Records);
			Assert.Equal(3, view.Graph.Nodes.Count);
		}

		[Fact]
		public void P4_DeleteKeyRemovesRecordsAndLinksToThem()
		{
			Select("Ada");
			// Deleting Ada clears both Managers that pointed at her, so no edge is left.
			Assert.True(actions.PerformAction(Keys.Delete));
			Assert.Equal(2, Records);
			Assert.Null(H(N("Bob")).Manager);
			Assert.Null(H(N("Cid")).Manager);
			Assert.Empty(view.Graph.Edges);
			Assert.Empty(view.SelectedNodes);
		}

		[Fact]
		public void P5_LinkSetsManagerOfFirstSelectedUnlinkClearsIt()
		{
			Select("Cid");
			// With only one node selected, the popup leaves Link disabled.
			actions.GenericMenuPopup(MenuHandleFactory.GetHandle(view.ContextMenu));
			Assert.False(view.ContextMenu.MenuItems[(int)Command.Link].Enabled);

			Select("Bob", "Cid");
			// Link sets the first selected node's Manager to the second: Bob now reports to Cid.
			actions.PerformAction(Command.Link);
			Assert.Same(H(N("Cid")), H(N("Bob")).Manager);
			Assert.Equal(new[] { "Bob>Cid", "Cid>Ada" }, view.Graph.Edges.Select(e => e.From.Label + ">" + e.To.Label).OrderBy(l => l));

			actions.PerformAction(Command.Unlink);
			Assert.Null(H(N("Bob")).Manager);
			Assert.Equal(new[] { "Cid>Ada" }, view.Graph.Edges.Select(e => e.From.Label + ">" + e.To.Label));
		}

		[Fact]
		public void P6_RelaxMovesNodesApart()
		{
			// Every node is stacked at the origin, so only Relax can separate them.
			foreach (Node node in view.Graph.Nodes)
				node.Position = Point.Empty;
			actions.PerformAction(Command.Relax);
			Assert.False(N("Ada").Bounds.IntersectsWith(N("Bob").Bounds));
			Assert.False(N("Bob").Bounds.IntersectsWith(N("Cid").Bounds));
		}

		[Fact]
		public void P7_CopyThenPasteAddsRecords()
		{
			Select("Bob", "Ada");
			// Copying two records and pasting them makes 3 + 2 = 5. The pasted copies end up
			// selected, and Bob's copy points at Ada's copy.
			Assert.True(actions.PerformAction(Keys.Control | Keys.C));
			Assert.True(actions.PerformAction(Keys.Control | Keys.V));
			Assert.Equal(5, Records);
			var pasted = view.SelectedNodes.Cast<Node>().Select(H).ToList();
			Assert.Equal(new[] { "Ada", "Bob" }, pasted.Select(h => h.Name).OrderBy(n => n));
			Assert.Same(pasted.Single(h => h.Name == "Ada"), pasted.Single(h => h.Name == "Bob").Manager);
		}

		[Fact]
		public void P8_ExportWritesPngAndSvg()
		{
			string png = Path.Combine(dir, "graph.png"), svg = Path.Combine(dir, "graph.svg");
			Rectangle bounds = view.Graph.Bounds;
			// The PNG comes out one pixel larger than the graph bounds in each direction.
			form.ExportPicture(png);
			form.ExportPicture(svg);
			using (var image = new Bitmap(png))
				Assert.Equal(new Size(bounds.Width + 1, bounds.Height + 1), image.Size);
			var document = new XmlDocument();
			document.Load(svg);
			// Edge labels are also text elements, so "Manager" is filtered out.
			Assert.Equal(new[] { "Ada", "Bob", "Cid" }, document.GetElementsByTagName("text").Cast<XmlNode>().Select(t => t.InnerText).Where(t => t != "Manager").OrderBy(t => t));
			// The Manager edges end in arrows.
			Assert.Equal(2, document.SelectNodes("//*[local-name()='line'][@marker-end]").Count);
			// The graph is back where it was.
			Assert.Equal(bounds, view.Graph.Bounds);
		}

		[Fact]
		public void P9_SaveThenReopenGivesSameRecordsPositionsAndWindow()
		{
			N("Bob").Position = new Point(123, 45);
			H(N("Cid")).Name = "Cyd";
			// Ctrl+S writes the records to the zip and the positions to a file beside it with
			// ".layout" added.
			Assert.True(actions.PerformAction(Keys.Control | Keys.S));
			Assert.True(File.Exists(zip + ".layout"));
			var positions = view.Graph.Nodes.ToDictionary(n => n.ID, n => n.Position);
			// The window bounds set here must come back on reopen, through Quest.ini under the
			// temp folder.
			form.Bounds = new Rectangle(30, 40, 500, 400);
			form.Close();

			Open(zip);
			Assert.Equal(new[] { "Ada", "Bob", "Cyd" }, view.Graph.Nodes.Select(n => n.Label).OrderBy(l => l));
			Assert.Equal(positions, view.Graph.Nodes.ToDictionary(n => n.ID, n => n.Position));
			Assert.Same(H(N("Ada")), H(N("Bob")).Manager);
			Assert.Equal(new Rectangle(30, 40, 500, 400), form.Bounds);
		}
	}
}

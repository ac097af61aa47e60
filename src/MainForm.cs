/*
 * Shows the data file's Human records as a graph in one View and restores the window layout from
 * an ini file in the roaming profile. Each Command gets a context-menu item; some also get
 * shortcut keys. Every command goes through Perform, and CanPerform both enables menu items and
 * guards Perform. OnLoad attaches the data file and either loads a saved node layout or relaxes
 * the graph. Closing saves the window layout, the database and the node layout.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.Generic;
using Quest.Atomic.Graph2D;
using Quest.Graph2D.Gui;
using ClipboardHelper = Quest.Atomic.Graph2D.ClipboardHelper;

namespace Quest
{
	/// <summary>
	/// The graph editor's window: the records of the data file as a graph in one View, with its
	/// commands in the View's context menu and on shortcut keys.
	/// </summary>
	public class MainForm : Form
	{
		public enum Command { Relax, Link, Unlink, Delete, Copy, Paste, ExportPicture, Save }

		/// <summary>
		/// Indexed by (int)command, so each label must sit at the same position as its Command
		/// value.
		/// </summary>
		private static readonly string[] CommandLabels = { "Relax", "Link", "Unlink", "Delete", "Copy", "Paste", "Export picture...", "Save" };

		private readonly string _path;
		// The database comes first: its Binder clears the factory cache the builder's template
		// is keyed by.
		private readonly HumanDatabase _database = new HumanDatabase();
		private readonly HumanGraphBuilder _builder = new HumanGraphBuilder();
		private readonly Graph2D.Gui.View _view = new Graph2D.Gui.View();
		private readonly ActionManager<Command> _actions = new ActionManager<Command>();
		private readonly FormLayout _formLayout = new FormLayout();
		private readonly IniFile _settings = new IniFile(System.Windows.Forms.Environment.GetFullPath("Quest.ini", UserProfile.RoamingUser));

		public MainForm(string path)
		{
			_path = path;
			Text = "Quest" + (path == null ? "" : " - " + Path.GetFileName(path));

			_view.Dock = DockStyle.Fill;
			// The view draws the graph that HumanGraphBuilder created in its constructor.
			_view.Connector = new ViewConnector { Graph = _builder.Graph };
			_view.Actions = _actions;
			_view.DuplicateNodes += View_DuplicateNodes;
			_view.DeleteNodes += View_DeleteNodes;
			Controls.Add(_view);

			_actions.SetShortCutKeys(Command.Delete, Keys.Delete);
			_actions.SetShortCutKeys(Command.Copy, Keys.Control | Keys.C);
			_actions.SetShortCutKeys(Command.Paste, Keys.Control | Keys.V);
			_actions.SetShortCutKeys(Command.Save, Keys.Control | Keys.S);
			_actions.EnableMenuItem = (item, command) => item.Enabled = CanPerform(command);

			var menu = new ContextMenu();
			foreach (Command command in Enum.GetValues(typeof(Command)))
			{
				// The foreach variable is fresh on each pass, so each item's lambda performs its
				// own command.
				_actions.SetAction(MenuHandleFactory.GetHandle(menu.MenuItems.Add(CommandLabels[(int)command], (s, e) => Perform(command))), command);
			}
			// Before the menu shows, each item is enabled or disabled through EnableMenuItem, that
			// is, by CanPerform.
			menu.Popup += (s, e) => _actions.GenericMenuPopup(MenuHandleFactory.GetHandle(menu));
			_view.ContextMenu = menu;

			_formLayout.Load(_settings, "MainForm");
			_formLayout.Attach(this);
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			_database.DataFileName = _path;
			_builder.Add(_database);
			// The view is told about the loaded nodes at once, before their positions are loaded
			// or relaxed.
			_view.GraphChanged(ResponseMode.ImmediateResponse);

			// The node layout is kept beside the data file as "<data file>.layout"; Save writes
			// it.
			if (File.Exists(_path + ".layout"))
				_builder.Graph.LoadLayout(_path + ".layout");
			else
				Relax();
			_view.Position = _view.DefaultPosition;
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			// The database is saved before it is disposed, since Save still uses it.
			_formLayout.Save(_settings, "MainForm");
			_settings.Dispose();
			Save();
			_database.Dispose();
			base.OnFormClosed(e);
		}

		private void Relax()
		{
			// Relax runs at most 1000 steps and stops as soon as a step returns 0 or less.
			for (int i = 0; i < 1000 && _view.Relax() > 0; i++) { }
		}

		private void Save()
		{
			_database.Save();
			if (_path != null)
				_builder.Graph.SaveLayout(_path + ".layout");
		}

		private bool CanPerform(Command command)
		{
			switch (command)
			{
				case Command.Link:
				case Command.Unlink:
					// Link and Unlink need exactly two selected nodes, which Perform takes as a
					// and b.
					return _view.SelectedNodes.Count == 2;
				case Command.Delete:
				case Command.Copy:
					return _view.SelectedNodes.Count > 0;
				case Command.Paste:
					return ClipboardHelper.CanDeserialize(Clipboard.GetText());
				default:
					return true;
			}
		}

		private void Perform(Command command)
		{
			// Checked again here, so a command that is not currently allowed does nothing.
			if (!CanPerform(command))
				return;

			Node a = null, b = null;
			if (_view.SelectedNodes.Count == 2)
			{
				a = (Node)_view.SelectedNodes[0];
				b = (Node)_view.SelectedNodes[1];
			}

			switch (command)
			{
				case Command.Relax:
					Relax();
					break;
				case Command.Link:
					// Only links that start at the first selected node are made; for example,
					// selecting A then B links A to B, not B to A.
					foreach (var entry in _builder.GetLinkInfo(a, b).Items.Where(entry => entry.NodeFrom == a))
						_builder.Linked(entry, true);
					_view.GraphChanged();
					break;
				case Command.Unlink:
					_builder.Linked(a, b, false);
					_view.GraphChanged();
					break;
				case Command.Delete:
					// The selection is copied before it is cleared, so deleting does not walk an
					// emptied list.
					var nodes = _view.SelectedNodes.ToList();
					_view.SelectedNodes.Clear();
					foreach (Node node in nodes)
						_builder.Delete(node);
					_view.GraphChanged();
					break;
				case Command.Copy:
					Clipboard.SetText(ClipboardHelper.Serialize(_builder.Graph, _view.SelectedNodes));
					break;
				case Command.Paste:
					var part = ClipboardHelper.Deserialize(_database, Clipboard.GetText());
					// Pasted nodes are placed at the centre of the visible part of the graph, and
					// then become the selection.
					var pasted = _builder.Add(_view.Position.GraphCenter, part, _database);
					_view.GraphChanged(pasted);
					_view.SelectedNodes = pasted;
					break;
				case Command.ExportPicture:
					using (var dialog = new SaveFileDialog { Filter = "PNG|*.png|SVG|*.svg|BMP|*.bmp|JPEG|*.jpg|EMF|*.emf" })
						if (dialog.ShowDialog(this) == DialogResult.OK)
							ExportPicture(dialog.FileName);
					break;
				case Command.Save:
					Save();
					break;
			}
		}

		/// <summary>
		/// Writes the graph as a picture: .svg through the SVG writer, .png, .bmp, .jpg and .emf
		/// through the image writer.
		/// </summary>
		public void ExportPicture(string fileName)
		{
			var graph = _builder.Graph;
			Rectangle bounds = graph.Bounds;
			// The graph is moved so its bounds start at (0,0). For example, Left -50 and Top 20
			// shift it by (50,-20), and the returned point undoes this in the finally block, even
			// if writing fails.
			Point back = graph.Shift(new Point(-bounds.Left, -bounds.Top));
			try
			{
				string extension = Path.GetExtension(fileName).ToLowerInvariant();
				// Any extension other than .svg, .bmp, .jpg or .emf is written as PNG.
				ImageFormat format = extension == ".bmp" ? ImageFormat.Bmp : extension == ".jpg" ? ImageFormat.Jpeg : extension == ".emf" ? ImageFormat.Emf : ImageFormat.Png;
				// One pixel is added to each side: bounds 100 wide give a 101-pixel-wide image.
				using (Graph2D.IGraphics canvas = extension == ".svg" ? Graph2D.GraphicsFactory.CreateSvgWriter(fileName)
					: Graph2D.GraphicsFactory.CreateImageWriter(fileName, bounds.Width + 1, bounds.Height + 1, format))
					graph.PaintTo(canvas, Graph2D.GraphDrawingMode.PictureExport);
			}
			finally
			{
				graph.Shift(back);
			}
		}

		private void View_DuplicateNodes(object sender, DuplicateNodesEventArgs e)
		{
			var part = ClipboardHelper.Convert(_database, _builder.Graph, e.Nodes);
			Point zero = part.Position.Value;
			// Copies are offset from the originals' position by the view's shift; a part at
			// (10,20) with shift (15,15) lands at (25,35).
			e.DuplicatedNodes = _builder.Add(new Point(zero.X + e.PositionShift.X, zero.Y + e.PositionShift.Y), part, _database);
			_view.GraphChanged(e.DuplicatedNodes);
			e.Handled = true;
		}

		private void View_DeleteNodes(object sender, DeleteNodesEventArgs e)
		{
			// The event's node list is copied before the nodes are deleted one by one.
			foreach (Node node in e.Nodes.ToList())
				_builder.Delete(node);
			_view.GraphChanged();
			e.Handled = true;
		}
	}
}

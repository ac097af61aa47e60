/*
 * Tests Quest's additions to System.Windows.Forms. ActionManager binds actions to classic menus,
 * tool strips and shortcut keys through IMenuItemHandle wrappers, and KeyHandler turns key events
 * into calls. FormLayout stores window bounds in an IniFile, IdleTask runs work on Application
 * idle, and the remaining helpers cover the application container, icons and running a form.
 * Several tests raise idle events or run message loops on Application, which is one reason tests
 * are not run side by side.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.Generic;
using Xunit;

namespace Quest.Tests
{
	public class FormsTests
	{
		enum Act { Copy, Paste, Toggle }

		/// <summary>
		/// Wraps a menu, menu item, strip or button so that the same ActionManager calls work for
		/// each kind.
		/// </summary>
		static IMenuItemHandle H(object item)
		{
			return MenuHandleFactory.GetHandle(item);
		}

		[Fact]
		public void W1_ActionManagerOverContextMenuAndToolStrips()
		{
			// Classic ContextMenu with MenuItems.
			int copied = 0;
			var menu = new ContextMenu();
			var copy = menu.MenuItems.Add("Copy", (s, e) => copied++);
			var classic = new ActionManager<Act>();
			classic.SetShortCutKeys(Act.Copy, Keys.Control | Keys.C);
			classic.SetAction(H(copy), Act.Copy);
			classic.PerformAction(Act.Copy);
			// True means a shortcut matched. One direct call and one by keys leave copied at 2.
			Assert.True(classic.PerformAction(Keys.Control | Keys.C));
			Assert.Equal(2, copied);
			Assert.Equal("Ctrl+C", classic.GetShortCutKeyDisplayString(Act.Copy));
			classic.EnableMenuItem = (item, action) => item.Enabled = false;
			classic.SetActionChecked(Act.Copy, true);
			copy.Checked = false;
			// On popup the stored checked state is applied and EnableMenuItem is asked about each
			// item.
			classic.GenericMenuPopup(H(menu));
			Assert.True(copy.Checked);
			Assert.False(copy.Enabled);
			// The clone stays bound to Copy, so clicking it runs the same handler and copied
			// reaches 3.
			var copyClone = classic.CloneMenu(H(menu), 0, H(copy));
			Assert.True(classic.HandlesAction(copyClone, Act.Copy));
			copyClone.PerformClick();
			Assert.Equal(3, copied);

			// ContextMenuStrip with ToolStripMenuItems, and a tool bar with a ToolStripButton.
			int pasted = 0, toggled = 0;
			var strip = new ContextMenuStrip();
			var edit = new ToolStripMenuItem("Edit");
			var paste = new ToolStripMenuItem("Paste", null, (s, e) => pasted++);
			edit.DropDownItems.AddRange(new ToolStripItem[] { new ToolStripSeparator(), paste });
			strip.Items.Add(edit);
			var bar = new ToolStrip();
			var button = new ToolStripButton("Toggle", null, (s, e) => toggled++);
			bar.Items.Add(button);
			var actions = new ActionManager<Act>();
			actions.SetShortCutKeys(Act.Paste, Keys.Control | Keys.V);
			actions.SetAction(H(paste), Act.Paste);
			actions.SetAction(H(button), Act.Toggle);
			// Binding the item writes the action's shortcut text onto it.
			Assert.Equal("Ctrl+V", paste.ShortcutKeyDisplayString);
			Assert.True(actions.PerformAction(Keys.Control | Keys.V));
			actions.PerformAction(Act.Toggle);
			Assert.Equal(1, pasted);
			Assert.Equal(1, toggled);

			// Refresh keeps the tool bar current: checked state and the enabler's verdict.
			actions.SetActionChecked(Act.Toggle, true);
			button.Checked = false;
			actions.EnableMenuItem = (item, action) => item.Enabled = action != Act.Toggle;
			actions.Refresh();
			Assert.True(button.Checked);
			Assert.False(button.Enabled);

			// A cloned submenu keeps its children's actions, paired by position, and their clicks.
			var editClone = actions.CloneMenu(H(strip), null, H(edit));
			// The clone's last item is paste, because the separator comes first.
			var pasteClone = editClone.Items.Last();
			Assert.True(actions.HandlesAction(pasteClone, Act.Paste));
			Assert.Equal("Ctrl+V", ((ToolStripMenuItem)pasteClone.Handle).ShortcutKeyDisplayString);
			pasteClone.PerformClick();
			Assert.Equal(2, pasted);

			// The View shows its ContextMenuStrip through the internal IContextMenuItemHandle.
			using (var form = new Form())
			{
				form.Show();
				// The interface is internal to that assembly, so Show is found and called by
				// reflection.
				typeof(IMenuItemHandle).Assembly.GetType("System.Windows.Forms.IContextMenuItemHandle")
					.GetMethod("Show").Invoke(H(strip), new object[] { form, new Point(5, 5) });
				Assert.True(strip.Visible);
				strip.Close();
			}
		}

		[Fact]
		public void W1_MenuHandleRules()
		{
			// Merge position: equal orders go after existing ones, a missing order counts as 0.
			var menu = new ContextMenu();
			foreach (int order in new[] { 1, 2, 2, 5 })
				menu.MenuItems.Add(new MenuItem("x") { MergeOrder = order });
			// With orders 1, 2, 2, 5 an order of 2 goes after both 2s, at index 3; null counts as
			// 0 and goes before 1, at index 0.
			Assert.Equal(3, H(menu).FindMergePosition(2));
			Assert.Equal(0, H(menu).FindMergePosition(null));

			// Tool strip items count separators in their index; a loose item cannot carry an action.
			var strip = new ContextMenuStrip();
			var item = new ToolStripMenuItem("a");
			strip.Items.AddRange(new ToolStripItem[] { new ToolStripSeparator(), item });
			Assert.Equal(1, H(item).ItemIndex);
			var actions = new ActionManager<Act>();
			var loose = new ToolStripButton();
			// The button is on no tool strip; binding it raises no error but leaves no action.
			actions.SetAction(H(loose), Act.Copy);
			Assert.False(actions.HandlesAction(H(loose), Act.Copy));

			// A missing menu is empty; an unknown object is refused.
			Assert.Empty(H(null).Items);
			Assert.Throws<NotImplementedException>(() => H("text"));
		}

		class KeyBox : Control
		{
			/// <summary>
			/// Raises KeyDown only when a key is given, then KeyUp, so a release can arrive with no
			/// press before it.
			/// </summary>
			public void Press(Keys down, Keys up)
			{
				if (down != Keys.None)
					OnKeyDown(new KeyEventArgs(down));
				OnKeyUp(new KeyEventArgs(up));
			}
		}

		[Fact]
		public void W2_KeyHandlerRunsOnMatchingKeyDownAndUp()
		{
			var box = new KeyBox();
			var seen = new List<Keys>();
			new KeyHandler(box, (s, e) => seen.Add(e.KeyData));
			box.Press(Keys.Control | Keys.S, Keys.Control | Keys.S);
			// Down and up both match, yet the handler runs once, with the full key data.
			Assert.Equal(new[] { Keys.Control | Keys.S }, seen.ToArray());
		}

		[Fact]
		public void W2_KeyRules()
		{
			var box = new KeyBox();
			var seen = new List<Keys>();
			new KeyHandler(box, (s, e) => seen.Add(e.KeyData));
			box.Press(Keys.Control | Keys.S, Keys.S);   // modifier let go first: ignored
			box.Press(Keys.None, Keys.A);               // release without press: ignored
			box.Press(Keys.None, Keys.Tab);             // plain Tab fires on key-up alone
			Assert.Equal(new[] { Keys.Tab }, seen.ToArray());

			// Flag order does not matter, but an extra Shift does not match.
			Assert.True(KeyHandler.IsMatch(Keys.S | Keys.Control, Keys.Control | Keys.S));
			Assert.False(KeyHandler.IsMatch(Keys.Control | Keys.S, Keys.Control | Keys.Shift | Keys.S));

			var actions = new ActionManager<Act>();
			actions.SetShortCutKeys(Act.Copy, Keys.Control | Keys.Insert, Keys.Control | Keys.C);
			actions.SetShortCutKeys(Act.Paste, Keys.Alt | Keys.Shift | Keys.Delete);
			// With several keys the display shows the first; an action with no keys gives null.
			Assert.Equal("Ctrl+Insert", actions.GetShortCutKeyDisplayString(Act.Copy));
			Assert.Equal("Alt+Shift+Delete", actions.GetShortCutKeyDisplayString(Act.Paste));
			Assert.Null(actions.GetShortCutKeyDisplayString(Act.Toggle));
			// F2 alone is refused with ArgumentException.
			Assert.Throws<ArgumentException>(() => actions.SetShortCutKeys(Act.Copy, Keys.F2));
		}

		[Fact]
		public void W3_FormLayoutSavesBoundsAndRestoresThemOnAnotherForm()
		{
			var data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			// This variable decides where per-user data goes on Linux, so the layout file is
			// written under a temporary folder; the finally block unsets it and deletes that
			// folder.
			System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
			try
			{
				var path = System.Windows.Forms.Environment.GetFullPath("layout.ini", UserProfile.NonRoamingUser);
				// The empty version folder is dropped; the file sits in the product folder.
				Assert.False(Directory.Exists(Path.Combine(Path.GetDirectoryName(path), Application.ProductVersion)));
				Assert.StartsWith(data, path);

				using (var ini = new IniFile(path))
				using (var first = new Form { StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(10, 20, 300, 200) })
					new FormLayout { Form = first }.Save(ini, "Main");

				// Disposing the first IniFile must have written the bounds, because a new IniFile
				// reads them back and Attach applies them to a form that never had them.
				using (var ini = new IniFile(path))
				using (var second = new Form())
				{
					var layout = new FormLayout();
					layout.Load(ini, "Main");
					layout.Attach(second);
					Assert.Equal(new Rectangle(10, 20, 300, 200), second.Bounds);
					Assert.Equal(FormWindowState.Normal, second.WindowState);
				}
			}
			finally
			{
				System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
				Directory.Delete(data, true);
			}
		}

		[Fact]
		public void W4_IdleTaskRunsOnceAndNotAfterDispose()
		{
			int runs = 0, dropped = 0, queued = 0;
			IdleTask.New(() => { runs++; IdleTask.New(() => queued++); });
			IdleTask.New(() => dropped++).Dispose();
			// The task queued while the first one runs waits for the next idle; the disposed task
			// never runs.
			Application.RaiseIdle(EventArgs.Empty);
			Assert.Equal(0, queued);
			Application.RaiseIdle(EventArgs.Empty);
			Assert.Equal(1, runs);
			Assert.Equal(1, queued);
			Assert.Equal(0, dropped);
		}

		[Fact]
		public void W5_ApplicationContainerDisposesItsComponentsAtExit()
		{
			var container = ApplicationHelper.GetDefaultComponentContainer();
			// The default container is the same whether or not an ApplicationContext is passed.
			Assert.Same(container, ApplicationHelper.GetDefaultComponentContainer(new ApplicationContext()));
			var component = new Component();
			bool disposed = false;
			component.Disposed += (s, e) => disposed = true;
			container.Add(component);

			var form = new Form();
			form.Shown += (s, e) => form.Close();
			// When the run ends, the container disposes its components, and the next call gives a
			// new container.
			Application.Run(form);
			Assert.True(disposed);
			Assert.NotSame(container, ApplicationHelper.GetDefaultComponentContainer());
		}

		class IconForm : Form
		{
		}

		[Fact]
		public void W6_IconHelperLoadsIconFromEmbeddedResources()
		{
			using (var form = new IconForm())
			{
				System.Windows.Forms.IconHelper.LoadIcon(form, "appicon");
				Assert.Equal(new Size(16, 16), form.Icon.Size);
			}
			// A string entry or a missing name gives no icon.
			Assert.Null(System.Windows.Forms.IconHelper.LoadIcon("IconForm", "Title"));
			Assert.Null(System.Windows.Forms.IconHelper.LoadIcon("IconForm", "Missing"));
		}

		[Fact]
		public void W7_ConsoleHelperRunsFormUnderMono()
		{
			var form = new Form();
			bool shown = false;
			form.Shown += (s, e) => { shown = true; form.Close(); };
			// Run shows the form and returns once it is closed, leaving the form disposed.
			ConsoleHelper.Run(form);
			Assert.True(shown);
			Assert.True(form.IsDisposed);

			// Windows-only helpers followed through where Windows is absent.
			using (var other = new Form())
			{
				// The close button is reported as enabled; LockUpdate and ResetTopItem need only
				// run without throwing.
				Assert.True(CloseButton.GetEnabled(other));
				using (new LockUpdate(other)) { }
				using (var list = new ListView())
					ListViewHelper.ResetTopItem(list);
			}
		}
	}
}

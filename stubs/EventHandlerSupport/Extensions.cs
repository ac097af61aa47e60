// Stand-in for the outside EventHandlerSupport library (its Extensions.Clone for tool strip menu
// items), which no package serves. Only the member the project calls is here.
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;

namespace EventHandlerSupport
{
	public static class Extensions
	{
		/// <summary>
		/// Copies a menu item with its text, shortcut, enabled and checked state, its Click
		/// handlers and, in the same order, its drop-down items.
		/// </summary>
		public static ToolStripMenuItem Clone(this ToolStripMenuItem item)
		{
			ToolStripMenuItem result = new ToolStripMenuItem(item.Text);
			result.ShortcutKeys = item.ShortcutKeys;
			result.Enabled = item.Enabled;
			result.Checked = item.Checked;

			// The Click handlers live in the item's event list under a key whose field name
			// differs between the .NET Framework and Mono.
			BindingFlags flags = BindingFlags.Static | BindingFlags.NonPublic;
			object key = (typeof(ToolStripItem).GetField("EventClick", flags) ?? typeof(ToolStripItem).GetField("ClickEvent", flags)).GetValue(null);
			PropertyInfo events = typeof(Component).GetProperty("Events", BindingFlags.Instance | BindingFlags.NonPublic);
			((EventHandlerList)events.GetValue(result, null)).AddHandler(key, ((EventHandlerList)events.GetValue(item, null))[key]);

			foreach (ToolStripItem child in item.DropDownItems)
			{
				if (child is ToolStripMenuItem)
					result.DropDownItems.Add(Clone((ToolStripMenuItem)child));
				else
					result.DropDownItems.Add((ToolStripItem)Activator.CreateInstance(child.GetType()));
			}
			return result;
		}
	}
}

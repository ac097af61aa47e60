/*
 * A disposable wrapper around a menu item object: its text, checked, enabled and visible state, a
 * tag and a simulated click, child items that can be added, inserted, removed or cleared, cloning,
 * a parent, a nullable item index and merge order, and FindMergePosition, which takes a nullable
 * merge order.
 */
using System;
using System.Windows.Forms.Generic;
using System.Collections.Generic;

namespace System.Windows.Forms
{
	public interface IMenuItemHandle : IDisposable
	{
		#region Properties

		object Handle { get; }

		string Text { get; set; }
		bool IsValid { get; }
		bool Checked { get; set; }
		bool Enabled { get; set; }
		bool Visible { get; set; }
		bool DefaultItem { get; }
		object Tag { get; set; }

		#endregion Properties

		#region Methods

		void PerformClick();
		IEnumerable<IMenuItemHandle> Items { get; }
		void ClearItems();
		IMenuItemHandle CloneMenu();
		IMenuItemHandle Parent { get; }
		int? ItemIndex { get; }
		int? MergeOrder { get; }
		string ShortcutKeyDisplayString { get; set; }

		#endregion Methods

		#region Extended methods

		bool IsAlwaysVisible { get; }
		void SetDefaultText(string text);
		void AddItem(IMenuItemHandle item);
		void InsertItem(int index, IMenuItemHandle item);
		void RemoveItem(IMenuItemHandle item);
		int FindMergePosition(int? mergeOrder);

		#endregion Extended methods
	}
}

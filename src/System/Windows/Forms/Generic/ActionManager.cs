/*
 * Links menu item handles to action values and keeps, for each action, its checked state, its
 * first display label and its shortcut keys. Running an action clicks one of its menu items. A
 * shortcut runs the first action whose key list matches. GenericMenuPopup walks a menu tree and
 * updates each mapped item's checked state, and its enabled state through the EnableMenuItem
 * delegate. Items that are no longer valid are skipped on every lookup, and SetAction removes
 * them.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace System.Windows.Forms.Generic
{
	public class ActionManager<MenuAction> : IActionManager<MenuAction>, IGenericActionManager
		where MenuAction : IComparable, IConvertible
	{
		/// <summary>
		/// Lets a lookup tell "no action" apart from an action whose value is the type's default;
		/// Valid is false in the first case.
		/// </summary>
		private class ActionCode
		{
			public MenuAction	Value;
			public bool			Valid;

			public ActionCode(MenuAction value)
			{
				Valid = true;
				Value = value;
			}

			public ActionCode()
			{
				Valid = false;
			}
		}

		public delegate void MenuItemEnabler(IMenuItemHandle item, MenuAction action);

		public MenuItemEnabler EnableMenuItem;

		private Hashtable _menuItems = new Hashtable(MenuHandleFactory.EqualityComparer);

		private Hashtable _actionChecked = new Hashtable();

		private Hashtable _originalActionDisplayLabel = new Hashtable();

		private Dictionary<MenuAction, List<Keys>> _shortcuts = new Dictionary<MenuAction, List<Keys>>();

		/// <summary>
		/// Every item for the action gets the stored checked state, but only the first valid item
		/// is clicked, so the action runs once.
		/// </summary>
		public void PerformAction(MenuAction action)
		{
			bool performed = false;
			foreach (IMenuItemHandle item in GetActionMenuItems(action))
			{
				item.Checked = GetActionChecked(action);
				if (!performed)
				{
					performed = true;
					item.PerformClick();
				}
			}
		}

		/// <summary>
		/// Actions are tried in dictionary order, and the first matching shortcut wins. Returns
		/// false when no key matches.
		/// </summary>
		public bool PerformAction(Keys keys)
		{
			foreach (var entry in _shortcuts)
			{
				foreach (var shortcut in entry.Value)
				{
					if (KeyHandler.IsMatch(keys, shortcut))
					{
						PerformAction(entry.Key);
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Scans every mapping, so the cost grows with the number of mapped items rather than with
		/// the items of one action.
		/// </summary>
		private IList<IMenuItemHandle> GetActionMenuItems(MenuAction action)
		{
			List<IMenuItemHandle> result = new List<IMenuItemHandle>();
			foreach (DictionaryEntry entry in _menuItems)
			{
				if (action.CompareTo((MenuAction)entry.Value) == 0)
				{
					IMenuItemHandle item = (IMenuItemHandle)entry.Key;
					if (item.IsValid)
						result.Add(item);
				}
			}
			return result;
		}

		private IList<IMenuItemHandle> GetMenuItems()
		{
			List<IMenuItemHandle> result = new List<IMenuItemHandle>();
			foreach (DictionaryEntry entry in _menuItems)
			{
				IMenuItemHandle item = (IMenuItemHandle)entry.Key;
				if (item.IsValid)
					result.Add(item);
			}
			return result;
		}

		private ActionCode GetAction(IMenuItemHandle item)
		{
			if (!item.IsValid)
				return new ActionCode();
			object action = _menuItems[item];
			if (action != null)
				return new ActionCode((MenuAction)action);
			return new ActionCode();
		}

		/// <summary>
		/// Always-visible items can't wait for their menu to open, so the popup update runs on each
		/// such item's parent.
		/// </summary>
		public void Refresh()
		{
			foreach (IMenuItemHandle item in GetMenuItems())
			{
				if (item.IsAlwaysVisible)
				{
					IMenuItemHandle itemParent = item.Parent;
					if (itemParent != null)
						GenericMenuPopup(itemParent);
				}
			}
		}

		public bool HandlesAction(IMenuItemHandle item, MenuAction value)
		{
			ActionCode action = GetAction(item);
			if (!action.Valid)
				return false;
			return value.CompareTo(action.Value) == 0;
		}

		/// <summary>
		/// The shortcut text and default label are worked out after the item is mapped, so the
		/// label can come from this item's own text.
		/// </summary>
		public void SetAction(IMenuItemHandle item, MenuAction value)
		{
			if (item.IsValid)
			{
				_menuItems[item] = value;
				item.ShortcutKeyDisplayString = GetShortCutKeyDisplayString(value);
				item.SetDefaultText(GetActionDisplayLabel(value));
			}
			else
				_menuItems.Remove(item);
		}

		private void SetAction(IMenuItemHandle item, ActionCode value)
		{
			if ((!value.Valid) || (!item.IsValid))
				_menuItems.Remove(item);
			else
				SetAction(item, value.Value);
		}

		public void RemoveAction(IEnumerable<IMenuItemHandle> items)
		{
			foreach (IMenuItemHandle item in items)
				RemoveAction(item);
		}

		/// <summary>
		/// Children are unmapped before the item itself, so a whole submenu drops out of the table.
		/// </summary>
		public void RemoveAction(IMenuItemHandle item)
		{
			RemoveAction(item.Items);
			_menuItems.Remove(item);
		}

		public bool GetActionChecked(MenuAction action)
		{
			object value = _actionChecked[action];
			return (value != null) && ((bool)value);
		}

		public void SetActionChecked(MenuAction action, bool value)
		{
			_actionChecked[action] = value;
			foreach (IMenuItemHandle item in GetActionMenuItems(action))
				item.Checked = value;
		}

		/// <summary>
		/// Duplicate keys in the list are kept once. Dictionary.Add throws if the action already
		/// has shortcuts, so each action can be given keys only once.
		/// </summary>
		public void SetShortCutKeys(MenuAction action, params Keys[] keys)
		{
			var keyList = new List<Keys>();
			_shortcuts.Add(action, keyList);
			foreach (Keys key in keys)
			{
				if (!keyList.Contains(key))
					keyList.Add(key);
			}
		}

		public IEnumerable<Keys> GetShortCutKeys(MenuAction action)
		{
			List<Keys> result;
			if (_shortcuts.TryGetValue(action, out result))
				return result;
			return new Keys[] { };
		}

		/// <summary>
		/// Only the first shortcut is shown, with modifiers in the order Ctrl+, Alt+, Shift+. Any
		/// key other than Delete and Insert is offset from Keys.A onto 'A'. For example, Control |
		/// S becomes "Ctrl+S", because Keys.S (83) minus 65 plus 65 gives 'S'. Returns null when
		/// the action has no keys.
		/// </summary>
		public string GetShortCutKeyDisplayString(MenuAction action)
		{
			IEnumerable<Keys> keys = GetShortCutKeys(action);
			if (keys == null)
				return null;
			if (keys.Any())
			{
				Keys first = keys.First();

				StringBuilder s = new StringBuilder();
				if (KeyHandler.GetModifier(first, Keys.Control))
					s.Append("Ctrl+");
				if (KeyHandler.GetModifier(first, Keys.Alt))
					s.Append("Alt+");
				if (KeyHandler.GetModifier(first, Keys.Shift))
					s.Append("Shift+");

				first = KeyHandler.GetRawValue(first);
				if (first == Keys.Delete)
					s.Append("Delete");
				else if (first == Keys.Insert)
					s.Append("Insert");
				else
				{
					int code = ((int)first - (int)Keys.A) + (int)'A';
					if (code <= 0xFFFF)
						s.Append(Convert.ToChar(code));
					else
						s.Append(code.ToString());
				}
				
				return s.ToString();
			}
			else
				return null;
		}

		/// <summary>
		/// Returns the label saved before the first SetActionDisplayLabel, or the current label if
		/// none was saved.
		/// </summary>
		public string GetOriginalActionDisplayLabel(MenuAction action)
		{
			object label = _originalActionDisplayLabel[action];
			if (label != null)
				return (string)label;
			return GetActionDisplayLabel(action);
		}

		public string GetActionDisplayLabel(MenuAction action)
		{
			IList<IMenuItemHandle> items = GetActionMenuItems(action);
			if (items.Count > 0)
			{
				string result = null;
				for (int i = 0; i < items.Count; i++)
				{
					result = items[i].Text;
					if (!String.IsNullOrEmpty(result))
						return result;
				}
			}
			return null;
		}

		/// <summary>
		/// The original label is captured only while none is stored, so later renames keep the
		/// first one.
		/// </summary>
		public void SetActionDisplayLabel(MenuAction action, string value)
		{
			object originalLabel = _originalActionDisplayLabel[action];
			if (originalLabel == null)
				_originalActionDisplayLabel[action] = GetActionDisplayLabel(action);

			foreach (IMenuItemHandle item in GetActionMenuItems(action))
				item.Text = value;
		}

		/// <summary>
		/// Children are paired by position, and pairing stops at the end of the shorter list.
		/// </summary>
		private void CopyAction(IMenuItemHandle source, IMenuItemHandle destination)
		{
			SetAction(destination, GetAction(source));
			using (IEnumerator<IMenuItemHandle> sourceEnumerator = source.Items.GetEnumerator())
			{
				using (IEnumerator<IMenuItemHandle> destinationEnumerator = destination.Items.GetEnumerator())
				{
					while (sourceEnumerator.MoveNext() && destinationEnumerator.MoveNext())
						CopyAction(sourceEnumerator.Current, destinationEnumerator.Current);
				}
			}
		}

		/// <summary>
		/// The clone is a new key in the table, so its actions, and those of its children, are
		/// copied from the source after it is inserted.
		/// </summary>
		public IMenuItemHandle CloneMenu(IMenuItemHandle parent, int? index, IMenuItemHandle item)
		{
			IMenuItemHandle result = item.CloneMenu();
			if (index != null)
				parent.InsertItem(index.Value, result);
			else
				parent.AddItem(result);
			CopyAction(item, result);
			return result;
		}

		/// <summary>
		/// Recurses into every child, including items that have no action, so nested submenus are
		/// refreshed too.
		/// </summary>
		public void GenericMenuPopup(IMenuItemHandle sender)
		{
			foreach (IMenuItemHandle item in sender.Items)
			{
				ActionCode action = GetAction(item);
				if (action.Valid)
				{
					item.Checked = GetActionChecked(action.Value);
					SafeEnableMenuItem(item, action.Value);
				}
				GenericMenuPopup(item);
			}
		}

		/// <summary>
		/// Without a delegate the enabled state is left alone. If the delegate throws, the item is
		/// disabled.
		/// </summary>
		private void SafeEnableMenuItem(IMenuItemHandle item, MenuAction action)
		{
			if (EnableMenuItem != null)
			{
				try
				{
					EnableMenuItem(item, action);
				}
				catch
				{
					item.Enabled = false;
				}
			}
		}

		/// <summary>
		/// Searches depth first and checks each item before its children, so a match higher in a
		/// branch wins.
		/// </summary>
		public IMenuItemHandle FindActionHandler(IMenuItemHandle sender, MenuAction action)
		{
			foreach (IMenuItemHandle item in sender.Items)
			{
				if (HandlesAction(item, action))
					return item;
				IMenuItemHandle result = FindActionHandler(item, action);
				if (result != null)
					return result;
			}
			return null;
		}

		private void GenericMenuPopup(object sender, EventArgs e)
		{
			GenericMenuPopup(MenuHandleFactory.GetHandle(sender));
		}
	}
}

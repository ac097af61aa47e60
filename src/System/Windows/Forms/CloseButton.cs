/*
 * Grays the Close item of a form's system menu and tracks each disabled form in a shared
 * dictionary that is created on first use. Each tracked form has a Disabler that grays the item
 * again whenever the form's size changes. Re-enabling the form, or disposing it, unhooks that
 * Disabler and drops the form from the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace System.Windows.Forms
{
	public class CloseButton
	{
		private const int SC_CLOSE = 0xF060;
		private const uint MF_BYCOMMAND = 0x00000000;
		private const uint MF_GRAYED = 0x00000001;
		private const uint MF_ENABLED = 0x00000000;

		private static Disablers _disablers;

		[DllImport("user32.dll")]
		private static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

		[DllImport("user32.dll")]
		private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

		/// <summary>
		/// Disabling an already disabled form grays the item again but adds no second Disabler, so
		/// its handlers are never attached twice.
		/// </summary>
		public static void SetEnabled(Form owner, bool value)
		{
			if (value)
			{
				EnableMenuItem(GetSystemMenu(owner.Handle, false), SC_CLOSE, MF_ENABLED);
				Disabler disabler;
				if ((_disablers != null) && (_disablers.TryGetValue(owner, out disabler)))
				{
					disabler.Close();
					_disablers.Remove(owner);
				}
			}
			else
			{
				EnableMenuItem(GetSystemMenu(owner.Handle, false), SC_CLOSE, MF_GRAYED);
				if (_disablers == null)
					_disablers = new Disablers();
				if (!_disablers.ContainsKey(owner))
					_disablers.Add(owner, new Disabler(owner));
			}
		}
	
		/// <summary>
		/// Returns false when the form is in the disabled set.
		/// </summary>
		public static bool GetEnabled(Form owner)
		{
			return (_disablers == null) || (!_disablers.ContainsKey(owner));
		}

		private class Disablers : Dictionary<Form, Disabler>
		{
			public Disablers() : base() {}
		}
		
		/// <summary>
		/// Holds the form's SizeChanged and Disposed handlers. Close detaches both handlers and
		/// must run before the entry is dropped, or the form keeps calling into it.
		/// </summary>
		private class Disabler
		{
			public Disabler(Form owner)
			{
				_owner = owner;
				_owner.SizeChanged += new EventHandler(HandleSizeChanged);
				_owner.Disposed += new EventHandler(HandleDisposed);
			}

			/// <summary>
			/// A form disposed while still disabled is forgotten, so the set does not keep it.
			/// </summary>
			private void HandleDisposed(Object sender, EventArgs e)
			{
				Close();
				_disablers.Remove(_owner);
			}
			
			private Form _owner;
			
			public void HandleSizeChanged(Object sender, EventArgs e)
			{
				EnableMenuItem(GetSystemMenu(_owner.Handle, false), SC_CLOSE, MF_GRAYED);
			}

			public void Close()
			{
				_owner.SizeChanged -= new EventHandler(HandleSizeChanged);
				_owner.Disposed -= new EventHandler(HandleDisposed);
			}
		}
	}
}

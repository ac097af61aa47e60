/*
 * Sends WM_UPDATEUISTATE once, when the form is first shown, clearing the hide-focus flag so the
 * form draws focus rectangles.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace System.Windows.Forms
{
	public class FocusFix
	{
		[DllImport("user32.dll")]
		private static extern Int32 SendMessage(IntPtr hWnd, uint msg, Int32 wParam, Int32 lParam);

		private const int WM_UPDATEUISTATE = 0x0128;
		private const int UIS_SET = 1;
		private const int UIS_CLEAR = 2;
		private const int UISF_HIDEFOCUS = 0x1;

		private Form _owner;
		private bool _enabled;

		public FocusFix(Form form)
		{
			_owner = form;
			_owner.Shown += new EventHandler(ApplyFix);
			_enabled = true;
		}

		/// <summary>
		/// Packs two 16-bit words into one parameter. For example, MakeParam(UIS_CLEAR,
		/// UISF_HIDEFOCUS) is (1 &lt;&lt; 16) | 2, which is 0x10002.
		/// </summary>
		private static int MakeParam(int loWord, int hiWord)
		{
			return (hiWord << 16) | (loWord & 0xffff);
		}

		public void ApplyFix(Object sender, EventArgs e)
		{
			if (!_enabled)
				return;
			// The handler stays subscribed, so this flag limits the work to the first Shown event.
			_enabled = false;
			SendMessage(_owner.Handle, WM_UPDATEUISTATE, MakeParam(UIS_CLEAR, UISF_HIDEFOCUS), 0);
		}
	}
}

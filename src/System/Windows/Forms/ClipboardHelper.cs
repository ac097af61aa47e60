using System;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace System.Windows.Forms
{
	public class ClipboardHelper
	{
		/*
		In some systems, the CopyEnhMetaFile function will fail if the hWnd parameter does
		not identify the window that opened the clipboard. This is a known issue. 
		Avoid this behavior by using a valid hWnd when you copy an enhanced metafile.

		See ms-help://MS.VSCC.v80/MS.MSDN.v80/MS.WIN32.Wceddk.v4.2/Wce50lrfWindowsCE.htm
		*/

		[DllImport("user32.dll")]
		private static extern bool OpenClipboard(IntPtr hWndNewOwner);

		[DllImport("user32.dll")]
		private static extern bool EmptyClipboard();

		[DllImport("user32.dll")]
		private static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);

		[DllImport("user32.dll")]
		private static extern bool CloseClipboard();

		[DllImport("gdi32.dll")]
		private static extern IntPtr CopyEnhMetaFile(IntPtr hemfSrc, IntPtr hNULL);

		[DllImport("gdi32.dll")]
		private static extern bool DeleteEnhMetaFile(IntPtr hemf);
		
		public static bool Copy(IntPtr hWnd, Metafile mf)
		{
			bool result = false;
			// After GetHenhmetafile the Metafile no longer owns the handle, so this method must
			// delete it.
			IntPtr handle = mf.GetHenhmetafile(); // invalidates mf
			if (!(handle.Equals(IntPtr.Zero)))
			{
				// The clipboard takes a separate copy. The original handle is deleted below
				// whether or not the copy succeeds.
				IntPtr clipHandle = CopyEnhMetaFile(handle, IntPtr.Zero);
				if (!clipHandle.Equals(IntPtr.Zero))
				{
					// If opening or emptying the clipboard fails, the copied handle is not passed
					// to the clipboard, and it is deleted here.
					if (OpenClipboard(hWnd))
					{
						if (EmptyClipboard())
						{
							// 14 is CF_ENHMETAFILE. Success is judged by the returned handle
							// matching the one passed in.
							result = (SetClipboardData(14, clipHandle).Equals(clipHandle));
						}
						CloseClipboard();
					}
					if (!result)
						DeleteEnhMetaFile(clipHandle);
				}
				DeleteEnhMetaFile(handle);
			}
			return result;
		}
	}
}

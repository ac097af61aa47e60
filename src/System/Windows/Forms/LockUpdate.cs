/*
 * Stops redrawing of a form's window from construction until Dispose, through LockWindowUpdate.
 * Both steps only run where native Windows libraries are supported.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace System.Windows.Forms
{
	public class LockUpdate : IDisposable
	{
		[DllImport("user32.dll")]
		private static extern int LockWindowUpdate(IntPtr wnd);

		private IntPtr pWindow = IntPtr.Zero;

		public LockUpdate(Form form)
		{
			// Reading Handle creates the window if it doesn't exist yet, so the lock always has a
			// real window to act on.
			pWindow = form.Handle;
			BeginUpdate();
		}

		private void BeginUpdate()
		{
			if (EnvironmentHelper.EnvironmentSupports(EnvironmentFeature.WindowsNativeLibraries))
				LockWindowUpdate(pWindow);
		}

		private void EndUpdate()
		{
			if (EnvironmentHelper.EnvironmentSupports(EnvironmentFeature.WindowsNativeLibraries))
				LockWindowUpdate(IntPtr.Zero);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Zeroing the handle makes a second Dispose, or the later finalizer, skip the unlock.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (pWindow != IntPtr.Zero)
			{
				EndUpdate();
				pWindow = IntPtr.Zero;
			}
		}

		~LockUpdate()
		{
			Dispose(false);
		}
	}
}

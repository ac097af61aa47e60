/*
 * Hides the process's console window, if there is one, before running the form's message loop.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace System.Windows.Forms
{
	public class ConsoleHelper
	{
		private const int SW_HIDE = 0;
		
		[DllImport("kernel32.dll", EntryPoint = "GetConsoleWindow")]
		private static extern IntPtr GetConsoleWindow();
		
		[DllImport("user32.dll")]
		private static extern bool ShowWindow(IntPtr hwnd, int nCmdShow);
		
		public static void Run(Form mainForm)
		{
			// Only Windows has a console window to hide.
			IntPtr hwnd = EnvironmentHelper.EnvironmentSupports(EnvironmentFeature.WindowsNativeLibraries) ? GetConsoleWindow() : IntPtr.Zero;
			if (hwnd != IntPtr.Zero)
				ShowWindow(hwnd, SW_HIDE);
			Application.Run(mainForm);
		}
	}
}

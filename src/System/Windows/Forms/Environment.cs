/*
 * Builds a path for a file next to the per-user data folder that Application reports for the
 * chosen profile. It tries to remove that folder, which only succeeds when the folder is empty,
 * and places the file in its parent.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace System.Windows.Forms
{
	public class Environment
	{
		public static string GetFullPath(string fileName, UserProfile profile)
		{
			string directory = null;
			switch (profile)
			{
				case UserProfile.NonRoamingUser: directory = Application.LocalUserAppDataPath; break;
				case UserProfile.RoamingUser: directory = Application.UserAppDataPath; break;
			}
			if (directory != null)
			{
				try
				{
					System.IO.Directory.Delete(directory);
				}
				catch (Exception)
				{
					// Ignore Exception
				}
				directory = System.IO.Path.GetDirectoryName(directory);
			}
			// For any other profile the directory stays null, and Path.Combine then throws.
			return System.IO.Path.Combine(directory, fileName);
		}
	}
}

#region Using directives

using System;
using System.Collections.Generic;
using System.IO;

#endregion

namespace System.IO
{
	/// <summary>
	/// A PathBuilder provides a conveniet syntax for building or using paths.
	/// </summary>
	/// <remarks>
	/// All common paths to test and build on at this moment are covered.
	/// This class is thus not usable for paths of the \\server\folder\ type.
	/// </remarks>
	public class PathBuilder
	{
		#region Properties

		public List<string> Items = new List<string>();

		#endregion

		#region Constructor

		/// <summary>
		/// Create a new instance.
		/// </summary>
		public PathBuilder()
		{
		}

		/// <summary>
		/// Create a new instance from a given path.
		/// </summary>
		public PathBuilder(string path)
		{
			this.FullPath = path;
		}

		#endregion

		/// <summary>
		/// Return the relative path from one path to another.
		/// </summary>
		public static String GetRelativePath(String fromPath, String toPath)
		{
			// The relative path runs from fromPath to toPath, with both resolved to full paths
			// first.
			return new PathBuilder(fromPath).GetRelativePath(toPath);
		}

		public String GetRelativePath(String toPath)
		{
			PathBuilder target = new PathBuilder(toPath);
			int idx = 0;
			// idx counts the leading segments the two paths share, compared without regard to
			// case. For example, C:\a\b\c to C:\a\x gives idx 2.
			for (; idx < Items.Count; idx++)
			{
				if (idx >= target.Items.Count)
					break;
				if (String.Compare(Items[idx], target.Items[idx],true) != 0)
					break;
			}
			// Paths on different drives share no segment, so no relative path leads across.
			if (idx == 0)
				return target.FullPath;

			PathBuilder result = new PathBuilder();
			// Each segment of this path past the shared prefix becomes "..". In the example that
			// is two segments, giving ..\..\x. The empty last segment of a path that ends with a
			// separator is no folder.
			for (int i = Items.Count - idx; i > 0; i--)
			{
				if (Items[idx + i - 1].Length != 0)
					result.Items.Add("..");
			}
			for (int i = idx; i < target.Items.Count; i++)
			{
				result.Items.Add(target.Items[i]);
			}

			return result.FullPath;
		}

		#region Properties

		public string FullPath
		{
			get
			{
				// The getter returns null when Items is empty, not an empty string. A relative
				// path between identical folders is therefore null.
				string s = null;

				foreach (string item in Items)
				{
					if (s == null)
						s = item;
					else
						s = s + Path.DirectorySeparatorChar + item;
				}
				return s;
			}
			set
			{
				Items.Clear();
				if (!String.IsNullOrEmpty(value))
				{
					// Forward slashes are changed to backslashes and doubled separators are merged
					// before the split. This is why \\server style paths lose their leading pair.
					string s = Path.GetFullPath(value).Replace("/", @"\").Replace(@"\\", @"\");
					foreach (string item in s.Split('\\'))
					{
						Items.Add(item);
					}
				}
			}
		}

		#endregion
	}

}

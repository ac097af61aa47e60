using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace System.Windows.Forms
{
	//Flaw/Bug: This class will only work with Resources that are:
	// a) Are of type Icon
	// b) Are embedded or linked
	public class IconHelper
	{
		public static void LoadIcon(Form owner, string resourceName)
		{
			LoadIcon(owner, owner.GetType().Name, resourceName);
		}

		public static void LoadIcon(Form owner, string container, string resourceName)
		{
			owner.Icon = LoadIcon(container, resourceName);
		}

		/// <summary>
		/// Looks up "&lt;container&gt;.resources" and matches names ignoring case. Returns null if
		/// the name is missing or the entry is not an Icon.
		/// </summary>
		public static Icon LoadIcon(string container, string resourceName)
		{
			using (Stream stream = System.Resources.Assembly.GetResourceStream(container + ".resources"))
			{
				using (System.Resources.ResourceReader reader = new System.Resources.ResourceReader(stream))
				{
					foreach (System.Collections.DictionaryEntry entry in reader)
					{
						if (String.Compare(Convert.ToString(entry.Key), resourceName, true) == 0)
						{
							return entry.Value as Icon;
						}
					}
				}
			}
			return null;
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;

namespace System.Resources
{
	/// <summary>
	/// Manifest resources of the program's loaded assemblies.
	/// </summary>
	internal static class Assembly
	{
		/// <summary>
		/// Returns the resource named name, or whose name ends in "." + name, searching the entry
		/// assembly first; null if there is none.
		/// </summary>
		public static Stream GetResourceStream(string name)
		{
			List<System.Reflection.Assembly> assemblies = new List<System.Reflection.Assembly>();
			if (System.Reflection.Assembly.GetEntryAssembly() != null)
				assemblies.Add(System.Reflection.Assembly.GetEntryAssembly());
			assemblies.AddRange(AppDomain.CurrentDomain.GetAssemblies());
			foreach (System.Reflection.Assembly assembly in assemblies)
			{
				// Dynamic assemblies cannot list their resources.
				if (assembly.IsDynamic)
					continue;
				foreach (string resource in assembly.GetManifestResourceNames())
				{
					if (resource == name || resource.EndsWith("." + name))
						return assembly.GetManifestResourceStream(resource);
				}
			}
			return null;
		}
	}
}

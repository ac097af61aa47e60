/*
 * Answers whether the running environment offers every feature set in a flags value. Each
 * requested flag is tested in turn, the first unmet one returns false, and a zero value returns
 * true.
 */
#region Using directives

using System;

#endregion

namespace System
{
	public static class EnvironmentHelper
	{
		public static bool EnvironmentSupports(EnvironmentFeature flags)
		{

			// MonoNetFramework
			if ((flags & EnvironmentFeature.MonoNetFramework) == EnvironmentFeature.MonoNetFramework)
			{
				// Mono is detected by whether its runtime type can be loaded by name.
				if (Type.GetType("Mono.Runtime") == null)
					return false;
			}
			// MicrosoftNetFramework
			if ((flags & EnvironmentFeature.MicrosoftNetFramework) == EnvironmentFeature.MicrosoftNetFramework)
			{
				// The Microsoft framework counts as present when the runtime is not Mono and the
				// platform is Windows.
				if (EnvironmentSupports(EnvironmentFeature.MonoNetFramework))
					return false;
				if (!EnvironmentSupports(EnvironmentFeature.WindowsNativeLibraries))
					return false;
			}
			// WindowsNativeLibraries
			if ((flags & EnvironmentFeature.WindowsNativeLibraries) == EnvironmentFeature.WindowsNativeLibraries)
			{
				switch (Environment.OSVersion.Platform)
				{
					case PlatformID.Win32S:
					case PlatformID.Win32Windows:
					case PlatformID.Win32NT:
					case PlatformID.WinCE:
						break;
					default:
						return false;
				}
			}
			// SmoothlyScalableSystemDrawingUserInterface
			if ((flags & EnvironmentFeature.SmoothlyScalableSystemDrawingUserInterface) == EnvironmentFeature.SmoothlyScalableSystemDrawingUserInterface)
			{
				if (!EnvironmentSupports(EnvironmentFeature.WindowsNativeLibraries))
					return false;
			}

			return true;
		}
	}
}

namespace System
{
	/// <summary>
	/// Environment features.
	/// </summary>
	[Flags]
	public enum EnvironmentFeature
	{
		/// <summary>
		/// Microsoft .NET Framework.
		/// </summary>
		MicrosoftNetFramework = 1,

		/// <summary>
		/// Mono .NET Framework.
		/// </summary>
		MonoNetFramework = 2,

		/// <summary>
		/// Windows native libraries.
		/// </summary>
		WindowsNativeLibraries = 4,

		/// <summary>
		/// Smoothly scalable system drawing user interface.
		/// </summary>
		SmoothlyScalableSystemDrawingUserInterface = 8
	}
}

namespace System.Windows.Forms
{
	/// <summary>
	/// Undefined is 0, so default(UserProfile) and an unset field read as Undefined.
	/// </summary>
	public enum UserProfile
	{
		/// <summary>
		/// Not defined.
		/// </summary>
		Undefined = 0,

		/// <summary>
		/// Non roaming user.
		/// </summary>
		NonRoamingUser = 1,

		/// <summary>
		/// Roaming user.
		/// </summary>
		RoamingUser = 2,
	}
}

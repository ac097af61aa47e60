namespace Quest.Graph2D
{
	/// <summary>
	/// Custom stands for a pen cap that none of the named styles set.
	/// </summary>
	public enum ArrowStyle
	{
		None,
		Normal,
		Plain,
		Generalization,
		Custom
	}
}

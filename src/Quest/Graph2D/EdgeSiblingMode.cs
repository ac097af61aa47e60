namespace Quest.Graph2D
{
	/// <summary>
	/// Auto groups parallel edges (same From and To) under one combined label.
	/// </summary>
	public enum EdgeSiblingMode
	{
		None,
		Auto
	}
}

namespace Quest.Atomic.Graph2D
{
	/// <summary>
	/// The part of a layout that GraphBuilder.ModifyLayout changes; Auto picks the part that fits
	/// the value.
	/// </summary>
	public enum LayoutAttribute
	{
		Auto,
		Line,
		Text
	}
}

namespace Quest.Graph2D
{
	/// <summary>
	/// Marks the elements a graph is drawn from: nodes and edges.
	/// </summary>
	public interface IGraphElement
	{
	}
}

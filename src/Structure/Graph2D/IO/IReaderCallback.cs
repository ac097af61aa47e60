using Quest.Graph2D;
namespace Structure.Graph2D.IO
{
	/// <summary>
	/// The INode returned for a node has the type that the edge overload takes as source and
	/// target.
	/// </summary>
	public interface IReaderCallback
	{
		// Is called when a node has been read.
		INode Add(Node item);

		// Is called when an edge has been read.
		IEdge Add(Edge item, INode source, INode target);
	}
}

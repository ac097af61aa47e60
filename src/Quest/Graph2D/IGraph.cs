/*
 * Graph that reports the neighbours of one node or of several nodes.
 */
namespace Quest.Graph2D
{
	public interface IGraph
	{
		INodeList NeighboursOf(Node root);
		INodeList NeighboursOf(INodeList roots);
	}
}

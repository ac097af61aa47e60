/*
 * Tells whether a metadata item belongs to the graph, a node or an edge.
 */
namespace Structure.Graph2D.IO
{
	#region Metadata owner

	public enum MetadataOwner
	{
		Graph,
		Node,
		Edge
	}

	#endregion Metadata owner
}

/*
 * Edge list with an extra Add overload that takes a whole list of edges.
 */
using System.Collections.Generic;

namespace Quest.Graph2D
{
	public interface IEdgeList : IList<Edge>
	{
		void Add(IList<Edge> list);
	}
}

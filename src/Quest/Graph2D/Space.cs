using System;
using System.Collections.Generic;
using System.Drawing;

namespace Quest.Graph2D
{
	/// <summary>
	/// Spatial index of a graph's nodes: a grid of square cells, each listing the nodes whose
	/// bounds touch it. It is a snapshot; Graph.Invalidate drops it when nodes move or change.
	/// </summary>
	public class Space
	{
		private const int CellSize = 100;

		private Graph _graph;
		private Dictionary<Point, List<Node>> _cells = new Dictionary<Point, List<Node>>();
		private Rectangle _cellRange = Rectangle.Empty;

		public Space(Graph graph)
		{
			_graph = graph;
			foreach (Node node in graph.Nodes)
			{
				Rectangle range = CellRange(node.Bounds);
				_cellRange = _cells.Count == 0 ? range : Rectangle.Union(_cellRange, range);
				for (int x = range.Left; x < range.Right; x++)
					for (int y = range.Top; y < range.Bottom; y++)
					{
						List<Node> cell;
						if (!_cells.TryGetValue(new Point(x, y), out cell))
							_cells[new Point(x, y)] = cell = new List<Node>();
						cell.Add(node);
					}
			}
		}

		private static int Cell(int coordinate)
		{
			return (int)Math.Floor(coordinate / (double)CellSize);
		}

		/// <summary>
		/// The cells a rectangle touches, as a rectangle of cell coordinates.
		/// </summary>
		private static Rectangle CellRange(Rectangle bounds)
		{
			return Rectangle.FromLTRB(Cell(bounds.Left), Cell(bounds.Top), Cell(bounds.Right) + 1, Cell(bounds.Bottom) + 1);
		}

		/// <summary>
		/// The topmost (last in z-order) node containing the point, or null.
		/// </summary>
		public object HitTest(int x, int y)
		{
			Node result = null;
			List<Node> cell;
			if (_cells.TryGetValue(new Point(Cell(x), Cell(y)), out cell))
				foreach (Node node in cell)
					if (node.Bounds.Contains(x, y) && (result == null || node.Index > result.Index))
						result = node;
			return result;
		}

		/// <summary>
		/// Edges whose bounds meet the rectangle, in painting order.
		/// </summary>
		public IEnumerable<Edge> SelectEdges(Rectangle clipper, bool orderingMatters)
		{
			foreach (Edge edge in _graph.Edges)
				if (edge.Bounds.IntersectsWith(clipper))
					yield return edge;
		}

		/// <summary>
		/// Nodes whose bounds meet the rectangle, sorted into z-order when ordering matters. The
		/// result is always a list of its own.
		/// </summary>
		public INodeList SelectNodes(Rectangle clipper, bool orderingMatters, bool returnImmutableCopy)
		{
			NodeCollectionLight result = new NodeCollectionLight();
			HashSet<Node> found = new HashSet<Node>();
			Rectangle range = Rectangle.Intersect(CellRange(clipper), _cellRange);
			for (int x = range.Left; x < range.Right; x++)
				for (int y = range.Top; y < range.Bottom; y++)
				{
					List<Node> cell;
					if (_cells.TryGetValue(new Point(x, y), out cell))
						foreach (Node node in cell)
							if (node.Bounds.IntersectsWith(clipper) && found.Add(node))
								result.Add(node);
				}
			if (orderingMatters)
				result.Sort();
			return result;
		}
	}
}

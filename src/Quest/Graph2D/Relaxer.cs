using System;
using System.Collections.Generic;
using System.Drawing;

namespace Quest.Graph2D
{
	/// <summary>
	/// Force-directed layout. Linked nodes are springs with a rest length a little more than
	/// their radii; unlinked nodes push each other apart until they are a longer distance apart.
	/// A node moves only to a place where its springs hold less energy, so repeated steps come
	/// to rest.
	/// </summary>
	public class Relaxer
	{
		/// <summary>
		/// Free space between linked nodes; unlinked nodes keep twice as much.
		/// </summary>
		private const float Gap = 20;

		public Graph Graph;

		/// <summary>
		/// Half the diagonal: the radius of a circle around the node.
		/// </summary>
		private static float Radius(Node node)
		{
			return (float)Math.Sqrt(node.Size.Width * node.Size.Width + node.Size.Height * node.Size.Height) / 2;
		}

		/// <summary>
		/// Energy of the node at position p, against every other node, and the force on it (the
		/// way the energy falls fastest). Neighbours of the node carry Mark.
		/// </summary>
		private float Energy(List<Node> nodes, int index, PointF p, out PointF force)
		{
			Node node = nodes[index];
			float energy = 0;
			force = new PointF(0, 0);
			for (int j = 0; j < nodes.Count; j++)
			{
				Node other = nodes[j];
				if (j == index)
					continue;
				float dx = p.X - other.Position.X;
				float dy = p.Y - other.Position.Y;
				float d = (float)Math.Sqrt(dx * dx + dy * dy);
				if (d == 0)
				{
					// Nodes on one spot are told apart by their indexes (golden angle).
					double angle = (index - j) * 2.39996;
					dx = (float)Math.Cos(angle);
					dy = (float)Math.Sin(angle);
				}
				else
				{
					dx /= d;
					dy /= d;
				}
				float rest = Radius(node) + Radius(other) + (other.Mark ? Gap : 2 * Gap);
				// A spring for neighbours; for the others only the part that pushes.
				float stretch = other.Mark || d < rest ? d - rest : 0;
				energy += stretch * stretch / 2;
				force.X -= stretch * dx;
				force.Y -= stretch * dy;
			}
			return energy;
		}

		/// <summary>
		/// One step: each free node in turn moves along its force and momentum, halving the move
		/// until it lowers the energy. Returns how many nodes moved.
		/// </summary>
		public int Relax()
		{
			List<Node> nodes = new List<Node>(Graph.Nodes);
			int moved = 0;
			for (int i = 0; i < nodes.Count; i++)
			{
				Node node = nodes[i];
				if (node.Pin)
				{
					node.Momentum = new PointF(0, 0);
					continue;
				}
				INodeList neighbours = Graph.NeighboursOf(node);
				foreach (Node neighbour in neighbours)
					neighbour.Mark = true;
				PointF force;
				float energy = Energy(nodes, i, node.Position, out force);
				PointF step = new PointF((node.Momentum.X + force.X) / 2, (node.Momentum.Y + force.Y) / 2);
				node.Momentum = new PointF(0, 0);
				while (Math.Abs(step.X) >= 0.5f || Math.Abs(step.Y) >= 0.5f)
				{
					Point target = new Point(node.Position.X + (int)Math.Round(step.X), node.Position.Y + (int)Math.Round(step.Y));
					PointF unused;
					if (Energy(nodes, i, target, out unused) < energy)
					{
						node.Momentum = step;
						node.Position = target;
						moved++;
						break;
					}
					step = new PointF(step.X / 2, step.Y / 2);
				}
				foreach (Node neighbour in neighbours)
					neighbour.Mark = false;
			}
			if (moved > 0)
				Graph.Invalidate();
			return moved;
		}
	}
}

/*
 * Event arguments for duplicating and deleting nodes, each with a Handled flag. ViewPosition holds
 * a zoom factor and a graph centre and is compared by value.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Quest.Graph2D.Gui
{
	public class DuplicateNodesEventArgs : EventArgs
	{
		public bool Handled;
		public INodeList Nodes;
		public Point PositionShift;
		public INodeList DuplicatedNodes;
	}

	public class DeleteNodesEventArgs : EventArgs
	{
		public bool Handled;
		public INodeList Nodes;
	}

	public class ViewPosition : ICloneable
	{
		public Point GraphCenter = new Point(0, 0);

		public float Zoom = 1;

		#region ICloneable Members

		public object Clone()
		{
			return new ViewPosition
			{
				Zoom = this.Zoom,
				GraphCenter = this.GraphCenter
			};
		}
		#endregion

		/// <summary>
		/// Objects of different runtime types never compare equal, even when zoom and centre match.
		/// The hash XORs the same two values, so equal positions hash alike.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}
			else if (GetType() != obj.GetType())
			{
				return false;
			}

			ViewPosition viewPosition = (ViewPosition)obj;
			return (Zoom.Equals(viewPosition.Zoom) && GraphCenter.Equals(viewPosition.GraphCenter));
		}

		public override int GetHashCode()
		{
			return (Zoom.GetHashCode() ^ GraphCenter.GetHashCode());
		}
	}
}

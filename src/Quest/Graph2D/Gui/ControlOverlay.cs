/*
 * Data passed to handlers that paint over the graph control. PaintControlOverlayEventArgs extends
 * the WinForms DrawItemEventArgs with a moving descriptor and a selecting descriptor, each set
 * only in the constructor.
 */
using System.Windows.Forms;
using System.Drawing;

namespace Quest.Graph2D.Gui
{
	public class MovingActivityDescriptor
	{
		public Point GraphZero;
		public Point ViewportZero;
		public Point GraphDistance;
		public Point ViewportDistance;
	}

	public class SelectingActivityDescriptor
	{
		public Rectangle GraphSelector;
		public Rectangle ViewportSelector;
		public SelectingOperation Operation;
	}

	public class PaintControlOverlayEventArgs : DrawItemEventArgs
	{
		public MovingActivityDescriptor MovingDescriptor { get; private set; }

		public SelectingActivityDescriptor SelectingDescriptor { get; private set; }

		/// <summary>
		/// Starts false, and a handler may set it.
		/// </summary>
		public bool Handled;

		public PaintControlOverlayEventArgs(System.Drawing.Graphics graphics, Font font, Rectangle rect, int index, DrawItemState state, MovingActivityDescriptor movingDescriptor, SelectingActivityDescriptor selectingDescriptor) : base(graphics, font, rect, index, state)
		{
			MovingDescriptor = movingDescriptor;
			SelectingDescriptor = selectingDescriptor;
		}
	}	

}

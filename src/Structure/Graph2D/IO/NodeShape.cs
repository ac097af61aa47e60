/*
 * Lists the node shapes: a rectangle, a three-dimensional rectangle or a rounded rectangle.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Xml.Serialization;
using Quest.Graph2D;
using Structure.Graph2D.IO;

namespace Structure.Graph2D.IO
{
	#region Node shape

	public enum NodeShape
	{
		Rectangle,
		Rectangle3D,
		RoundRectangle
	}

	#endregion Node shape
}

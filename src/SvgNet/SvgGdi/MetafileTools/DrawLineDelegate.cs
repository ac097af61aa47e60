/*
 * A callback that receives an array of points to draw as a line.
 */
using System.Drawing;

namespace SvgNet.SvgGdi.MetafileTools
{
	public delegate void DrawLineDelegate(PointF[] points);
}

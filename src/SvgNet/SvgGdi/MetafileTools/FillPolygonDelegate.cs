/*
 * A callback that fills the polygon given by an array of points with a brush.
 */
using System.Drawing;

namespace SvgNet.SvgGdi.MetafileTools
{
	public delegate void FillPolygonDelegate(PointF[] points, Brush brush);
}

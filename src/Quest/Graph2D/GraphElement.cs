using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Quest.Graph2D
{
	public static class GraphElement
	{
		/// <summary>
		/// The length in device pixels of <paramref name="size"/> graph units on the canvas, e.g.
		/// 10 units at zoom 0.5 give 5 pixels.
		/// </summary>
		public static float PixelSize(IGraphics canvas, int size)
		{
			PointF[] vector = { new PointF(size, 0) };
			using (Matrix transform = canvas.Transform)
				transform.TransformVectors(vector);
			return (float)Math.Sqrt(vector[0].X * vector[0].X + vector[0].Y * vector[0].Y);
		}
	}
}

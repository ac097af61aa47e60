using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Quest.Graph2D
{
	/// <summary>
	/// A drawing surface for graphs: a screen or bitmap through GDI+, or a file being written.
	/// </summary>
	public interface IGraphics : IDisposable
	{
		/// <summary>
		/// Maps graph units to device pixels; GraphElement.PixelSize reads the scale from it.
		/// </summary>
		Matrix Transform { get; }

		SizeF MeasureString(string text, Font font);
		void DrawLine(Pen pen, int x1, int y1, int x2, int y2);
		void FillRectangle(Brush brush, RectangleF rect);
		void FillRectangle(Brush brush, Rectangle rect);
		void DrawString(string text, Font font, Brush brush, RectangleF layoutRectangle, StringFormat format);
		void DrawRectangle(Pen pen, int x, int y, int width, int height);
		void DrawEllipse(Pen pen, int x, int y, int width, int height);

		/// <summary>
		/// Applies the members that are set and returns their previous values, so that passing
		/// the result back restores the surface.
		/// </summary>
		SmoothingModeConfiguration SetSmoothingMode(SmoothingModeConfiguration configuration);
	}
}

// Stands in for SvgNet.SvgGdi.GdiGraphics of the SvgNet library: the graph's drawing calls passed
// to a System.Drawing.Graphics (screen, bitmap or metafile).
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Quest.Graph2D;

namespace SvgNet.SvgGdi
{
	public class GdiGraphics : IGraphics
	{
		private Graphics _graphics;
		private bool _ownHandle;
		private IDisposable _disposeAfter;

		/// <param name="ownHandle">Dispose releases the Graphics too.</param>
		/// <param name="disposeAfter">Disposed last, e.g. the saver that writes the image file.</param>
		public GdiGraphics(Graphics graphics, bool ownHandle, IDisposable disposeAfter)
		{
			_graphics = graphics;
			_ownHandle = ownHandle;
			_disposeAfter = disposeAfter;
		}

		public Matrix Transform
		{
			get { return _graphics.Transform; }
		}

		public SizeF MeasureString(string text, Font font)
		{
			return _graphics.MeasureString(text, font);
		}

		public void DrawLine(Pen pen, int x1, int y1, int x2, int y2)
		{
			_graphics.DrawLine(pen, x1, y1, x2, y2);
		}

		public void FillRectangle(Brush brush, RectangleF rect)
		{
			_graphics.FillRectangle(brush, rect);
		}

		public void FillRectangle(Brush brush, Rectangle rect)
		{
			_graphics.FillRectangle(brush, rect);
		}

		public void DrawString(string text, Font font, Brush brush, RectangleF layoutRectangle, StringFormat format)
		{
			_graphics.DrawString(text, font, brush, layoutRectangle, format);
		}

		public void DrawRectangle(Pen pen, int x, int y, int width, int height)
		{
			_graphics.DrawRectangle(pen, x, y, width, height);
		}

		public void DrawEllipse(Pen pen, int x, int y, int width, int height)
		{
			_graphics.DrawEllipse(pen, x, y, width, height);
		}

		public SmoothingModeConfiguration SetSmoothingMode(SmoothingModeConfiguration configuration)
		{
			SmoothingModeConfiguration previous = new SmoothingModeConfiguration();
			if (configuration.SmoothingMode.HasValue)
			{
				previous.SmoothingMode = _graphics.SmoothingMode;
				_graphics.SmoothingMode = configuration.SmoothingMode.Value;
			}
			if (configuration.InterpolationMode.HasValue)
			{
				previous.InterpolationMode = _graphics.InterpolationMode;
				_graphics.InterpolationMode = configuration.InterpolationMode.Value;
			}
			if (configuration.TextRenderingHint.HasValue)
			{
				previous.TextRenderingHint = _graphics.TextRenderingHint;
				_graphics.TextRenderingHint = configuration.TextRenderingHint.Value;
			}
			return previous;
		}

		public void Dispose()
		{
			if (_ownHandle)
				_graphics.Dispose();
			if (_disposeAfter != null)
				_disposeAfter.Dispose();
		}
	}
}

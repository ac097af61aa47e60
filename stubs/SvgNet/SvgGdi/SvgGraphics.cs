// Stands in for SvgNet.SvgGdi.SvgGraphics of the SvgNet library: the graph's drawing calls made
// into SVG elements (line, rect, ellipse, text), written to a file on Dispose.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Xml;
using Quest.Graph2D;

namespace SvgNet.SvgGdi
{
	public class SvgGraphics : IGraphics
	{
		private const string SvgNamespace = "http://www.w3.org/2000/svg";

		private string _fileName;
		private XmlDocument _document = new XmlDocument();
		private XmlElement _root;
		// Text is measured as GDI+ would draw it on a bitmap.
		private Bitmap _measureBitmap = new Bitmap(1, 1);
		private Graphics _measure;
		private SmoothingModeConfiguration _configuration = new SmoothingModeConfiguration {
			SmoothingMode = SmoothingMode.Default, InterpolationMode = InterpolationMode.Default,
			TextRenderingHint = TextRenderingHint.SystemDefault };
		// The extent of everything drawn, which becomes the picture's size.
		private float _width, _height;
		// The arrowhead markers written so far, by id.
		private HashSet<string> _markers = new HashSet<string>();

		public SvgGraphics(string fileName)
		{
			_fileName = fileName;
			_root = _document.CreateElement("svg", SvgNamespace);
			_root.SetAttribute("version", "1.1");
			_document.AppendChild(_root);
			_measure = Graphics.FromImage(_measureBitmap);
		}

		/// <summary>
		/// SVG user units are the graph's units.
		/// </summary>
		public Matrix Transform
		{
			get { return new Matrix(); }
		}

		public SizeF MeasureString(string text, Font font)
		{
			return _measure.MeasureString(text, font);
		}

		private static string ToSvg(Color color)
		{
			return string.Format("#{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B);
		}

		/// <summary>
		/// An element with the given attribute name/value pairs (null values left out).
		/// </summary>
		private XmlElement Element(string name, params object[] attributes)
		{
			XmlElement element = _document.CreateElement(name, SvgNamespace);
			for (int i = 0; i < attributes.Length; i += 2)
				if (attributes[i + 1] != null)
					element.SetAttribute((string)attributes[i], Convert.ToString(attributes[i + 1], CultureInfo.InvariantCulture));
			return element;
		}

		/// <summary>
		/// Appends an element, growing the picture to reach right and bottom.
		/// </summary>
		private XmlElement Add(string name, float right, float bottom, params object[] attributes)
		{
			XmlElement element = Element(name, attributes);
			_root.AppendChild(element);
			_width = Math.Max(_width, right);
			_height = Math.Max(_height, bottom);
			return element;
		}

		private string ShapeRendering
		{
			get
			{
				switch (_configuration.SmoothingMode)
				{
					case SmoothingMode.AntiAlias:
					case SmoothingMode.HighQuality:
						return "geometricPrecision";
					case SmoothingMode.HighSpeed:
					case SmoothingMode.None:
						return "crispEdges";
				}
				return null;
			}
		}

		private string TextRendering
		{
			get
			{
				switch (_configuration.TextRenderingHint)
				{
					case TextRenderingHint.SingleBitPerPixel:
					case TextRenderingHint.SingleBitPerPixelGridFit:
						return "optimizeSpeed";
					case TextRenderingHint.AntiAlias:
					case TextRenderingHint.AntiAliasGridFit:
					case TextRenderingHint.ClearTypeGridFit:
						return "optimizeLegibility";
				}
				return null;
			}
		}

		private object[] Stroke(Pen pen, params object[] attributes)
		{
			object[] result = new object[attributes.Length + 10];
			attributes.CopyTo(result, 0);
			new object[] { "fill", "none", "stroke", ToSvg(pen.Color), "stroke-opacity", pen.Color.A / 255f,
				"stroke-width", pen.Width, "shape-rendering", ShapeRendering }.CopyTo(result, attributes.Length);
			return result;
		}

		/// <summary>
		/// A pen with an arrow at its end gets a triangle marker of its colour, written once.
		/// </summary>
		private string EndMarker(Pen pen)
		{
			if (pen.EndCap != LineCap.Custom && pen.EndCap != LineCap.ArrowAnchor)
				return null;
			string id = "arrow" + ToSvg(pen.Color).Substring(1);
			if (_markers.Add(id))
			{
				XmlElement marker = Element("marker", "id", id, "viewBox", "0 0 10 10", "refX", 10, "refY", 5,
					"markerWidth", 7, "markerHeight", 7, "orient", "auto");
				marker.AppendChild(Element("path", "d", "M0,0 L10,5 L0,10 z", "fill", ToSvg(pen.Color)));
				_root.PrependChild(marker);
			}
			return "url(#" + id + ")";
		}

		public void DrawLine(Pen pen, int x1, int y1, int x2, int y2)
		{
			Add("line", Math.Max(x1, x2), Math.Max(y1, y2), Stroke(pen, "x1", x1, "y1", y1, "x2", x2, "y2", y2, "marker-end", EndMarker(pen)));
		}

		public void DrawRectangle(Pen pen, int x, int y, int width, int height)
		{
			Add("rect", x + width, y + height, Stroke(pen, "x", x, "y", y, "width", width, "height", height));
		}

		public void DrawEllipse(Pen pen, int x, int y, int width, int height)
		{
			Add("ellipse", x + width, y + height, Stroke(pen, "cx", x + width / 2f, "cy", y + height / 2f, "rx", width / 2f, "ry", height / 2f));
		}

		public void FillRectangle(Brush brush, RectangleF rect)
		{
			// Only a SolidBrush is accepted here and in DrawString; any other brush fails this
			// cast with InvalidCastException, whereas SvgNet's own SvgGraphics also writes
			// gradient and hatch brushes.
			Color color = ((SolidBrush)brush).Color;
			Add("rect", rect.Right, rect.Bottom, "x", rect.X, "y", rect.Y, "width", rect.Width, "height", rect.Height,
				"fill", ToSvg(color), "fill-opacity", color.A / 255f, "shape-rendering", ShapeRendering);
		}

		public void FillRectangle(Brush brush, Rectangle rect)
		{
			FillRectangle(brush, (RectangleF)rect);
		}

		/// <summary>
		/// The text is placed in the rectangle by the format's Alignment and LineAlignment.
		/// </summary>
		public void DrawString(string text, Font font, Brush brush, RectangleF layoutRectangle, StringFormat format)
		{
			Color color = ((SolidBrush)brush).Color;
			int across = (int)format.Alignment;
			int down = (int)format.LineAlignment;
			Add("text", layoutRectangle.Right, layoutRectangle.Bottom,
				"x", layoutRectangle.X + layoutRectangle.Width * across / 2,
				"y", layoutRectangle.Y + layoutRectangle.Height * down / 2,
				"text-anchor", new[] { "start", "middle", "end" }[across],
				"dominant-baseline", new[] { "text-before-edge", "central", "text-after-edge" }[down],
				"font-family", font.FontFamily.Name,
				"font-size", font.SizeInPoints.ToString(CultureInfo.InvariantCulture) + "pt",
				"fill", ToSvg(color), "fill-opacity", color.A / 255f, "text-rendering", TextRendering).InnerText = text;
		}

		public SmoothingModeConfiguration SetSmoothingMode(SmoothingModeConfiguration configuration)
		{
			SmoothingModeConfiguration previous = new SmoothingModeConfiguration();
			if (configuration.SmoothingMode.HasValue)
			{
				previous.SmoothingMode = _configuration.SmoothingMode;
				_configuration.SmoothingMode = configuration.SmoothingMode;
			}
			if (configuration.InterpolationMode.HasValue)
			{
				previous.InterpolationMode = _configuration.InterpolationMode;
				_configuration.InterpolationMode = configuration.InterpolationMode;
			}
			if (configuration.TextRenderingHint.HasValue)
			{
				previous.TextRenderingHint = _configuration.TextRenderingHint;
				_configuration.TextRenderingHint = configuration.TextRenderingHint;
			}
			return previous;
		}

		/// <summary>
		/// Writes the file.
		/// </summary>
		public void Dispose()
		{
			_root.SetAttribute("width", Math.Ceiling(_width).ToString(CultureInfo.InvariantCulture));
			_root.SetAttribute("height", Math.Ceiling(_height).ToString(CultureInfo.InvariantCulture));
			_document.Save(_fileName);
			_measure.Dispose();
			_measureBitmap.Dispose();
		}
	}
}

/*
 * Groups optional GDI+ smoothing, interpolation and text-rendering modes, each nullable so it can
 * stay unset.
 */
using System.Drawing.Text;

namespace Quest.Graph2D
{
	public class SmoothingModeConfiguration
	{
		public System.Drawing.Drawing2D.SmoothingMode? SmoothingMode;
		public System.Drawing.Drawing2D.InterpolationMode? InterpolationMode;
		public System.Drawing.Text.TextRenderingHint? TextRenderingHint;
	}
}

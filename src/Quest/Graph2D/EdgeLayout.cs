/*
 * Holds the pen, font and brushes used to draw an edge and its label, and derives the arrow
 * settings from the pen's caps. Both constructors use the Windows Forms default font one unit
 * smaller, a white label background and grey text. The colour-taking constructor changes only the
 * line colour.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Quest.Graph2D
{
	public class EdgeLayout : ICloneable
	{
		public Pen LineStyle = null;

		public Font Font = null;
		public Brush TextStyle = null;
		public Brush BackgroundStyle = null;

		private ArrowStyle _fromArrowStyle;
		/// <summary>
		/// A stored None reads as Custom when the pen has an arrow-like start cap.
		/// </summary>
		public ArrowStyle FromArrowStyle {
			get {
				ArrowStyle a = _fromArrowStyle;
				if (a == ArrowStyle.None && UseFromArrow)
					return ArrowStyle.Custom;
				return a;
			}
			set {
				_fromArrowStyle = value;
			}
		}

		private ArrowStyle _toArrowStyle;
		public ArrowStyle ToArrowStyle {
			get {
				ArrowStyle a = _toArrowStyle;
				if (a == ArrowStyle.None && UseToArrow)
					return ArrowStyle.Custom;
				return a;
			}
			set {
				_toArrowStyle = value;
			}
		}

		/// <summary>
		/// Flat and NoAnchor count as no arrow; every other cap counts as one.
		/// </summary>
		private static bool UseArrow(LineCap arrow)
		{
			if (arrow == LineCap.Flat || arrow == LineCap.NoAnchor)
				return false;
			return true;
		}

		/// <summary>
		/// False if LineStyle is null, as then no line and no cap is drawn; otherwise the start cap
		/// is read from the pen.
		/// </summary>
		public bool UseFromArrow {
			get {
				return LineStyle != null && UseArrow(LineStyle.StartCap);
			}
		}

		public bool UseToArrow {
			get {
				return LineStyle != null && UseArrow(LineStyle.EndCap);
			}
		}

		/// <summary>
		/// An empty colour leaves the matching pen or brush null. A zero shift clones the font; any
		/// other shift builds a new font with its size moved by that amount.
		/// </summary>
		private void Setup(Color lineColor, Font aFont, float fontSizeShift, Color backgroundColor, Color textColor)
		{
			if (aFont != null)
			{
				if (fontSizeShift == 0)
					Font = (Font)aFont.Clone();
				else
					Font = new Font(aFont.Name, aFont.Size + fontSizeShift, aFont.Style, aFont.Unit);
			}

			if (lineColor != Color.Empty)
				LineStyle = new Pen(lineColor);

			if (backgroundColor != Color.Empty)
				BackgroundStyle = new SolidBrush(backgroundColor);

			if (textColor != Color.Empty)
				TextStyle = new SolidBrush(textColor);
		}

		public EdgeLayout(Color lineColor)
		{
			Setup(lineColor, System.Windows.Forms.Control.DefaultFont, -1, Color.White, Color.FromArgb(128, 128, 128));
		}

		public EdgeLayout()
		{
			Setup(Color.Black, System.Windows.Forms.Control.DefaultFont, -1, Color.White, Color.FromArgb(128, 128, 128));
		}

		#region ICloneable Members

		/// <summary>
		/// The initializer replaces the pen, font and brushes the constructor built with this
		/// layout's references, so both layouts share those objects. Arrow styles are copied
		/// through their getters, so a None backed by an arrow cap is stored as Custom.
		/// </summary>
		public object Clone()
		{
			return new EdgeLayout
			{
				LineStyle = this.LineStyle,
				Font = this.Font,
				TextStyle = this.TextStyle,
				BackgroundStyle = this.BackgroundStyle,
				FromArrowStyle = this.FromArrowStyle,
				ToArrowStyle = this.ToArrowStyle
			};
		}
		#endregion
	}
}

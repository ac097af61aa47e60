using System;
using System.Collections;
using SvgGdi = SvgNet.SvgGdi;
using System.Drawing;
using System.Collections.Generic;

namespace Quest.Graph2D
{
	/// <summary>
	/// <para>
	/// Describes the visual appearance of the visual representation of one node.
	/// </para>
	/// <para>
	/// Sub types may provide other possibilities to paint an element, for instance
	/// using ports.
	/// </para>
	/// </summary>
    public class NodeLayout : ICloneable
    {
        /// <summary>
        /// Clones the current <see cref="Quest.Graph2D.NodeLayout"/> object's value by member wise copy.
        /// </summary>
        /// <returns>
        /// A copy of the current <see cref="Quest.Graph2D.NodeLayout"/> object.
        /// </returns>
        public object Clone()
        {
            return new NodeLayout()
            {
                Font = this.Font,
                TextStyle = this.TextStyle,
                BackgroundStyle = this.BackgroundStyle,
                BorderStyle = this.BorderStyle,
                GroupSeparatorColor = this.GroupSeparatorColor,
                TextWrapping = this.TextWrapping,
            };
        }

        /// <summary>
        /// For internal use only. Since NodeLayout is a class not a struct,
        /// users must not modify the instance variables Font and Content directly.
        /// </summary>
        public Font Font;

        /// <summary>
        /// For internal use only. Since NodeLayout is a class not a struct,
        /// users must not modify the instance variables Font and Content directly.
        /// </summary>
        public Brush TextStyle;

        /// <summary>
        /// For internal use only. Since NodeLayout is a class not a struct,
        /// users must not modify the instance variables Font and Content directly.
        /// </summary>
        public Brush BackgroundStyle;

        /// <summary>
        /// For internal use only. Since NodeLayout is a class not a struct,
        /// users must not modify the instance variables Font and Content directly.
        /// </summary>
        public Pen BorderStyle;

        /// <summary>
        /// For internal use only. Since NodeLayout is a class not a struct,
        /// users must not modify the instance variables Font and Content directly.
        /// </summary>
        public Color GroupSeparatorColor;

        /// <summary>
        /// Determines how a text that does not fit into the size of the node will
        /// be fit to bounds, in a vertical manner. Currently, vertical cliping is not
        /// available. Thus text that overflows the bottom border of the node, will be seen.
        /// </summary>
        public TextWrapping TextWrapping;

        public void SetBackgroundColor(Color backgroundColor)
        {
            if (backgroundColor == Color.Empty)
            {
                this.BackgroundStyle = null;
            }
            else
            {
                this.BackgroundStyle = new SolidBrush(backgroundColor);
            }
        }
        public void SetBorderColor(Color borderColor)
        {
            if (borderColor == Color.Empty)
            {
                this.BorderStyle = null;
            }
            else
            {
                this.BorderStyle = new Pen(borderColor);
            }
        }
        public void SetTextColor(Color textColor)
        {
            if (textColor == Color.Empty)
            {
                this.TextStyle = null;
            }
            else
            {
                this.TextStyle = new SolidBrush(textColor);
            }
        }
        private void Setup(Color backgroundColor, Color borderColor, System.Drawing.Font aFont, Color textColor)
        {
            if (aFont != null)
            {
                // The font is cloned so disposing the caller's font does not affect this layout.
                this.Font = (Font)aFont.Clone();
            }
            SetBackgroundColor(backgroundColor);
            SetTextColor(textColor);
            SetBorderColor(borderColor);
            // The separator colour is the background darkened to 75%, e.g. RGB(200,100,40) gives
            // RGB(150,75,30); with no background white is used, giving RGB(191,191,191).
            Color gsc = backgroundColor;
            if (backgroundColor == Color.Empty)
            {
                gsc = Color.White;
            }
			Double darkenFactor = 0.75;
            GroupSeparatorColor = Color.FromArgb(Convert.ToInt32(gsc.R * darkenFactor),
                Convert.ToInt32(gsc.G * darkenFactor),
                Convert.ToInt32(gsc.B * darkenFactor));
        }

        /// <summary>
        /// Starts a new instance of <see cref="NodeLayout"/> of a specific style.
        /// </summary>
        /// <param name="backgroundColor">
        /// Node background color or <code>Color.Empty</code> for no background.
        /// </param>
        /// <param name="borderColor">
        /// Node border color or <code>Color.Empty</code> for no border.
        /// </param>
        /// <param name="aFont">
        /// System.Drawing.Font used to print node label.
        /// </param>
        public NodeLayout(Color backgroundColor, Color borderColor, Font aFont, Color textColor)
        {
            Setup(backgroundColor, borderColor, aFont, textColor);
        }
        public NodeLayout(Color backgroundColor, Color borderColor, Color textColor) : this(backgroundColor, borderColor, System.Windows.Forms.Control.DefaultFont, textColor) {}

        /// <summary>
        /// Starts a new instance of <see cref="NodeLayout"/>.
        /// </summary>
        public NodeLayout()
        {
            Setup(Color.White, Color.Black, System.Windows.Forms.Control.DefaultFont, Color.Black);
        }
    }

	/// <summary>
	/// <para>
	/// node is a graph element that visually represents a node in a <see cref="Quest.Graph2D.Graph"/>.
	/// </para>
	/// </summary>
	public class Node : IGraphElement
	{
        #region Nodelabel group handling
        public static char LabelGroupPrefix = '+';
        private class CachedLabelLinesMetrics
        {
            public Font Font;
            public SizeF Size;
            public TextWrapping TextWrapping;
        }
        private LabelLines<bool> _labelLines;
        private CachedLabelLinesMetrics _labelLinesMetrics;
        protected int LabelHeight;
        private bool _isLabelLinesEmpty;
        private void BeginLabelLinesUpdate()
        {
            _labelLines = new LabelLines<bool>();
            _isLabelLinesEmpty = true;
        }
        private void EndLabelLinesUpdate()
        {
        }
        private void AddLabelLine(string line, bool tag)
        {
            // Empty lines are dropped and do not count as the first line for the group rule.
            if (String.IsNullOrEmpty(line))
            {
                return;
            }
            if (tag)
            {
                // The first line kept can never start a group, so no separator is drawn along the
                // top border.
                if (_isLabelLinesEmpty)
                {
                    tag = false;
                }
            }
            _isLabelLinesEmpty = false;
            _labelLines.Add(line, tag);
        }
        public String Label
        {
            get { return pLabel; }
            set
            {
                pLabel = value ?? "";
                if (pLabel == "")
                {
                    _labelLines = LabelLines<bool>.Empty;
                }
                else
                {
                    BeginLabelLinesUpdate();
                    foreach (String line in Quest.Graph2D.GraphTools.SplitLabel(pLabel))
                    {
                        string text = line.Trim();
                        // A line starting with '+' after trimming begins a new group; the prefix
                        // itself is not shown.
                        if (text.Length > 0 && text[0] == LabelGroupPrefix)
                        {
                            AddLabelLine(text.Remove(0, 1), true);
                        }
                        else
                        {
                            AddLabelLine(text, false);
                        }
                    }
                    EndLabelLinesUpdate();
                }
                // Any label change drops the cached size so the next Calibrate measures again.
                _labelLinesMetrics = null;
            }
        }
        public int GetLabelLineCount()
        {
            return _labelLines.Count;
        }
        public String GetLabelLine(int index)
        {
            return _labelLines.GetLine(index);
        }
        public IEnumerable<String> GetLabelLines()
        {
            List<String> lines = new List<String>();
            for (int i = 0; i < _labelLines.Count; ++i)
            {
                lines.Add(_labelLines.GetLine(i));
            }
            return lines;
        }
        public bool GetIsLabelGroupStart(int index)
        {
            return _labelLines.GetTag(index);
        }
        #endregion

        /// <summary>
        /// node is uniquillely identifiable in a graph.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Use ID when external objects require to uniqillely
        /// identify a node. The Index value is used to
        /// identify a node in the nodes by index array
        /// maintained in a graph along with edges that
        /// use Index to store reference to nodes.
        /// </para>
        /// <para>
        /// ID:s may be less flexible to modify and  
        /// more flexible to refer to. Graph may be rearranged
        /// regardless of ID references.
        /// </para>
        /// </remarks>
        /// <seealso cref="Quest.Graph2D.Graph.Nodes"/>
        /// <seealso cref="Index"/>
        public virtual string ID
        {
            get
            {
                return "";
            }
        }

        /// <summary>
        /// Position of node in graph original coordinate system.
        /// </summary>
		public Point Position = new Point(0, 0);
        /// <summary>
        /// Size of node in graph original coordinate system.
        /// </summary>
		public Size Size = new Size(0, 0);
        public NodeLayout Layout;

        /// <summary>
        /// Indicates whether a node is selected or not.
        /// </summary>
        /// <seealso cref="Quest.Graph2D.Gui.ViewConnector.SelectedNodes"/>
		public bool Selected;
        /// <summary>
        /// Control whether nodes position may be changed when graph is rearranged. Auto arrange don't move
        /// node if pinned.
        /// </summary>
		public bool Pin;

		/// <summary>
		/// Label of node.
		/// </summary>
		private string pLabel = "";

        /// <summary>
        /// Node index in Graph.Nodes[].
        /// </summary>
        public int Index = NodeCollection.NullIndex;

        public PointF Momentum = new PointF(0, 0);

        /// <summary>
        /// For internal use.
        /// </summary>
        internal bool Mark;

        public Node()
            :
            base()
        {
            _labelLines = LabelLines<bool>.Empty;
        }

        private void MeasureLines(IGraphics canvas, float minWidth, out SizeF size)
        {
            var w = minWidth;
            float h = 0;
            for (int i = 0; i < GetLabelLineCount(); ++i)
            {
                var line = GetLabelLine(i);
                SizeF textSize = canvas.MeasureString(line, Layout.Font);
                // Each line takes the height of "M" rather than its own measured height, so every
                // row has the same pitch as in PaintTo.
                h += LabelHeight;
                if (w < textSize.Width)
                {
                    w = textSize.Width;
                }
            }
            size = new SizeF(w, h);
        }

        /// <summary>
        /// Gets the size element should be drawn in <paramref name="canvas"/>.
        /// </summary>
        /// <param name="canvas">The graphic surface to draw the element to.</param>
        public virtual void Calibrate(IGraphics canvas)
        {
            SizeF fontDims;
            if (Layout == null)
            {
                fontDims = new SizeF();
            }
            else
            {
                fontDims = canvas.MeasureString("M", Layout.Font);
                LabelHeight = (int)fontDims.Height;
                if (Label != "")
                {
                    SizeF size;
                    // The cached size is reused only while the font and wrapping mode are
                    // unchanged; a new label already cleared the cache.
                    if (_labelLinesMetrics != null
                        && _labelLinesMetrics.TextWrapping == Layout.TextWrapping
                        && Layout.Font.Equals(_labelLinesMetrics.Font))
                    {
                        size = _labelLinesMetrics.Size;
                    }
                    else
                    {
                        // Earlier wrapping is undone so measuring starts from the unwrapped lines.
                        _labelLines.ResetRawLineDisplayValues();
                        MeasureLines(canvas, fontDims.Width, out size);
                        switch (Layout.TextWrapping)
                        {
                            case TextWrapping.Auto:
                                float ratio = NiceWidthToHeightTextWrappingRatio;
                                var wantedSize = size;
                                for (int pass = 1; pass <= 3; ++pass)
                                {
                                    var wrapped =
                                        GraphTools.WordWrap(_labelLines,
                                                System.Globalization.CultureInfo.CurrentUICulture,
                                                Layout.Font,
                                                Math.Min(MaxTextWidthInCharacters * fontDims.Width,
                                                         (float)Math.Sqrt(ratio * wantedSize.Width * wantedSize.Height))
                                        );
                                    // If the first pass wraps nothing the measured size already
                                    // fits and is kept.
                                    if (!wrapped && pass == 1)
                                    {
                                        break;
                                    }
                                    MeasureLines(canvas, fontDims.Width, out size);
                                    if (pass == 3)
                                    {
                                        break;
                                    }
                                    // Each pass aims halfway between the previous target and the
                                    // measured result, and there are at most three passes.
                                    wantedSize.Width = (wantedSize.Width + size.Width) / 2F;
                                    wantedSize.Height = (wantedSize.Height + size.Height) / 2F;
                                }
                                break;
                            case TextWrapping.NoWrap:
                                break;
                            default:
                                throw new NotSupportedException();
                        }
                        _labelLinesMetrics = new CachedLabelLinesMetrics()
                        {
                            Font = Layout.Font,
                            TextWrapping = Layout.TextWrapping,
                            Size = size,
                        };
                    }
                    // Adds a margin of 4 in width and 2 in height around the text.
                    Size = new Size((int)(size.Width + 4), (int)(size.Height + 2));
                }
                else
                {
                    // An unlabeled node is a square, 75% of the smaller of the padded "M" width
                    // and height.
                    const float squareScale = 0.75F;
                    float min = Math.Min((fontDims.Width + 4F) * squareScale,
                        (fontDims.Height + 2F) * squareScale);
                    Size = new Size((int)min, (int)min);
                }
            }
        }

        /// <summary>
        /// Top left corner of node is directly accessible in
        /// paintinng loop.
        /// </summary>
        public Rectangle Bounds
        {
            get
            {
                // Position is the centre of the node; with odd sizes integer division puts the
                // extra pixel on the right and bottom.
                return new Rectangle(Position.X - Size.Width / 2,
                    Position.Y - Size.Height / 2,
                    Size.Width, Size.Height);
            }
        }

        public object HitTest(int aX, int anY)
        {
            object result;
            result = null;
            if (Bounds.Contains(aX, anY))
            {
                result = this;
            }
            return result;
        }

        public static Point BoundaryHit(Rectangle bounds, int directionX, int directionY)
        {
            Point position = new Point(bounds.Left + bounds.Width / 2,
                bounds.Top + bounds.Height / 2);
            // A zero direction would never leave the rectangle, so it is rejected.
            if (directionX == 0 && directionY == 0)
            {
                throw new ArgumentOutOfRangeException();
            }
            Point lookAt = new Point(position.X + directionX, position.Y + directionY);
            // Steps outward from the centre until the point lies outside, then intersects that
            // segment with the border.
            while (bounds.Contains(lookAt))
            {
                lookAt.X += directionX;
                lookAt.Y += directionY;
            }
            return BoundaryHit(bounds, lookAt);
        }
        public Point BoundaryHit(int directionX, int directionY)
        {
            return BoundaryHit(Bounds, directionX, directionY);
        }
        public static Point BoundaryHit(Rectangle bounds, Point lookAt)
        {
            Point position = new Point(bounds.Left + bounds.Width / 2,
                bounds.Top + bounds.Height / 2);
            double deltaX = lookAt.X - position.X;
            double deltaY = (lookAt.Y - position.Y);
            // The left and right edges are tried before top and bottom; a segment that meets no
            // edge returns the centre.
            if (deltaX != 0.0)
            {
                double leftFactor = (bounds.Left - position.X) / deltaX;
                if (leftFactor >= 0.0 && leftFactor <= 1.0)
                {
                    int testHit = (int)(position.Y + leftFactor * deltaY);
                    if (testHit >= bounds.Top && testHit <= bounds.Bottom)
                    {
                        return new Point(bounds.Left, testHit);
                    }
                }
                double rightFactor = (bounds.Right - position.X) / deltaX;
                if (rightFactor >= 0.0 && rightFactor <= 1.0)
                {
                    int testHit = (int)(position.Y + rightFactor * deltaY);
                    if (testHit >= bounds.Top && testHit <= bounds.Bottom)
                    {
                        return new Point(bounds.Right, testHit);
                    }
                }
            }
            if (deltaY != 0.0)
            {
                double topFactor = (bounds.Top - position.Y) / deltaY;
                if (topFactor >= 0.0 && topFactor <= 1.0)
                {
                    int testHit = (int)(position.X + topFactor * deltaX);
                    if (testHit >= bounds.Left && testHit <= bounds.Right)
                    {
                        return new Point(testHit, bounds.Top);
                    }
                }
                double bottomFactor = (bounds.Bottom - position.Y) / deltaY;
                if (bottomFactor >= 0.0 && bottomFactor <= 1.0)
                {
                    int testHit = (int)(position.X + bottomFactor * deltaX);
                    if (testHit >= bounds.Left && testHit <= bounds.Right)
                    {
                        return new Point(testHit, bounds.Bottom);
                    }
                }
            }
            return position;
        }
        public Point BoundaryHit(Point lookAt)
        {
            return BoundaryHit(Bounds, lookAt);
        }

		#region IGraphElement Members

        /// <summary>
        /// Paints node.
        /// </summary>
        /// <param name="canvas">
        /// Graphics for painting.
        /// </param>
        /// <param name="mode">
        /// Determines several aspest of painting, such as drawing selection and layout hints.
        /// </param>
		public virtual void PaintTo(Quest.Graph2D.IGraphics canvas, GraphDrawingMode mode, INodeList ownedSelectedNodes)
		{
			// Selected nodes absent from the owned selection are painted in the not-owned
			// highlight colours.
			var isOwnedSelection = ownedSelectedNodes != null && Selected && ownedSelectedNodes.Contains(this);
			if (Layout != null)
			{
				Rectangle r = Bounds;
				NodeLayout layout;
				if (mode.DrawSelection && Selected)
				{
					if (isOwnedSelection)
					{
						layout = new NodeLayout(Graph.HighlightBackColor, Graph.HighlightBorderColor, Graph.HighlightForeColor);
					}
					else
					{
						layout = new NodeLayout(Graph.NotOwnedHighlightBackColor, Graph.NotOwnedHighlightBorderColor, Graph.NotOwnedHighlightForeColor);
					}
				}
				else
				{
					layout = Layout;
				}
				if (layout.BackgroundStyle != null)
				{
					canvas.FillRectangle(layout.BackgroundStyle, r);
				}
				// Text is skipped when a line would be under 5 pixels high on the canvas.
				if (Label != "" && layout.Font != null && layout.TextStyle != null && GraphElement.PixelSize(canvas, this.LabelHeight) >= 5)
				{
					StringFormat stringFormat = new StringFormat();
					stringFormat.Alignment = StringAlignment.Center;
					stringFormat.LineAlignment = StringAlignment.Center;
                    stringFormat.FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.NoClip;
					int lineTop = r.Top + 1;
					for (int lineIndex = 0; lineIndex < GetLabelLineCount(); ++lineIndex)
					{
						canvas.DrawString(GetLabelLine(lineIndex), layout.Font, layout.TextStyle,
                            new RectangleF(r.Left, lineTop, r.Width, LabelHeight),
                            stringFormat);
                        if (GetIsLabelGroupStart(lineIndex))
                        {
                            // Separators use the node's own Layout, not the highlight layout, so
                            // they keep the normal border style when selected.
                            if (Layout.GroupSeparatorColor != Color.Empty && Layout.BorderStyle != null)
                            {
                                // The border pen is cloned so changing its colour does not alter
                                // the shared layout pen.
                                System.Drawing.Pen separatorPen = (System.Drawing.Pen)Layout.BorderStyle.Clone();
                                separatorPen.Color = Layout.GroupSeparatorColor;
                                canvas.DrawLine(separatorPen, r.Left, lineTop, r.Right, lineTop);
                                separatorPen.Dispose();
                            }
                        }
                        lineTop += LabelHeight;
					}
					stringFormat.Dispose();
				}
				if (layout.BorderStyle != null)
				{
					canvas.DrawRectangle(layout.BorderStyle, r.Left, r.Top, r.Width, r.Height);
				}
				if (mode.DrawLayoutHints)
				{
					if (Pin)
					{
						int dim = 2;
						Pen p = new Pen(mode.DrawSelection && Selected ? Graph.HighlightForeColor : Color.Black);
						// The pin marker is a 4x4 circle inset two pixels from the top-right
						// corner.
						canvas.DrawEllipse(p, r.Right -1 - 2 * dim - 1, r.Top + 1 + 1, 2 * dim, 2 * dim);
						p.Dispose();
					}
				}
				if (layout != Layout)
				{
					// The highlight layout was made for this paint alone.
					layout.Font?.Dispose();
					layout.TextStyle?.Dispose();
					layout.BackgroundStyle?.Dispose();
					layout.BorderStyle?.Dispose();
				}
			}
		}

        public static bool Contains(string text, string filterExpression)
        {
            // Matching ignores case by upper-casing both sides; a null text never matches, but a
            // null filter throws.
            return (text != null) && (text.ToUpper().IndexOf(filterExpression.ToUpper()) >= 0);
        }

        public virtual bool Contains(string filterExpression)
        {
            return Node.Contains(Label, filterExpression);
        }

		#endregion

		private const int HorizontalBorder = 2;
		private const int VerticalBorder = 1;
		private const float NiceWidthToHeightTextWrappingRatio = 6.0f;
		private const int MaxTextWidthInCharacters = 100;
	}
}

/*
 * Draws one graph edge as a line between its two nodes, with an optional multi-line label, and
 * arranges edges that join the same pair of nodes into a fan group. The group master takes
 * FanPosition 0 and a label combined from every member. The other members hide their label and
 * draw along the master's endpoints. Calibrate measures the line height and caches the label
 * rectangle relative to From's position, which Bounds later shifts back to From's current place;
 * until Calibrate runs, LabelHeight stays 0 and Bounds holds no label.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using SvgNet.SvgGdi;

namespace Quest.Graph2D
{
	public class FanPosition
	{
		public int Count;
		public int Index;
		internal Edge GroupMaster;

		/// <summary>
		/// Shared fallback that Fan returns for edges outside any group: position 0 of 1, with no
		/// master.
		/// </summary>
		public static FanPosition Default = new FanPosition {Index = 0, Count = 1};
	}

	public class Edge : IGraphElement
	{
		private const int LabelBorder = 6;

		#region data
		public Node From;
		public Node To;
		public string Key;

		public EdgeLayout Layout;
		public EdgeSiblingMode SiblingMode;

		protected int LabelHeight = 0;

		private Rectangle _fromRelativeLabelBounds;

		private string _visibleLabel = "";
		private string _label = "";

		private FanPosition _fanPosition;
		#endregion

		internal bool Mark;		

		public string Label
		{
			get
			{
				return _label;
			}

			// Null is stored as an empty string. The visible label is reset too, which overwrites
			// any combined group label until grouping runs again.
			set
			{
				_visibleLabel = value == null ? "" : value;
				_label = _visibleLabel;
			}
		}

		public FanPosition Fan
		{
			get { return _fanPosition != null ? _fanPosition : FanPosition.Default; }
			internal set { _fanPosition = value; }
		}

		private Edge GetGroupMaster()
		{
			return _fanPosition != null ? _fanPosition.GroupMaster : null;
		}

		/// <summary>
		/// Null siblings undo grouping: the edge shows its own label again and falls back to the
		/// default fan. Otherwise the master takes index 0 and the siblings take 1, 2 and so on in
		/// enumeration order, all with the same count. For master "b" and siblings "a" and "", the
		/// count is 3 and the visible label shows "a" then "b" on two lines.
		/// </summary>
		internal void SetAsGroupMaster(IEdgeList siblings)
		{
			if (siblings == null)
			{
				_visibleLabel = _label;
				_fanPosition = null;
				return;
			}

			int count = siblings.Count + 1;
			int index = 0;
			Fan = new FanPosition {Index = index, Count = count, GroupMaster = this};
			
			var labels = new System.Collections.ArrayList();
			labels.Add(_label);
			foreach (Edge edge in siblings)
			{
				index++;
				edge.Fan = new FanPosition { Index = index, Count = count, GroupMaster = this };
				string s = edge._label;
				if (!String.IsNullOrEmpty(s))
					labels.Add(s);
			}

			labels.Sort();
			_visibleLabel = "";
			foreach (string s in labels)
			{
				if (_visibleLabel != "")
					_visibleLabel += "\n";
				_visibleLabel += s;
			}
		}

		internal void SetAsGroupSlave()
		{
			_visibleLabel = "";
		}

		/// <summary>
		/// Box spanning both node positions, merged with the cached label rectangle once it is
		/// moved from From-relative back to absolute coordinates.
		/// </summary>
		public System.Drawing.Rectangle Bounds
		{
			get
			{
				int x0 = From.Position.X;
				int y0 = From.Position.Y;
				int x1 = To.Position.X;
				int y1 = To.Position.Y;
				int left;
				int top;
				int right;
				int bottom;
				if (x0 < x1)
				{
					left = x0;
					right = x1;
				}
				else
				{
					left = x1;
					right = x0;
				}
				if (y0 < y1)
				{
					top = y0;
					bottom = y1;
				}
				else
				{
					top = y1;
					bottom = y0;
				}

				Rectangle labelBounds;
				if (_fromRelativeLabelBounds.IsEmpty)
					labelBounds = Rectangle.Empty;
				else
				{
					labelBounds = _fromRelativeLabelBounds;
					labelBounds.Offset(From.Position.X, From.Position.Y);
				}
				return GraphicsTools.EmptySafeUnion(labelBounds, new Rectangle(left, top, right - left, bottom - top));
			}
		}

		public object HitTest(int aX, int anY)
		{
			return null;
		}

		/// <summary>
		/// LabelHeight is one line's height, measured from the letter M. PaintTo uses it for every
		/// label line and to decide whether the label is large enough to draw.
		/// </summary>
		public virtual void Calibrate(IGraphics canvas)
		{
			if (Layout == null || Layout.Font == null)
			{
				LabelHeight = 0;
				_fromRelativeLabelBounds = Rectangle.Empty;
				return;
			}
			LabelHeight = (int)canvas.MeasureString("M", Layout.Font).Height;
			_fromRelativeLabelBounds = CalcLabelBounds(canvas);
			if (!_fromRelativeLabelBounds.IsEmpty)
				_fromRelativeLabelBounds.Offset(-From.Position.X, -From.Position.Y);
		}

		/// <summary>
		/// Uses the same placement as PaintTo, but always from this edge's own endpoints.
		/// Overlapping node boxes, or an edge with nothing to label, give an empty rectangle.
		/// </summary>
		protected virtual Rectangle CalcLabelBounds(IGraphics canvas)
		{
			if (Layout != null && From != null && To != null && Layout.LineStyle != null && !From.Bounds.IntersectsWith(To.Bounds))
			{
				bool drawLabel = Layout.Font != null && Layout.TextStyle != null && _visibleLabel != "";
				if (!drawLabel)
					return Rectangle.Empty;

				Point fanPos0 = From.BoundaryHit(To.Position);
				Point fanPos1 = To.BoundaryHit(From.Position);

				string[] labelParts = GraphTools.SplitLabel(_visibleLabel);
				SizeF labelSize = canvas.MeasureString(_visibleLabel, Layout.Font);
				int labelPartHeight = (int)canvas.MeasureString("M", Layout.Font).Height;
				labelSize.Height = labelPartHeight * labelParts.Length;

				labelSize.Width += LabelBorder;
				labelSize.Height += LabelBorder;

				PointF fanPos = new PointF(fanPos0.X, fanPos0.Y);

				PointF direction = new PointF();
				direction.X = fanPos1.X - fanPos0.X;
				direction.Y = fanPos1.Y - fanPos0.Y;
				float space = float.NaN;

				if (direction.X != 0)
				{
					// space is the smallest fraction of the edge vector that carries the label's
					// half width or half height past the start point. For example, a 40 by 20 box
					// with direction (100, 0) gives space 0.2. That moves the centre 20 pixels
					// along the edge, so the label's near edge touches From's boundary point.
					float s = Math.Abs(labelSize.Width / 2 / direction.X);
					if (float.IsNaN(space) || space > s)
						space = s;
				}

				if (direction.Y != 0)
				{
					float s = Math.Abs(labelSize.Height / 2 / direction.Y);
					if (float.IsNaN(space) || space > s)
						space = s;
				}

				if (!Single.IsNaN(space))
				{
					fanPos.X += space * direction.X;
					fanPos.Y += space * direction.Y;
				}

				// Drops the placement border and adds 2 pixels, so a label measured 34 pixels wide
				// ends up 36 wide.
				labelSize.Width += -LabelBorder + 2;
				labelSize.Height += -LabelBorder + 2;
				return Rectangle.Round(new RectangleF(fanPos.X - labelSize.Width / 2, fanPos.Y - labelSize.Height / 2, labelSize.Width, labelSize.Height));
			}
			return Rectangle.Empty;
		}

		public virtual void PaintTo(IGraphics canvas, GraphDrawingMode mode)
		{
			if (Layout != null && From != null && To != null && Layout.LineStyle != null && !From.Bounds.IntersectsWith(To.Bounds))
			{
				Pen linePen = Layout.LineStyle;
				if (mode.DrawSelection)
				{
					if (From.Selected || To.Selected)
					{
						// The pen is cloned so the shared layout pen keeps its colour, and only
						// that clone is disposed after drawing.
						linePen = (Pen)Layout.LineStyle.Clone();
						linePen.Color = Graph.HighlightBackColor;
						linePen.Width = Graph.HighlightPenWidth;
					}
				}
				bool drawLabel = Layout.Font != null && Layout.TextStyle != null && _visibleLabel != "";

				// Labels are skipped when GraphElement.PixelSize reports one line below 5.
				bool allowDrawLabel = GraphElement.PixelSize(canvas, LabelHeight) >= 5;
				if (!allowDrawLabel)
					drawLabel = false;

				Edge master = this.GetGroupMaster();

				Point fanPos0, fanPos1;
				// All group members use the master's boundary points, so the fan draws as one
				// line.
				if (master != null)
				{
					fanPos0 = master.From.BoundaryHit(master.To.Position);
					fanPos1 = master.To.BoundaryHit(master.From.Position);
				}
				else if (!Layout.UseFromArrow && !Layout.UseToArrow && !drawLabel)
				{
					// With no arrows and no label, the line runs between the node positions
					// instead of the boundary hits.
					fanPos0 = From.Position;
					fanPos1 = To.Position;
				}
				else
				{
					fanPos0 = From.BoundaryHit(To.Position);
					fanPos1 = To.BoundaryHit(From.Position);
				}

				canvas.DrawLine(linePen, fanPos0.X, fanPos0.Y, fanPos1.X, fanPos1.Y);
				if (linePen != Layout.LineStyle)
					linePen.Dispose();

				if (drawLabel)
				{
					string[] labelParts = GraphTools.SplitLabel(_visibleLabel);
					SizeF labelSize = canvas.MeasureString(_visibleLabel, Layout.Font);
					labelSize.Height = LabelHeight * labelParts.Length;

					labelSize.Width += LabelBorder;
					labelSize.Height += LabelBorder;

					PointF fanPos = new PointF(fanPos0.X, fanPos0.Y);

					PointF direction = new PointF();
					direction.X = fanPos1.X - fanPos0.X;
					direction.Y = fanPos1.Y - fanPos0.Y;
					float space = float.NaN;

					if (direction.X != 0)
					{
						float s = Math.Abs(labelSize.Width / 2 / direction.X);
						if (float.IsNaN(space) || space > s)
							space = s;
					}

					if (direction.Y != 0)
					{
						float s = Math.Abs(labelSize.Height / 2 / direction.Y);
						if (float.IsNaN(space) || space > s)
							space = s;
					}

					if (!Single.IsNaN(space))
					{
						fanPos.X += space * direction.X;
						fanPos.Y += space * direction.Y;
					}

					// rectangle background
					if (Layout.BackgroundStyle != null)
					{
						// The background fills the text box without the placement border.
						SizeF puffer = labelSize;
						labelSize.Width += -LabelBorder;
						labelSize.Height += -LabelBorder;
						canvas.FillRectangle(Layout.BackgroundStyle, new RectangleF(fanPos.X - labelSize.Width / 2, fanPos.Y - labelSize.Height / 2, labelSize.Width, labelSize.Height));
						labelSize = puffer;
					}

					// text
					StringFormat sf = new StringFormat();
					sf.Alignment = StringAlignment.Center;
					sf.LineAlignment = StringAlignment.Center;
					sf.FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.NoClip;

					// The first line's top is offset by half the border, so the lines sit centred
					// in the padded box.
					float labelLeft = fanPos.X - labelSize.Width / 2;
					float labelTop = fanPos.Y - (labelSize.Height - LabelBorder) / 2;

					for (int i = 0; i < labelParts.Length; i++)
					{
						canvas.DrawString(labelParts[i], Layout.Font, mode.DrawSelection && (From.Selected || To.Selected) ? Graph.HighlightBackBrush : Layout.TextStyle, new RectangleF(labelLeft, labelTop, labelSize.Width, LabelHeight), sf);
						labelTop += LabelHeight;
					}
					sf.Dispose();
				}
			}
		}
	}
}

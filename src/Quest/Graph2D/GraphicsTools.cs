namespace Quest.Graph2D
{
    public class GraphicsTools
    {
		/// <summary>
		/// Union between a and b that does not create empty rectangles out of no empty ones.
		/// </summary>
		/// <param name="a"></param>
		/// <param name="b"></param>
		/// <returns></returns>
		public static System.Drawing.Rectangle EmptySafeUnion(System.Drawing.Rectangle a,
			System.Drawing.Rectangle b)
		{
			// An empty rectangle at the origin would otherwise stretch the union to include the
			// point (0,0).
			if (a.IsEmpty)
			{
				return b;
			}
			if (b.IsEmpty)
			{
				return a;
			}
			return System.Drawing.Rectangle.Union(a, b);
		}
    }
}

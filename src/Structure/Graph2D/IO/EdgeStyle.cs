/*
 * Lists the line styles an edge can take: normal, dotted or dashed.
 */
using System.Xml.Serialization;

namespace Structure.Graph2D.IO
{
	#region Edge style

	public enum EdgeStyle
	{
		Normal,
		Dotted,
		Dashed,
	}

	#endregion Edge style
}

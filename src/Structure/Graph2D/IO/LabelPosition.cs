/*
 * Places an edge label at the source end, the center or the target end.
 */
using System.Xml.Serialization;
using Quest.Graph2D;

namespace Structure.Graph2D.IO
{
	#region Label position

	public enum LabelPosition
	{
		SourceEnd,
		Center,
		TargetEnd
	}
	#endregion Label position
}

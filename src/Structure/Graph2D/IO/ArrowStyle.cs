/*
 * Lists the arrow styles available to graph input and output.
 */
using System.Xml.Serialization;
namespace Structure.Graph2D.IO
{
	#region Arrow style

	public enum ArrowStyle
	{
		None,
		Normal,
		Plain,
		Short,
		Generalization
	}

	#endregion Arrow style
}

/*
 * Chooses between no text wrapping and automatic wrapping.
 */
using System.Xml.Serialization;
using Structure.Graph2D.IO;
using Quest.Graph2D.Gui;

namespace Quest.Graph2D
{
	#region TextWrapping

	public enum TextWrapping
	{
		NoWrap,
		Auto
	}

	#endregion TextWrapping

}

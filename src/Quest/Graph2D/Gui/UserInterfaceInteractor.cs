/*
 * Declares graph view settings: how the view responds, how a selection change applies, and which
 * view parts a connector owns.
 */
using System;
using Quest.Graph2D;

namespace Quest.Graph2D.Gui
{
	public enum ResponseMode
	{
		Interactive,
		Lazy,
		ImmediateResponse
	}

	public enum SelectingOperation
	{
		Toggle,
		Add,
		Remove
	}

	[Flags]
	public enum ViewConnectorOwnership
	{
		None = 0x00,
		Graph = 0x01,
		Selection = 0x02,
		GraphCenter = 0x04,
		Zoom = 0x08,
		Nodes = 0x10,
		Edges = 0x20,
		Mode = 0x40,
		Layout = 0x80,
		/// <summary>
		/// All is 0xFF, every single-bit flag above combined.
		/// </summary>
		All = 0xFF
	}
}

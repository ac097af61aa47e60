/*
 * A node list that can be cloned, filtered by an expression, bulk-reduced by another list, and
 * reports a bounding Rectangle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
namespace Quest.Graph2D
{
	public interface INodeList : IList<Node>, ICloneable
	{
		INodeList Select(string filterExpression);
		void Remove(INodeList nodes);
		Rectangle Bounds { get; }
	}
}

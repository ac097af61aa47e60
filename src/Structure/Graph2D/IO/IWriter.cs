/*
 * A disposable graph writer that is opened with a header, takes nodes and edges, and is then
 * closed.
 */
using System;
using Quest.Graph2D;
namespace Structure.Graph2D.IO
{
	public interface IWriter : IDisposable
	{
		void Open(GraphHeader header);

		void Write(Node item);
		void Write(Edge item);
		void Close();
	}
}

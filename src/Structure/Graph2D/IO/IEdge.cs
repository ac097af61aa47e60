namespace Structure.Graph2D.IO
{
	/// <summary>
	/// An edge as IReaderCallback.Add hands it back.
	/// </summary>
	public interface IEdge
	{
	}
}

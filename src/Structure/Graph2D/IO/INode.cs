namespace Structure.Graph2D.IO
{
	/// <summary>
	/// A node as IReaderCallback.Add hands it back; the edge overload takes it as source and target.
	/// </summary>
	public interface INode
	{
	}
}

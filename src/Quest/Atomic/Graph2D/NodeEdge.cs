using Quest.Graph2D;

namespace Quest.Atomic.Graph2D
{
	/// <summary>
	/// A link of a record as its template sees it: the field, the record it points to, and how
	/// the edge groups with its siblings.
	/// </summary>
	internal class NodeEdge
	{
		public IAtomFieldInfo Field;
		public IAtom Value;
		public EdgeSiblingMode SiblingMode;
	}
}

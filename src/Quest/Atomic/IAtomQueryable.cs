using System.Collections.Generic;

namespace Quest.Atomic
{
	/// <summary>
	/// The queries that an AtomCollectionView forwards to each of its sources.
	/// </summary>
	public interface IAtomQueryable
	{
		IList<IAtom> SelectCandidates(IAtom filter);

		IList<IAtom> Select(IAtom filter);
		IList<IAtom> Select(IAtom filter, IAtomFieldInfo field);
		IList<IAtom> Select(IAtom filter, string fieldName);

		IList<IAtom> Select(IEnumerable<IAtom> filters);
		IList<IAtom> Select(IEnumerable<IAtom> filters, IAtomFieldInfo field);
		IList<IAtom> Select(IEnumerable<IAtom> filters, string fieldName);
	}
}
